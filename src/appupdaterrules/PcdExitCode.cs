namespace appupdaterrules
{
    /// <summary>
    /// The program's exit codes; the process exits with the run result's (int)ExitCode.
    /// </summary>
    public enum PcdExitCode
    {
        Success = 0,
        UnhandledGeneralException,
        UpdateNotFound,
        DownloadException,
        NoInternet,
        Proxy407,
        MissingFiles,
        InvalidPublicKeyFormat,
        InvalidMasterRecordFormat,
        InvalidMasterSignature,
        InvalidApplicationSpecificSignature,
        EmptyRuleMasterRecord,
        InvalidRuleMasterRecordSignature,
        InvalidRuleRecordSignature,
        RuleSigningConflict,
        RuleExecutionFailure,
        InstallationFailure,
        RunAgain
    }
}

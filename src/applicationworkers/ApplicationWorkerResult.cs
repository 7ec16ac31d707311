/*
 * Holds the outcome of an application worker step: an exit code, plus an optional message that
 * ToString appends after the code.
 */
using appupdaterrules;

namespace appupdatercore.applicationworkers
{
	internal class ApplicationWorkerResult
	{
        public string Message { get; private set; }
        public PcdExitCode ExitCode { get; private set; }

        public ApplicationWorkerResult(PcdExitCode code)
        {
            ExitCode = code;
            Message = "";
        }

        public ApplicationWorkerResult(PcdExitCode code, string message)
        {
            ExitCode = code;
            Message = message;
        }

        public override string ToString()
        {
            // An empty message gives just the code, for example "UpdateNotFound"; otherwise the
            // result reads "UpdateNotFound: text".
            return ExitCode + (string.IsNullOrEmpty(Message) ? "" : ": " + Message);
        }
	}
}

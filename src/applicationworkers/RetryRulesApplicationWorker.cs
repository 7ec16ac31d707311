/*
 * Runs the rules of builds selected for install when the request asks for rule execution. It stops
 * at the first build whose rules return a result, and that result becomes the worker result. When
 * no build returns one, or rules are off, e.Result stays null.
 */
using System.ComponentModel;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.utility;
using appupdaterrules;
using appupdatercore.models;

namespace appupdatercore.applicationworkers
{
    class RetryRulesApplicationWorker : ApplicationWorkerBase
    {
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            if (!ApplicationController.Instance.ExecutionRequest.ExecuteRules)
            {
                return;
            }

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && !string.IsNullOrEmpty(build.UpdateRecord.RulesUrl))
                {
                    // A null result counts as success and moves on to the next build.
                    ApplicationWorkerResult result = RuleManager.DownloadAndExecuteRules(build.UpdateRecord);
                    if (result != null)
                    {
                        e.Result = result;
                        break;
                    }
                }
            }
        }
    }
}

/*
 * Runs the installer for each selected build whose downloaded update is flagged ready. It then
 * stores overall success on the application controller and asks the controller to run again if any
 * install failed. When the request asks to terminate, the installer is launched without waiting,
 * and ExitApplication is called right away with a flag and code chosen by whether the launch
 * succeeded.
 */
using System.ComponentModel;
using appupdatercore.models;
using appupdatercore.controllers;
using appupdatercore.managers;

namespace appupdatercore.applicationworkers
{
    internal class InstallUpdatesApplicationWorker : ApplicationWorkerBase
    {
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            bool success = true;

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && build.UpdateRecord.ReadyToInstall)
                {
                    if (ApplicationController.Instance.ExecutionRequest.Terminate)
                    {
                        bool result = BuildUpdateManager.LaunchInstallation(build, false, Doorway.InstallAddSleep);
						ApplicationController.Instance.ExitApplication(!result, result ? 5 : -47);
                    }
                    else if (!BuildUpdateManager.LaunchInstallation(build, true, Doorway.InstallAddSleep))
                    {
                        // A single failed install marks the whole run unsuccessful, but the
                        // remaining builds are still attempted.
                        success = false;
                    }
                }
            }

			ApplicationController.Instance.InstallationSuccess = success;
			ApplicationController.Instance.SetShouldRunAgainIfInstructed(!ApplicationController.Instance.InstallationSuccess);
        }
    }
}

/*
 * Static access point holding a settable InstallAddSleep value that starts at 0, plus a shortcut
 * to the application controller's current execution request.
 */
using appupdatercore.models;

namespace appupdatercore.controllers
{
    public class Doorway
    {
        private Doorway() { }

        static Doorway()
        {
            InstallAddSleep = 0;
        }

        public static int InstallAddSleep { get; set; }

        public static ExecutionRequest ExecutionRequest
        {
            get
            {
                return ApplicationController.Instance.ExecutionRequest;
            }
        }
    }
}

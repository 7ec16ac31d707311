/*
 * Passes the arguments to the controller singleton and exits with its result.
 */
using appupdatercore.controllers;

namespace appupdatercore
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            return ApplicationController.Instance.Run(args);
        }
    }
}

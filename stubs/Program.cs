// Starts the stand-in update server (see UpdateServer.cs) until the process is stopped:
// standin-server [-port=N] BUILD-ID...
using System;
using System.Collections.Generic;
using System.Threading;

namespace standin
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = UpdateServer.DefaultPort;
            List<string> buildIds = new List<string>();
            foreach (string arg in args)
            {
                if (arg.StartsWith("-port="))
                {
                    port = int.Parse(arg.Substring(6));
                }
                else
                {
                    buildIds.Add(arg);
                }
            }
            if (buildIds.Count == 0)
            {
                Console.Error.WriteLine("usage: standin-server [-port=N] BUILD-ID...");
                return 2;
            }

            using (UpdateServer server = new UpdateServer(port, buildIds.ToArray()))
            {
                Console.WriteLine("Stand-in update server on " + server.BaseUrl + " for " + string.Join(", ", buildIds));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

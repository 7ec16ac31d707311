using System;
using System.IO;
using System.Net;
using System.Xml;
using appupdatercore.controllers;
using standin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace appupdater.tests
{
    /// <summary>
    /// One stand-in server for the whole run: its rule DLL is compiled once, and a DLL once loaded
    /// stays loaded in the process.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public UpdateServer Server { get; private set; }

        public ServerFixture()
        {
            Server = new UpdateServer(UpdateServer.DefaultPort, "APP-1.0");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Each test starts from the default publication, an empty update folder and the "en-US" UI
    /// language, and runs the program through ApplicationController as Program.Main does.
    /// </summary>
    [Collection("server")]
    public abstract class ServerTestBase
    {
        public static readonly string UpdateFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/MelvaTo/Update/";
        protected readonly UpdateServer Server;
        protected string Output;

        protected ServerTestBase(ServerFixture fixture)
        {
            Server = fixture.Server;
            Server.Publish("APP-1.0");
            foreach (string folder in new string[] { "Binaries", "Rules", "Billboards", "Archive" })
            {
                if (Directory.Exists(UpdateFolder + folder))
                {
                    Directory.Delete(UpdateFolder + folder, true);
                }
            }
            ApplicationController.Instance.Settings.MyLanguage = "en-US";
        }

        protected int Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return ApplicationController.Instance.Run(args);
            }
            finally
            {
                Console.SetOut(console);
                Output = output.ToString();
            }
        }

        protected XmlDocument Report()
        {
            XmlDocument report = new XmlDocument();
            report.LoadXml(Output);
            return report;
        }

        protected byte[] Download(string path)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(Server.BaseUrl + path);
            }
        }
    }
}

/*
 * Holds the run's shared state in one process-wide instance and drives the stages. Run resets that
 * state from the arguments, then runs either the validate worker or the update pipeline. In the
 * pipeline, each stage returns null to continue or a result that ends the run and becomes the exit
 * code. The workers shown read the request, the web client factory and PublicKey from this
 * instance. The static helpers download text or bytes and check enveloped XML signatures against
 * PublicKey.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.applicationworkers;
using appupdatercore.common;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules;

namespace appupdatercore.controllers
{
    /// <summary>
    /// Process-wide singleton that holds the run's state and starts the run from the command line:
    /// -validate checks the server side, anything else is the update run.
    /// </summary>
    internal class ApplicationController
    {
        private static readonly ApplicationController _instance = new ApplicationController();

        /// <summary>
        /// Set through SetShouldRunAgainIfInstructed and read once, after installation, in
        /// RunUpdate.
        /// </summary>
        private bool _shouldRunAgain;

        private ApplicationController()
        {
            // Empty placeholders, so the properties are never null before Run replaces them with
            // the real arguments.
            CommandLineManager = new CommandLineManager(new string[0]);
            ExecutionRequest = new ExecutionRequest(CommandLineManager);
            Settings = new ApplicationSettings();
            DownloadUtility = new DownloadUtility();
        }

        public static ApplicationController Instance
        {
            get
            {
                return _instance;
            }
        }

        public ExecutionRequest ExecutionRequest { get; private set; }
        public CommandLineManager CommandLineManager { get; private set; }
        public ApplicationSettings Settings { get; private set; }
        public DownloadUtility DownloadUtility { get; private set; }
        public string PublicKey { get; set; }
        public bool InstallationSuccess { get; set; }

        /// <summary>
        /// Runs what the command line asks for and returns the process's exit code.
        /// </summary>
        public int Run(string[] args)
        {
            // Everything is reset on each call, so a second Run in the same process starts with no
            // key, no run-again request and InstallationSuccess false.
            CommandLineManager = new CommandLineManager(args);
            ExecutionRequest = new ExecutionRequest(CommandLineManager);
            PublicKey = null;
            InstallationSuccess = false;
            _shouldRunAgain = false;
            Logger.Instance.Info("Run: " + string.Join(" ", args));

            ApplicationWorkerResult result;
            if (CommandLineManager.HasGivenOption("validate"))
            {
                result = RunWorker(new ValidateInfrastructureApplicationWorker());
            }
            else
            {
                result = RunUpdate();
                if (result != null)
                {
                    // Only the update path prints its result; -validate only logs it.
                    Console.WriteLine(result.ToString());
                }
            }

            Logger.Instance.Info("Run result: " + (result == null ? PcdExitCode.Success.ToString() : result.ToString()));
            // Null means success and gives 0; otherwise the enum value is returned, so
            // DownloadException exits with 3.
            return result == null ? 0 : (int)result.ExitCode;
        }

        /// <summary>
        /// Check, billboards, rules, download, install; the first result ends the run. The run
        /// waits for the billboards it started before it returns.
        /// </summary>
        private ApplicationWorkerResult RunUpdate()
        {
            ApplicationWorkerResult result = RunWorker(new CheckForUpdatesApplicationWorker());
            if (result != null)
            {
                return result;
            }

            // Started only after the check succeeds, because billboard folders are named from each
            // build's update record.
            BillboardLoader.Instance.LoadAsync();
            try
            {
                // The download worker runs only when the rules worker returns null.
                result = RunWorker(new RetryRulesApplicationWorker()) ?? RunWorker(new DownloadUpdatesApplicationWorker());
                if (result != null)
                {
                    return result;
                }

                foreach (BuildIdentifier build in ExecutionRequest.Builds)
                {
                    // A selected build whose record is still not ready after the download stage
                    // ends the run as a lost connection, before anything is installed.
                    if (build.SelectedForInstall && build.HasUpdateRecord && !build.UpdateRecord.ReadyToInstall)
                    {
                        return new ApplicationWorkerResult(PcdExitCode.DownloadException, P5PManager.Instance.Value("Lost.Connectivity"));
                    }
                }

                result = RunWorker(new InstallUpdatesApplicationWorker());
                if (result != null)
                {
                    return result;
                }
                // A run-again request outranks InstallationSuccess, so the run exits with RunAgain
                // even when the install flag is false.
                if (_shouldRunAgain)
                {
                    return new ApplicationWorkerResult(PcdExitCode.RunAgain);
                }
                return InstallationSuccess ? null : new ApplicationWorkerResult(PcdExitCode.InstallationFailure);
            }
            finally
            {
                // Runs on every exit from the try, including early returns and exceptions, polling
                // every 50 ms until the background load ends.
                while (BillboardLoader.Instance.IsWorkingAsync)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static ApplicationWorkerResult RunWorker(ApplicationWorkerBase worker)
        {
            // The worker is disposed as soon as its synchronous run returns, whatever the result.
            using (worker)
            {
                return worker.RunSynchronously(null);
            }
        }

        public string GetLanguage(bool full)
        {
            return CustomerFileSupport.GetLanguage(Settings.MyLanguage, full);
        }

        /// <summary>
        /// A null status marks a build's start or end and writes nothing.
        /// </summary>
        public void SetDownloadStatusInfo(DownloadStatusInfo info)
        {
            if (info == null)
            {
                return;
            }

            string line = "Downloading " + info.Build.ID + ": " + FormatStringHelper.FormatKBorMB(info.TotalBytesDownloaded) + " of " + FormatStringHelper.FormatKBorMB(info.TotalBytesToDownload);
            Logger.Instance.Info(line);
            Console.WriteLine(line);
        }

        public void NotifyBillboardLoaded(Billboard billboard)
        {
            string line = "Billboard loaded: " + billboard.DownloadFolder;
            Logger.Instance.Info(line);
            Console.WriteLine(line);
        }

        public void ExitApplication(bool failed, int code)
        {
            Logger.Instance.Info("ExitApplication failed(" + failed + ") code(" + code + ")");
            // Environment.Exit ends the process at once, so Run does not get to return its own
            // exit code.
            Environment.Exit(code);
        }

        /// <summary>
        /// The request to run again is kept only when -runagain was given.
        /// </summary>
        public void SetShouldRunAgainIfInstructed(bool runAgain)
        {
            // Both the caller's request and the -runagain option are needed; a later call with
            // false clears an earlier request.
            _shouldRunAgain = runAgain && CommandLineManager.HasGivenOption("runagain");
        }

        /// <summary>
        /// Returns null on any failure.
        /// </summary>
        public static string DownloadText(string url)
        {
            return Download(url, "DownloadText", client => client.DownloadString(url));
        }

        /// <summary>
        /// Returns null on any failure.
        /// </summary>
        public static byte[] DownloadZipfile(string url)
        {
            return Download(url, "DownloadZipfile", client => client.DownloadData(url));
        }

        /// <summary>
        /// The class constraint lets the catch return null for both the string download and the
        /// byte array download.
        /// </summary>
        private static T Download<T>(string url, string caller, Func<System.Net.WebClient, T> download) where T : class
        {
            try
            {
                using (System.Net.WebClient client = Instance.DownloadUtility.CreateWebClient())
                {
                    return download(client);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(caller + " failed on " + url + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True when the document element is named rootName and carries an enveloped XML-DSig
        /// signature over the whole document that checks against PublicKey. Any exception gives
        /// false.
        /// </summary>
        public static bool ValidateSignature(string xml, string rootName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Whitespace is kept because the signature's digest covers the exact text;
                // normalising it would make a valid signature fail.
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);
                if (doc.DocumentElement.Name != rootName)
                {
                    return false;
                }

                XmlNodeList signatures = doc.DocumentElement.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                // Zero or several signatures are rejected, rather than checking just one of them.
                if (signatures.Count != 1)
                {
                    return false;
                }

                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);
                // A single reference with an empty URI means the signature covers the whole
                // document, so a signature over only a fragment is rejected.
                if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != "")
                {
                    return false;
                }

                using (RSA rsa = RSA.Create())
                {
                    // A null PublicKey, as before the key stage succeeds, makes this throw and so
                    // gives false.
                    rsa.FromXmlString(Instance.PublicKey);
                    return signedXml.CheckSignature(rsa);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ValidateSignature(" + rootName + ") failed: " + e.Message);
                return false;
            }
        }
    }
}

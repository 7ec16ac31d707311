/*
 * Static helpers that drive the update lifecycle for the builds in the current execution request.
 * They fetch and signature-check the master record, attach each build's update URL and urgency,
 * load and match per-build update records, prune old downloads, archive patches, and validate and
 * launch installers. The download and parse steps return an ApplicationWorkerResult only on
 * failure and null on success, so callers chain steps and stop at the first non-null result.
 * Patches live under one download folder in the user's application data, addressed by patch
 * filename.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.applicationworkers;
using appupdatercore.controllers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules;

namespace appupdatercore.managers
{
    internal class BuildUpdateManager
    {
        /// <summary>
        /// Every member is static, so no instance is ever created.
        /// </summary>
        private BuildUpdateManager()
        {
        }

        public static string GetRootDownloadFolder()
        {
            // The path ends with a separator, so callers append a patch filename directly, as
            // ArchivePatch and LaunchInstallation do.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MelvaTo\\Update\\Binaries\\";
        }

        public static ApplicationWorkerResult DownloadAndAttachBuildUpdateUrls()
        {
            string masterUpdateXml;
            // A null URL makes DownloadMasterRecordXml fall back to the configured master URL.
            string masterUpdateUrl = null;
            
            // A non-null result is an error, and it stops the chain before any parsing.
            ApplicationWorkerResult result = DownloadMasterRecordXml(out masterUpdateXml, ref masterUpdateUrl);
            if (result != null)
            {
                return result;
            }

            return AttachBuildUpdateUrlsFromXml(masterUpdateXml);
        }

        /// <summary>
        /// masterUrl is both input and output: an empty value is replaced with the configured URL,
        /// and that value is handed back to the caller. On success the method returns null and
        /// masterRecordXml holds the signed XML. An empty download and a bad signature return
        /// different exit codes.
        /// </summary>
        public static ApplicationWorkerResult DownloadMasterRecordXml(out string masterRecordXml, ref string masterUrl)
        {
            if (string.IsNullOrEmpty(masterUrl))
            {
                // The configuration key is read only when the caller supplied no URL.
                masterUrl = P5IManager.Instance.Value("url.master.record");
            }
            Logger.Instance.Info("Master URL: " + masterUrl);

            masterRecordXml = ApplicationController.DownloadText(masterUrl);
            if (string.IsNullOrEmpty(masterRecordXml))
            {
                // An empty or null download is reported as InvalidMasterRecordFormat, with the
                // connectivity message.
                return new ApplicationWorkerResult(PcdExitCode.InvalidMasterRecordFormat, P5PManager.Instance.Value("internet.connectivity.issues"));
            }
            if (!ApplicationController.ValidateSignature(masterRecordXml, "MasterUpdateRecord"))
            {
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord signature, xml = " + masterRecordXml);
                return new ApplicationWorkerResult(PcdExitCode.InvalidMasterSignature, P5PManager.Instance.Value("no.update.found"));
            }

            return null;
        }

        /// <summary>
        /// Sets UpdateUrl and HasUrgentUpdate on each selected build; unselected builds are left as
        /// they were. Any exception during parsing or matching is logged and returned as
        /// InvalidMasterRecordFormat. Builds handled before the exception keep their new values.
        /// </summary>
        public static ApplicationWorkerResult AttachBuildUpdateUrlsFromXml(string masterRecordXml)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(masterRecordXml);
                XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);

                foreach (BuildIdentifier buildIdentifier in ApplicationController.Instance.ExecutionRequest.Builds)
                {
                    if (buildIdentifier.SelectedForInstall)
                    {
                        buildIdentifier.UpdateUrl = FindBuildUpdateUrl(xml, buildIdentifier.ID, ns);

                        // non-matching bid, fallback to the hint extracted from the id
                        if (buildIdentifier.UpdateUrl == null)
                        {
                            // Urgency is read with the same key that supplied the URL. If neither
                            // the ID nor the hint matches, UpdateUrl stays null and
                            // HasUrgentUpdate keeps its earlier value.
                            buildIdentifier.UpdateUrl = FindBuildUpdateUrl(xml, buildIdentifier.ExtractHintFromID(), ns);
                            if (buildIdentifier.UpdateUrl != null)
                            {
                                buildIdentifier.HasUrgentUpdate = FindBuildUpdateUrgency(xml, buildIdentifier.ExtractHintFromID(), ns);
                            }
                        }
                        else
                        {
                            buildIdentifier.HasUrgentUpdate = FindBuildUpdateUrgency(xml, buildIdentifier.ID, ns);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord xml parsing: " + e.Message + ", xml = " + masterRecordXml);
                return new ApplicationWorkerResult(PcdExitCode.InvalidMasterRecordFormat, P5PManager.Instance.Value("error.parsing.xml"));
            }

            return null;
        }

        /// <summary>
        /// Collects each non-empty BuildID in record order and keeps duplicates. Errors are logged
        /// rather than thrown, so malformed XML yields an empty or partial list.
        /// </summary>
        public static List<string> GetBuildIdsInXml(string masterRecordXml)
        {
            List<string> bids = new List<string>();
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(masterRecordXml);
                XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);

                foreach (XmlNode node in GetRecordNodes(xml, ns))
                {
                    string found = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                    if (!string.IsNullOrEmpty(found))
                    {
                        bids.Add(found);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("BuildUpdateManager.DownloadAndAttachBuildUpdateUrls failed on MasterUpdateRecord xml parsing: " + e.Message + ", xml = " + masterRecordXml);
            }

            return bids;
        }

        private static XmlNodeList GetRecordNodes(XmlDocument xml, XmlNamespaceManager ns)
        {
            // All three lookups (URL, urgency and ID list) walk the same Record path, so a record
            // outside it is invisible to each of them.
            return xml.SelectNodes("/MasterUpdateRecord/RecordList/Record", ns);
        }

        /// <summary>
        /// Returns the Url of the first Record whose BuildID equals find by ordinal, case-sensitive
        /// comparison. A later record with the same ID is never reached. Returns null when no
        /// record matches.
        /// </summary>
        private static string FindBuildUpdateUrl(XmlDocument xml, string find, XmlNamespaceManager ns)
        {
            foreach (XmlNode node in GetRecordNodes(xml, ns))
            {
                string id = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                if (id != null && id == find)
                {
                    return XmlUtility.GetXmlChildNodeText(node, "Url", ns);
                }
            }

            return null;
        }

        /// <summary>
        /// Urgency is a presence flag: any non-empty Urgency text, even "false", counts as urgent.
        /// No matching record gives false.
        /// </summary>
        private static bool FindBuildUpdateUrgency(XmlDocument xml, string find, XmlNamespaceManager ns)
        {
            foreach (XmlNode node in GetRecordNodes(xml, ns))
            {
                string id = XmlUtility.GetXmlChildNodeText(node, "BuildID", ns);
                if (id != null && id == find)
                {
                    string urgent = XmlUtility.GetXmlChildNodeText(node, "Urgency", ns);
                    return !string.IsNullOrEmpty(urgent);
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads all update records for the build and keeps the first one that Match accepts
        /// for this machine's OS string and the UI language. Download and signature failures are
        /// returned unchanged. If nothing matches, UpdateNotFound is returned and UpdateRecord is
        /// left as it was.
        /// </summary>
        public static ApplicationWorkerResult LoadBuildUpdateRecord(BuildIdentifier build)
        {
            utility.OperatingSystem os = utility.OperatingSystem.GetCurrentOperatingSystem();
            // The OS string is platform, major version and architecture separated by spaces; for
            // example "Windows", 10 and "x64" give "Windows 10 x64".
            string buildOS = os.Platform + " " + os.MajorVersion + " " + os.Architecture;
            string lang = ApplicationController.Instance.GetLanguage(false);

            string buildUpdateXml;
            List<BuildUpdateRecord> records = new List<BuildUpdateRecord>();
            ApplicationWorkerResult result = GetAllBuildUpdateRecords(build, records, out buildUpdateXml);
            if (result != null)
            {
                return result;
            }

            foreach (BuildUpdateRecord record in records)
            {
                if (record.Match(build, buildOS, lang))
                {
                    //light error logging for critical size/count discrepancies
                    record.CheckAndLogSizingErrors();

                    // Record order decides which record is used when several match.
                    build.UpdateRecord = record;
                    return null;
                }
            }

            Logger.Instance.Error("BuildUpdateManager.LoadBuildUpdateRecord failed to match OS, xml = " + buildUpdateXml);
            return new ApplicationWorkerResult(PcdExitCode.UpdateNotFound, P5PManager.Instance.Value("no.update.found"));
        }

        /// <summary>
        /// Unlike LoadBuildUpdateRecord, this does no filtering: every parsed record is appended to
        /// AllUpdateRecords. The list is not cleared here, so calling it again adds the records
        /// again.
        /// </summary>
        public static ApplicationWorkerResult LoadAllBuildUpdateRecords(BuildIdentifier build)
        {
            string buildUpdateXml;
            List<BuildUpdateRecord> records = new List<BuildUpdateRecord>();
            ApplicationWorkerResult result = GetAllBuildUpdateRecords(build, records, out buildUpdateXml);
            if (result != null)
            {
                return result;
            }

            foreach (BuildUpdateRecord record in records)
            {
                build.AllUpdateRecords.Add(record);
            }

            return null;
        }

        /// <summary>
        /// On success it fills the caller's list with one record per Application_Data node and
        /// returns null. On an error result it adds nothing. Exceptions from LoadXml or
        /// CreateFromXml are not caught and reach the caller.
        /// </summary>
        private static ApplicationWorkerResult GetAllBuildUpdateRecords(BuildIdentifier build, List<BuildUpdateRecord> records, out string buildUpdateXml)
        {
            Logger.Instance.Info("Build(" + build.ID + ") update url: " + build.UpdateUrl);
            buildUpdateXml = ApplicationController.DownloadText(build.UpdateUrl);
            // Empty text is reported as DownloadException with the lost-connectivity message.
            if (string.IsNullOrEmpty(buildUpdateXml))
            {
                Logger.Instance.Error("Lost connectivity: " + build.UpdateUrl);
                return new ApplicationWorkerResult(PcdExitCode.DownloadException, P5PManager.Instance.Value("Lost.Connectivity"));
            }
            if (!ApplicationController.ValidateSignature(buildUpdateXml, "Application_Update"))
            {
                Logger.Instance.Error("BuildUpdateManager.LoadBuildUpdateRecord failed on Application_Update signature, xml = " + buildUpdateXml);
                return new ApplicationWorkerResult(PcdExitCode.InvalidApplicationSpecificSignature, P5PManager.Instance.Value("update.sha.error"));
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(buildUpdateXml);
            XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);
            XmlNodeList nodes = xml.SelectNodes("/Application_Update/Applications/Application_Data", ns);
            foreach (XmlNode node in nodes)
            {
                // A record is built for every node here; OS and language matching is left to the
                // callers.
                records.Add(BuildUpdateRecord.CreateFromXml(node, ns));
            }

            return null;
        }

        public static void CleanOrphanedDownloads()
        {
            try
            {
                // The age limit in days comes from configuration. A non-numeric value throws here,
                // and because every step shares one try, any exception ends the rest of the
                // cleanup.
                int daysToMaintainOrphans = Convert.ToInt32(P5IManager.Instance.Value("days.delete.orphan.downloads"));
                Logger.Instance.Info("CleanOrphanedDownloads older than " + daysToMaintainOrphans + " days");
                CleanOrphanedFiles(GetRootDownloadFolder(), daysToMaintainOrphans);
                CleanOrphanedFolders(GetRootDownloadFolder(), daysToMaintainOrphans);
                // Download files come first, then download folders, then rule and billboard
                // folders, then log files. A failure in an early step skips all later ones.
                CleanOrphanedFolders(BuildUpdateRule.DownloadRootFolder, daysToMaintainOrphans);
                CleanOrphanedFolders(Billboard.DownloadRootFolder, daysToMaintainOrphans);
                CleanOrphanedFiles(Logger.LogFolder, daysToMaintainOrphans);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to CleanOrphanedDownloads: " + e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Deletes the direct subfolders of path that are older than the age limit. Folders named
        /// after a patch file (without extension) in the current request are kept; those names are
        /// the unzip targets that LaunchInstallation creates. A missing path does nothing.
        /// </summary>
        private static void CleanOrphanedFolders(string path, int daysToMaintainOrphans)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                return;
            }

            DirectoryInfo[] folders = di.GetDirectories();
            DateTime current = DateTime.UtcNow;
            foreach (DirectoryInfo folder in folders)
            {
                if (ApplicationController.Instance.ExecutionRequest.ContainsBuildUpdateWithPatchFilenameWithoutExtension(folder.Name))     // folders of build updates in the execution request are kept
                {
                    continue;
                }

                // With a 7-day limit, a folder created 6 days ago has a cutoff still in the future
                // and is kept; at 8 days it is deleted. A limit of 0 deletes every folder not
                // exempted above.
                if (folder.CreationTimeUtc.AddDays(daysToMaintainOrphans) >= current)    // needs to have something there for at least the required number of days
                {
                    continue;
                }

                Logger.Instance.Info("Deleting orphaned folder: " + di + "\\" + folder.Name);
                FileSystemHelper.DeleteFolder(di + "\\" + folder.Name);
            }
        }

        /// <summary>
        /// Applies the same age rule as CleanOrphanedFolders, but only to top-level files, and with
        /// no exemption for builds in the current request.
        /// </summary>
        private static void CleanOrphanedFiles(string path, int daysToMaintainOrphans)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                return;
            }

            FileInfo[] files = di.GetFiles();
            DateTime current = DateTime.UtcNow;
            foreach (FileInfo file in files)
            {
                if (file.CreationTimeUtc.AddDays(daysToMaintainOrphans) >= current)    // needs to have something there for at least the required number of days
                {
                    continue;
                }

                Logger.Instance.Info("Deleting orphaned file: " + di + "\\" + file.Name);
                FileSystemHelper.DeleteFile(di + "\\" + file.Name);
            }
        }

        /// <summary>
        /// Copies the downloaded patch, under the same file name, into an Archive folder beside the
        /// download folder in application data. File.Copy does not overwrite, so an existing copy
        /// with the same name makes it fail; that and any other copy error are logged and
        /// swallowed. Errors from creating the folder sit outside the try and propagate.
        /// </summary>
        public static void ArchivePatch(BuildIdentifier build)
        {
            FileInfo file = new FileInfo(GetRootDownloadFolder() + build.UpdateRecord.PatchFilename);
            string path = String.Format("{0}\\MelvaTo\\Update\\Archive\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            Directory.CreateDirectory(path);
            try
            {
                Logger.Instance.Info("Archiving paths: " + file.FullName + " to " + path + file.Name);
                File.Copy(file.FullName, path + file.Name);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Archive failed: " + e.Message);
            }
        }

        /// <summary>
        /// Validates the downloaded patch, unzips it if it is a zip, optionally checks the
        /// installer's certificate, builds arguments from command-line options, and starts it. With
        /// waitForExit, success requires exit code 0, and the patch is deleted afterwards; without
        /// it, success only means the process started. After any success the thread sleeps for
        /// sleep milliseconds, if that value is positive.
        /// </summary>
        public static bool LaunchInstallation(BuildIdentifier build, bool waitForExit, int sleep)
        {
            bool isSuccess = true;

            Logger.Instance.Debug(String.Format("LaunchInstallation build({0}), waitForExit({1}), sleep({2})", build.ID, waitForExit, sleep));
            FileInfo file = new FileInfo(GetRootDownloadFolder() + build.UpdateRecord.PatchFilename);

            System.Diagnostics.Process process = null;
            // The patch stays open read-only with FileShare.Read for the whole validate-and-launch
            // sequence, so others cannot write or delete it meanwhile. The later deletion runs
            // only after this stream is closed.
            using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!ChunkedFileDownloader.Validate(build, stream, file.FullName))
                {
                    Logger.Instance.Error("The patch failed to validate, refusing to install: " + file.FullName);
                    return false;
                }

                FileStream zipStream = null;
                try
                {
                    FileInfo installer = file;
                    if (file.Extension.ToLowerInvariant() == ".zip")
                    {
                        Logger.Instance.Info("Detected that patch is a zip, so unzipping it: " + file.FullName);
                        // Unzip the archive, locate the installer.
                        string destination = file.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(file.Name);
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (FileSystemHelper.Unzip(file.FullName, destination))
                        {
                            // The installer must carry the zip's name: update.zip unzips into a
                            // folder named update, which must hold update.exe at its top level.
                            // Any other layout fails.
                            installer = new FileInfo(destination + "\\" + Path.GetFileNameWithoutExtension(file.Name) + ".exe");
                            if (!File.Exists(installer.FullName))
                            {
                                Logger.Instance.Error("Patch was unzipped on patch file is not valid: " + installer.FullName);
                                return false;
                            }

                            // The unzipped installer is held open read-only, like the patch, until
                            // the finally block releases it after launch.
                            zipStream = new FileStream(installer.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        else
                        {
                            Logger.Instance.Error("Patch detected as zip, but failed to unzip: " + file.FullName);
                            return false;
                        }
                    }

                    // Both checks must pass: the signature on the installer file itself, and the
                    // presence of its certificate in a named local-machine store.
                    if (ApplicationController.Instance.ExecutionRequest.RequirePatchCertificateCheck)
                    {
                        X509Certificate2 cert = ContentValidationUtility.LoadCertificateFromSignedFile(installer.FullName);
                        if (!ContentValidationUtility.VerifyCertificateOnFile(installer.FullName))
                        {
                            Logger.Instance.Error("Certificate on patch file is not valid: " + installer.FullName);
                            return false;
                        }
                        if (!ContentValidationUtility.FindCertificateInStore("PelviMex, Inc.", StoreLocation.LocalMachine, cert))
                        {
                            Logger.Instance.Error("Certificate on patch file is not found in the " + StoreLocation.LocalMachine + "(PelviMex, Inc.) cert store: " + installer.FullName);
                            return false;
                        }
                    }

                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(installer.FullName)
                    {
                        UseShellExecute = false
                    };
                    
                    // Switches are appended in a fixed order, separated by single spaces, starting
                    // from an empty Arguments string. For example, the notasks and silent options
                    // give "/noschdtasks /noui".
                    if(ApplicationController.Instance.CommandLineManager.HasGivenOption("notasks"))
                    {
                        psi.Arguments = "/noschdtasks";
                    }
                    if(ApplicationController.Instance.CommandLineManager.HasGivenOption("noautolaunch"))
                    {
                        if(psi.Arguments != "")
                        {
                            psi.Arguments += " ";
                        }
                        psi.Arguments += "/NA";
                    }

                    if (ApplicationController.Instance.CommandLineManager.HasGivenOption("plugin"))
                    {
                        SMBIOSManager smbios = SMBIOSManager.Load();

                        // The variant switch is added only with the plugin option, and only when
                        // the SMBIOS manufacturer and product strings contain particular
                        // substrings, compared ignoring case. If SMBIOS data cannot be loaded, the
                        // switch is skipped.
                        if (smbios != null && ContainsIgnoreCase(smbios.T1_Manufacturer(), "dell"))
                        {
                            string model = smbios.T1_Product();
                            if (ContainsIgnoreCase(model, "optiplex") || ContainsIgnoreCase(model, "latitude") || ContainsIgnoreCase(model, "precision"))
                            {
                                if (psi.Arguments != "")
                                {
                                    psi.Arguments += " ";
                                }
                                psi.Arguments += "/variant bc";
                            }
                        }
                    }

                    if(ApplicationController.Instance.CommandLineManager.HasGivenOption("silent"))
                    {
                        if(psi.Arguments != "")
                        {
                            psi.Arguments += " ";
                        }
                        psi.Arguments += "/noui";
                    }
                    if(ApplicationController.Instance.CommandLineManager.HasGivenOption("parentid"))
                    {
                        int parentId;
                        // A non-numeric parentid argument is ignored, and no switch is added.
                        if (int.TryParse(ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("parentid").Argument, out parentId))
                        {
                            if(psi.Arguments != "")
                            {
                                psi.Arguments += " ";
                            }
                            psi.Arguments += "/browserpid " + parentId;
                        }
                    }
                    
                    process = new System.Diagnostics.Process
                    {
                        StartInfo = psi,
                        EnableRaisingEvents = true
                    };

                    try
                    {
                        Logger.Instance.Info("Installing: " + installer.FullName + ", bid = " + build.ID);
                        Logger.Instance.Info("Arguments: " + psi.Arguments);
                        // Start returns false when no new process was started, and that counts as
                        // a failure.
                        if (!process.Start())
                        {
                            Logger.Instance.Error("Installer did not start.");
                            isSuccess = false;
                        }
                        else
                        {
                            if (waitForExit)
                            {
                                Logger.Instance.Debug("Installer has been launched (pid=" + process.Id + "), waiting for it to complete...");
                                process.WaitForExit();
                                int? exitCode = null;
                                // ExitCode can throw when it cannot be read. exitCode then stays
                                // null, which the check below treats as a failure.
                                try
                                {
                                    exitCode = process.ExitCode;
                                }
                                catch
                                {
                                }
                                Logger.Instance.Error("Launching the installer has returned the error code: " + (exitCode.HasValue ? exitCode.ToString() : "<null>"));
                                // An exit code of 1 fails the install, as does an unreadable code;
                                // only 0 succeeds.
                                if (exitCode != 0 || !exitCode.HasValue)
                                {
                                    isSuccess = false;
                                }
                            }
                            else
                            {
                                Logger.Instance.Debug("Installer has been launched, not waiting for it to complete.");
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Instance.Error("Launching the installer has thrown an exeception: " + exception.Message + exception.StackTrace);
                        isSuccess = false;
                    }
                }
                finally
                {
                    if (zipStream != null)
                    {
                        zipStream.Dispose();
                    }
                    // Disposing the Process only releases its handle; an installer started without
                    // waitForExit keeps running.
                    if (process != null)
                    {
                        process.Dispose();
                    }
                }
            }

            // The sleep and the patch deletion happen only on success. Without waitForExit the
            // patch is kept, since the installer may still be running.
            if (isSuccess)
            {
                if (sleep > 0)
                {
                    System.Threading.Thread.Sleep(sleep);
                }
                if (waitForExit)
                {
                    Logger.Instance.Info("Delete install patch: " + file.FullName);
                    FileSystemHelper.DeleteFile(file.FullName);
                }
            }

            return isSuccess;
        }

		/// <summary>
		/// An ordinal, case-insensitive substring test. A null or empty argument on either side
		/// returns false instead of matching.
		/// </summary>
		private static bool ContainsIgnoreCase(string outer, string inner)
		{
			if (string.IsNullOrEmpty(outer) || string.IsNullOrEmpty(inner))
			{
				return false;
			}
			return outer.IndexOf(inner, StringComparison.OrdinalIgnoreCase) >= 0;
		}
    }
}

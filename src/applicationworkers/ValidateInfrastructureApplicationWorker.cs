/*
 * Checks the update infrastructure end to end and prints an XML report under an infrastructure
 * root whose result attribute is PASS or FAIL. Stages run in order: protected public key, orphaned
 * download cleanup, master record, per-build app-specific records, rules, then update files and
 * chunks. A key or master-record failure ends the run at once, while the last three stages all run
 * and are combined into one pass flag. Each stage adds its elements and error children to the
 * shared doc. Each failing stage overwrites e.Result, so the last failure's exit code is the one
 * kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules;
using System.ComponentModel;
using System.Windows.Forms;

namespace appupdatercore.applicationworkers
{
    class ValidateInfrastructureApplicationWorker : ApplicationWorkerBase
    {
        /// <summary>
        /// Root element created in the constructor; every stage appends under it, so the report
        /// grows for the life of the instance.
        /// </summary>
        private readonly XmlNode root;
        private readonly XmlDocument doc = new XmlDocument();

        public ValidateInfrastructureApplicationWorker()
        {
            root = doc.AppendChild(doc.CreateElement("infrastructure"));
        }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Verify we can download and validate the public key.
            if (!DownloadProtectedPublicKey(e))
            {
                WriteDocToConsole(false);
                return; // cannot pass
            }

            // Cleanup runs only after the key is in hand and before the master record and update
            // files are fetched.
            BuildUpdateManager.CleanOrphanedDownloads();

            // Verify we can download and validate the master xml file.
            XmlNode buildsNode = LoadBuildsFromMaster(e);
            if (buildsNode == null)
            {
                WriteDocToConsole(false);
                return; // cannot pass
            }

            // LoadBuildsFromMaster has already replaced the request's builds with those in the
            // master record, so this and the next stages iterate that list. The &= steps do not
            // short-circuit, so every later stage still runs after a failure and each problem
            // lands in the report.
            bool pass = LoadAppSpecificInfo(buildsNode, e);

            //Add rule download and validation
            pass &= DownloadAndExecuteRules(e);

            // Verify we can download all the updates we find in the appspecific features.
            pass &= DownloadUpdates(buildsNode);

            // Write all the results to the console for the declarative side to parse.
            WriteDocToConsole(pass);
            // A failing stage's specific exit code is kept; a failure that set none reads as
            // UpdateNotFound.
            e.Result = pass ? new ApplicationWorkerResult(PcdExitCode.Success) : (e.Result as ApplicationWorkerResult ?? new ApplicationWorkerResult(PcdExitCode.UpdateNotFound));
        }

        /// <summary>
        /// Stamps the result attribute on the root and prints the whole document, indented one
        /// space, with CRLF line ends.
        /// </summary>
        private void WriteDocToConsole(bool success)
        {
            root.Attributes.Append(doc.CreateAttribute("result")).Value = success ? "PASS" : "FAIL";

            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                IndentChars = " ",
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = Encoding.UTF8
            };

            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                if (writer != null)
                {
                    doc.Save(writer);
                }
            }

            // An XmlWriter over a StringBuilder declares utf-16 whatever Encoding says. The search
            // is limited to the first 56 characters, which hold the XML declaration, so only that
            // declaration is changed to utf-8.
            sb.Replace("utf-16", "utf-8", 0, 56);
            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Adds a to element per update record under the build's from element. Unless the
        /// skip-chunks option was given, it also downloads and checks the record's chunks. It never
        /// sets e.Result, so a failure found only here ends as UpdateNotFound.
        /// </summary>
        private bool DownloadUpdates(XmlNode buildsNode)
        {
            bool success = true;

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.HasUpdateRecord)
                {
                    continue;
                }

                string rootFolder = BuildUpdateManager.GetRootDownloadFolder();
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }

                // Finds the from element that LoadAppSpecificInfo added for this build ID.
                XmlNode buildNode = GetBuildNode(buildsNode, build.ID);

                foreach (BuildUpdateRecord record in build.AllUpdateRecords)
                {
                    XmlNode updateNode = buildNode.AppendChild(doc.CreateElement("to"));
                    updateNode.Attributes.Append(doc.CreateAttribute("bdid")).Value = record.UpdateTo;
                    updateNode.Attributes.Append(doc.CreateAttribute("os")).Value = record.OperatingSystem;

                    // Joins the languages with commas, e.g. en and fr give "en,fr"; a null array
                    // gives an empty attribute.
                    string languages = "";
                    if (record.Languages != null)
                    {
                        for (int i = 0; i < record.Languages.Length; i++)
                        {
                            if (i > 0)
                            {
                                languages += ",";
                            }
                            languages += record.Languages[i];
                        }
                    }
                    updateNode.Attributes.Append(doc.CreateAttribute("langs")).Value = languages;

                    updateNode.Attributes.Append(doc.CreateAttribute("chunksUrl")).Value = record.ChunksUrl;
                    updateNode.Attributes.Append(doc.CreateAttribute("filename")).Value = record.PatchFilename;
                    updateNode.Attributes.Append(doc.CreateAttribute("fileSize")).Value = record.FileSize.ToString();
                    updateNode.Attributes.Append(doc.CreateAttribute("signature")).Value = record.Signature;

                    if (!ApplicationController.Instance.CommandLineManager.HasGivenOption("skip-chunks"))
                    {
                        ChunkedFileDownloader cfd = new ChunkedFileDownloader(build, record, ApplicationController.Instance.DownloadUtility.Proxy);
                        if (!cfd.Download())
                        {
                            AppendErrorNode(updateNode, "Failed to download chunks");
                            success = false;
                        }

                        // Chunk elements are listed even when the download failed. They sit beside
                        // the to elements under the build's from element, not inside them. Any
                        // chunk whose Valid flag is false fails the stage.
                        for (int i = 0; i < record.Chunks.Length; i++)
                        {
                            FileChunk chunk = record.Chunks[i];
                            XmlNode chunkNode = buildNode.AppendChild(doc.CreateElement("chunk"));
                            chunkNode.Attributes.Append(doc.CreateAttribute("url")).Value = record.GetChunkUrl(i);
                            chunkNode.Attributes.Append(doc.CreateAttribute("filename")).Value = record.GetChunkFilename(i);
                            chunkNode.Attributes.Append(doc.CreateAttribute("signature")).Value = chunk.Signature;
                            if (!chunk.Valid)
                            {
                                AppendErrorNode(chunkNode, "Validation failed");
                                success = false;
                            }
                        }
                    }
                }

            }

            return success;
        }

        /// <summary>
        /// Loads rules once per distinct RulesUrl across all builds and records, using the first
        /// record that names it; later records with the same URL are skipped entirely.
        /// </summary>
        private bool DownloadAndExecuteRules(DoWorkEventArgs e)
        {
            bool success = true;
            List<string> rulesUrls = new List<string>();
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (!build.HasUpdateRecord)
                {
                    continue;
                }

                foreach (BuildUpdateRecord record in build.AllUpdateRecords)
                {
                    if (!string.IsNullOrEmpty(record.RulesUrl) && !rulesUrls.Contains(record.RulesUrl))
                    {
                        rulesUrls.Add(record.RulesUrl);

                        XmlNode rulesNode = root.AppendChild(doc.CreateElement("rules"));
                        rulesNode.Attributes.Append(doc.CreateAttribute("url")).Value = record.RulesUrl;

                        // A non-null result means the rule set could not be loaded. Only two exit
                        // codes get a specific message, but any of them fails the stage and
                        // becomes e.Result.
                        ApplicationWorkerResult result = RuleManager.LoadRules(build, record);
                        if (result != null)
                        {
                            if (result.ExitCode == PcdExitCode.EmptyRuleMasterRecord)
                            {
                                AppendErrorNode(rulesNode, "Empty rule master record");
                            }
                            else if (result.ExitCode == PcdExitCode.InvalidRuleMasterRecordSignature)
                            {
                                AppendErrorNode(rulesNode, "Invalid rule master record signature");
                            }

                            //Give any error back
                            e.Result = result;
                            success = false;
                        }
                        else
                        {
                            // Rules are listed and run in the order SortRules leaves them.
                            record.SortRules();

                            //Execute each rule.
                            foreach (var rule in record.Rules)
                            {
                                XmlNode ruleNode = rulesNode.AppendChild(doc.CreateElement("rule"));
                                ruleNode.Attributes.Append(doc.CreateAttribute("url")).Value = rule.Url;
                                ruleNode.Attributes.Append(doc.CreateAttribute("className")).Value = rule.ClassName;
                                ruleNode.Attributes.Append(doc.CreateAttribute("dllName")).Value = rule.DllName;

                                // Without ExecuteRules, each rule is only listed in the report,
                                // never downloaded or run, and cannot fail the stage.
                                if (ApplicationController.Instance.ExecutionRequest.ExecuteRules)
                                {
                                    ApplicationWorkerResult ruleResult = RuleManager.DownloadAndExecuteRule(rule);
                                    if (ruleResult != null)
                                    {
                                        if (ruleResult.ExitCode == PcdExitCode.InvalidRuleRecordSignature)
                                        {
                                            AppendErrorNode(ruleNode, "Invalid signature");
                                        }
                                        else if (ruleResult.ExitCode == PcdExitCode.RuleSigningConflict)
                                        {
                                            AppendErrorNode(ruleNode, "Signing conflict");
                                        }
                                        else if (ruleResult.ExitCode == PcdExitCode.RuleExecutionFailure)
                                        {
                                            AppendErrorNode(ruleNode, "Execution error");
                                        }
                                        e.Result = ruleResult;
                                        success = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }
        
        /// <summary>
        /// Adds a from element for every build, then downloads and checks its app-specific records.
        /// A build without an update URL gets an error element but neither fails the stage nor sets
        /// e.Result.
        /// </summary>
        private bool LoadAppSpecificInfo(XmlNode buildsNode, DoWorkEventArgs e)
        {
            bool success = true;
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                XmlNode buildNode = buildsNode.AppendChild(doc.CreateElement("from"));
                buildNode.Attributes.Append(doc.CreateAttribute("bdid")).Value = build.ID;
                if (!build.HasUpdateUrl)
                {
                    AppendErrorNode(buildNode, "No appspecific url");
                    continue;
                }

                buildNode.Attributes.Append(doc.CreateAttribute("appspecificUrl")).Value = build.UpdateUrl;

                // Download and Verify each appspecific xml file.
                ApplicationWorkerResult appSpecificResult = BuildUpdateManager.LoadAllBuildUpdateRecords(build);
                // DownloadException and InvalidApplicationSpecificSignature get their own
                // messages; every other non-null exit code is reported as no updates found.
                if (appSpecificResult != null)
                {
                    switch (appSpecificResult.ExitCode)
                    {
                        case PcdExitCode.DownloadException:
                            AppendErrorNode(buildNode, "Appspecific url does not exist");
                            break;
                        case PcdExitCode.InvalidApplicationSpecificSignature:
                            AppendErrorNode(buildNode, "Invalid signature on appspecific xml");
                            break;
                        default:
                            AppendErrorNode(buildNode, "No updates found");
                            break;
                    }
                    e.Result = appSpecificResult;
                    success = false;
                }
            }

            return success;
        }

        private XmlNode LoadBuildsFromMaster(DoWorkEventArgs e)
        {
            string masterXml;
            CommandLineOption overrideMasterUrlOption = ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("masterurl");
            string masterXmlUrl = overrideMasterUrlOption == null ? null : overrideMasterUrlOption.Argument;
            // The masterurl option, when given, overrides the URL. The variable is passed by ref
            // and written to the report after the call, so the report shows it as the download
            // left it.
            ApplicationWorkerResult result = BuildUpdateManager.DownloadMasterRecordXml(out masterXml, ref masterXmlUrl);

            XmlNode masterRecordNode = root.AppendChild(doc.CreateElement("masterRecord"));
            masterRecordNode.Attributes.Append(doc.CreateAttribute("url")).Value = masterXmlUrl;

            if (result != null)
            {
                // Only InvalidMasterSignature is named; any other download failure is reported as
                // an invalid format.
                AppendErrorNode(masterRecordNode, result.ExitCode == PcdExitCode.InvalidMasterSignature ? "Invalid Signature" : "Invalid Format");
                e.Result = result;
                return null;
            }

            XmlNode buildsNode = masterRecordNode.AppendChild(doc.CreateElement("updatePaths"));

            List<string> buildIds = BuildUpdateManager.GetBuildIdsInXml(masterXml);
            if (buildIds.Count == 0)
            {
                AppendErrorNode(buildsNode, "There are no builds in the master xml.");
                e.Result = new ApplicationWorkerResult(PcdExitCode.UpdateNotFound);
                return null;
            }

            // The request's builds are replaced with identifiers made from the master record's
            // IDs, each with an empty second argument and the startup folder; their app-specific
            // URLs are then attached from the same XML.
            List<BuildIdentifier> builds = new List<BuildIdentifier>();
            foreach (string buildId in buildIds)
            {
                builds.Add(BuildIdentifier.CreateFromBuildID(buildId, "", Application.StartupPath));
            }
            ApplicationController.Instance.ExecutionRequest.SetBuilds(builds);

            result = BuildUpdateManager.AttachBuildUpdateUrlsFromXml(masterXml);
            if (result != null)
            {
                AppendErrorNode(buildsNode, "Failed to find appspecific urls");
                e.Result = result;
                return null;
            }

            return buildsNode;
        }

        /// <summary>
        /// Stores the key on ApplicationController.Instance.PublicKey. On failure it sets an exit
        /// code and returns false, which ends DoWork before any other stage.
        /// </summary>
        private bool DownloadProtectedPublicKey(DoWorkEventArgs e)
        {
            // The publickeyurl option takes precedence over the url.public.key value from
            // P5IManager.
            CommandLineOption overridePublicKeyFileURLOption = ApplicationController.Instance.CommandLineManager.GetGivenOptionFromString("publickeyurl");
            string publicKeyFileUrl = overridePublicKeyFileURLOption == null
                                    ? P5IManager.Instance.Value("url.public.key")
                                    : overridePublicKeyFileURLOption.Argument;

            XmlNode keyNode = root.AppendChild(doc.CreateElement("protectedPublicKey"));
            keyNode.Attributes.Append(doc.CreateAttribute("url")).Value = publicKeyFileUrl;
            
            if (String.IsNullOrEmpty(publicKeyFileUrl))
            {
                AppendErrorNode(keyNode, "The protected public key url is empty");
                e.Result = new ApplicationWorkerResult(PcdExitCode.MissingFiles);
                return false;
            }

            CheckForUpdatesApplicationWorker.ProtectedKeyStatus status;
            ApplicationController.Instance.PublicKey = CheckForUpdatesApplicationWorker.DownloadProtectedPublicKey(publicKeyFileUrl, out status);

            // The status only matters when no key came back. Proxy authentication and key format
            // failures get their own codes; any other status is treated as no Internet.
            if (String.IsNullOrEmpty(ApplicationController.Instance.PublicKey))
            {
                switch (status)
                {
                    case CheckForUpdatesApplicationWorker.ProtectedKeyStatus.ProxyAuthFailure:
                        AppendErrorNode(keyNode, "407 Download Error");
                        e.Result = new ApplicationWorkerResult(PcdExitCode.Proxy407, P5PManager.Instance.Value("proxy.407.prompt"));
                        return false;
                    case CheckForUpdatesApplicationWorker.ProtectedKeyStatus.KeyFormatFailure:
                        AppendErrorNode(keyNode, "Invalid Public Key Format");
                        e.Result = new ApplicationWorkerResult(PcdExitCode.InvalidPublicKeyFormat, P5PManager.Instance.Value("interenet.connection.required"));
                        return false;
                    default:
                        AppendErrorNode(keyNode, "No Internet");
                        e.Result = new ApplicationWorkerResult(PcdExitCode.NoInternet, P5PManager.Instance.Value("interenet.connection.required"));
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Linear search of the direct children for a matching bdid attribute; returns null when
        /// none matches.
        /// </summary>
        private static XmlNode GetBuildNode(XmlNode buildsNode, string id)
        {
            foreach (XmlNode buildNode in buildsNode)
            {
                XmlAttribute idAttrib = buildNode.Attributes["bdid"];
                if (idAttrib != null && idAttrib.Value == id)
                {
                    return buildNode;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the node's OwnerDocument, so it works for any node already in the report.
        /// </summary>
        private static void AppendErrorNode(XmlNode node, string message)
        {
            XmlNode errorNode = node.AppendChild(node.OwnerDocument.CreateElement("error"));
            errorNode.Attributes.Append(node.OwnerDocument.CreateAttribute("message")).Value = message;
        }
    }
}

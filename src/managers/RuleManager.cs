/*
 * Fetches a build record's signed rule list, then for each rule downloads a DLL, checks its hash,
 * writes it to the rule's folder, loads it and calls its Execute method. The static dictionary
 * ties each DllName to the first hash fetched for it, so a later rule cannot bring a different
 * file under the same name. DownloadAndExecuteRules is the entry point: it chains LoadRules,
 * sorting and each rule's run, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.applicationworkers;
using appupdatercore.controllers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules;

namespace appupdatercore.managers
{
    /// <summary>
    /// Loads a record's signed rule list, and fetches, checks and runs each rule's DLL. Each
    /// method returns null on success, otherwise the result that ends the run.
    /// </summary>
    internal class RuleManager
    {
        // DllName to the hash it was fetched with: a DLL once loaded stays loaded in the process.
        private static readonly Dictionary<string, string> _fetchedRules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private RuleManager()
        {
        }

        public static ApplicationWorkerResult LoadRules(BuildIdentifier build, BuildUpdateRecord record)
        {
            Logger.Instance.Info("Build(" + build.ID + ") rules url: " + record.RulesUrl);
            // DownloadText returns null on any failure, so a download error and an empty list both
            // give EmptyRuleMasterRecord.
            string rulesXml = ApplicationController.DownloadText(record.RulesUrl);
            if (string.IsNullOrEmpty(rulesXml))
            {
                return new ApplicationWorkerResult(PcdExitCode.EmptyRuleMasterRecord);
            }
            // The list must be a Rule_Master document carrying one enveloped signature over the
            // whole of it.
            if (!ApplicationController.ValidateSignature(rulesXml, "Rule_Master"))
            {
                Logger.Instance.Error("RuleManager.LoadRules failed on Rule_Master signature, xml = " + rulesXml);
                return new ApplicationWorkerResult(PcdExitCode.InvalidRuleMasterRecordSignature);
            }

            XmlDocument xml = new XmlDocument();
            // Parsed again after validation. A list with no Rule nodes leaves Rules empty and
            // still succeeds.
            xml.LoadXml(rulesXml);
            XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);
            List<BuildUpdateRule> rules = new List<BuildUpdateRule>();
            foreach (XmlNode node in xml.SelectNodes("/Rule_Master/Rules/Rule", ns))
            {
                rules.Add(BuildUpdateRule.CreateFromXml(record, node, ns));
            }
            record.Rules = rules;
            return null;
        }

        /// <summary>
        /// The DLL must match its signed hash, and a DllName already fetched with another hash is
        /// a conflict. The rule's Execute() returns an XmlData; pass false, or any exception, is
        /// a failure.
        /// </summary>
        public static ApplicationWorkerResult DownloadAndExecuteRule(BuildUpdateRule rule)
        {
            Logger.Instance.Info("Rule download url = " + rule.Url);
            byte[] dll = ApplicationController.DownloadZipfile(rule.Url);
            // A failed download also gives InvalidRuleRecordSignature, since a null result never
            // reaches the hash check.
            if (dll == null || !SignatureUtility.ValidateFileHash(dll, rule.Signature))
            {
                Logger.Instance.Error("Rule failed signature validation: " + rule.Url + ", hash = " + rule.Signature);
                return new ApplicationWorkerResult(PcdExitCode.InvalidRuleRecordSignature);
            }

            lock (_fetchedRules)
            {
                string fetched;
                // The same DllName with the same hash is allowed again. The name is recorded
                // before the DLL is written or loaded, so a later failure still leaves it claimed.
                if (_fetchedRules.TryGetValue(rule.DllName, out fetched) && fetched != rule.Signature)
                {
                    Logger.Instance.Error("Rule " + rule.DllName + " was already fetched with another hash");
                    return new ApplicationWorkerResult(PcdExitCode.RuleSigningConflict);
                }
                _fetchedRules[rule.DllName] = rule.Signature;
            }

            try
            {
                Directory.CreateDirectory(rule.DownloadFolder);
                // Plain concatenation, so DownloadFolder has to end with a separator.
                string path = rule.DownloadFolder + rule.DllName;
                File.WriteAllBytes(path, dll);

                // GetType with throwOnError true turns a missing class into an exception, which
                // the catch below handles as a rule failure.
                Type type = Assembly.LoadFrom(new FileInfo(path).FullName).GetType(rule.ClassName, true);
                // Execute must be a public parameterless method returning a string, on a type with
                // a public parameterless constructor; anything else throws and fails the rule.
                string message = (string)type.GetMethod("Execute", Type.EmptyTypes).Invoke(Activator.CreateInstance(type), null);
                XmlData data = XmlMessage.Deserialize(message);
                Logger.Instance.Info("Rule " + rule.ClassName + " pass(" + data.pass + ") errorCode(" + data.errorCode + ")");
                // A failing rule's urlFailureResolution is passed along with RuleExecutionFailure.
                return data.pass ? null : new ApplicationWorkerResult(PcdExitCode.RuleExecutionFailure, data.urlFailureResolution);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Rule " + rule.ClassName + " failed: " + e.Message + e.StackTrace);
                return new ApplicationWorkerResult(PcdExitCode.RuleExecutionFailure, e.Message);
            }
        }

        /// <summary>
        /// Runs the record's rules in their sorted order; the first failure is returned.
        /// </summary>
        public static ApplicationWorkerResult DownloadAndExecuteRules(BuildUpdateRecord record)
        {
            // The build is found by reference to this record, and is used only for the log line in
            // LoadRules.
            BuildIdentifier build = ApplicationController.Instance.ExecutionRequest.Builds.Find(b => b.UpdateRecord == record);
            ApplicationWorkerResult result = LoadRules(build, record);
            if (result != null)
            {
                return result;
            }

            // Sorting happens after loading and before any DLL runs, so execution follows
            // SortRules' order, not the list's.
            record.SortRules();
            foreach (BuildUpdateRule rule in record.Rules)
            {
                result = DownloadAndExecuteRule(rule);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
    }
}

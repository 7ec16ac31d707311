/*
 * Runs the first update stage as a worker that reports a failure by setting e.Result and
 * returning. It downloads the public key and checks that it parses as an RSA key. It stores the
 * key text on ApplicationController, where ApplicationController.ValidateSignature reads it for
 * every later signature check. It then removes orphaned downloads and has BuildUpdateManager
 * attach update URLs from the master record, before each selected build's own record is loaded.
 * e.Result stays unset only when at least one build ends up with a record.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.utility;
using appupdaterrules;

namespace appupdatercore.applicationworkers
{
    /// <summary>
    /// The update run's first stage: the public key, the cleanup of old downloads, the master
    /// record, and the app-specific record of each selected build.
    /// </summary>
    internal class CheckForUpdatesApplicationWorker : ApplicationWorkerBase
    {
        public enum ProtectedKeyStatus
        {
            Success,
            DownloadFailure,
            ProxyAuthFailure,
            KeyFormatFailure
        }

        /// <summary>
        /// A key failure ends the run with the code -validate gives for it, a master record failure
        /// with its own result, and no build with a record with UpdateNotFound.
        /// </summary>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // An absent or empty key URL ends the run before any network access.
            string publicKeyFileUrl = P5IManager.Instance.Value("url.public.key");
            if (string.IsNullOrEmpty(publicKeyFileUrl))
            {
                e.Result = new ApplicationWorkerResult(PcdExitCode.MissingFiles);
                return;
            }

            ProtectedKeyStatus status;
            // The property is set even on failure. The null check below decides whether to stop,
            // because the key text is returned only on Success.
            ApplicationController.Instance.PublicKey = DownloadProtectedPublicKey(publicKeyFileUrl, out status);
            if (string.IsNullOrEmpty(ApplicationController.Instance.PublicKey))
            {
                if (status == ProtectedKeyStatus.ProxyAuthFailure)
                {
                    e.Result = new ApplicationWorkerResult(PcdExitCode.Proxy407, P5PManager.Instance.Value("proxy.407.prompt"));
                }
                else
                {
                    // A key that downloaded but would not parse gets InvalidPublicKeyFormat, and
                    // every other failure gets NoInternet; both show the same connection message.
                    e.Result = new ApplicationWorkerResult(status == ProtectedKeyStatus.KeyFormatFailure ? PcdExitCode.InvalidPublicKeyFormat : PcdExitCode.NoInternet, P5PManager.Instance.Value("interenet.connection.required"));
                }
                return;
            }

            // Runs only after the key check, so a run that fails on the key leaves old downloads
            // in place.
            BuildUpdateManager.CleanOrphanedDownloads();

            // A non-null result here is the master record's failure and ends the run unchanged.
            ApplicationWorkerResult result = BuildUpdateManager.DownloadAndAttachBuildUpdateUrls();
            if (result != null)
            {
                e.Result = result;
                return;
            }

            bool found = false;
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                // Builds left without an update URL by the step above are skipped silently. A
                // failing build is logged and the loop goes on, so one bad record does not hide
                // the others.
                if (build.SelectedForInstall && build.HasUpdateUrl)
                {
                    result = BuildUpdateManager.LoadBuildUpdateRecord(build);
                    if (result == null)
                    {
                        found = true;
                    }
                    else
                    {
                        Logger.Instance.Info("Build(" + build.ID + ") has no update: " + result);
                    }
                }
            }

            // For example, two selected builds where one record fails and one loads give found
            // true and no result.
            if (!found)
            {
                e.Result = new ApplicationWorkerResult(PcdExitCode.UpdateNotFound, P5PManager.Instance.Value("no.update.found"));
            }
        }

        /// <summary>
        /// Returns the key text, or null with the status: HTTP 407 is ProxyAuthFailure, text that
        /// is not an RSA key is KeyFormatFailure, any other failure DownloadFailure.
        /// </summary>
        public static string DownloadProtectedPublicKey(string url, out ProtectedKeyStatus status)
        {
            string key;
            try
            {
                using (WebClient client = ApplicationController.Instance.DownloadUtility.CreateWebClient())
                {
                    key = client.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to download the public key from " + url + ": " + ex.Message);
                WebException webException = ex as WebException;
                HttpWebResponse response = webException == null ? null : webException.Response as HttpWebResponse;
                // Only a WebException carrying an HTTP 407 response counts as a proxy failure. A
                // timeout or name-resolution error has no HTTP response and gives DownloadFailure.
                status = response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired ? ProtectedKeyStatus.ProxyAuthFailure : ProtectedKeyStatus.DownloadFailure;
                return null;
            }

            try
            {
                using (RSA rsa = RSA.Create())
                {
                    // The parsed key is thrown away. Parsing only proves the text is RSA key XML;
                    // the text itself is returned and is parsed again for each signature check.
                    rsa.FromXmlString(key);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("The public key from " + url + " is not an RSA key: " + ex.Message);
                status = ProtectedKeyStatus.KeyFormatFailure;
                return null;
            }

            status = ProtectedKeyStatus.Success;
            return key;
        }
    }
}

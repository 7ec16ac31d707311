/*
 * A lazily created singleton that loads billboard content on a background thread for each selected
 * build whose update record has a billboard URL. For each build it downloads a master XML listing,
 * checks its signature, and walks the Billboard_Info entries, keeping only those in the current
 * language. Each kept billboard's zip is downloaded, written to disk, hash-checked and unzipped.
 * The billboard is then added to the record's list under the record's lock and announced to the
 * application controller. Cancellation is checked before each build and each entry.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.models;
using appupdatercore.utility;

namespace appupdatercore.controllers
{
    internal class BillboardLoader
    {
        #region Singleton

        /// <summary>
        /// The volatile field, together with the second null check inside the lock, makes
        /// concurrent first calls create only one instance.
        /// </summary>
        private static volatile BillboardLoader _instance;
        private static object _syncRoot = new Object();

        public static BillboardLoader Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new BillboardLoader();
                        }
                    }
                }

                return _instance;
            }
        }

        #endregion

        private BackgroundWorker _backgroundWorker;

        private BillboardLoader()
        {
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.WorkerReportsProgress = false;
            // The worker reports no progress events; each loaded billboard is reported through
            // NotifyBillboardLoaded instead.
            _backgroundWorker.DoWork += new DoWorkEventHandler(LoadBillboardsAsync_DoWork);
        }

        public void LoadAsync()
        {
            // BackgroundWorker throws InvalidOperationException if a load is still running, so
            // callers can check IsWorkingAsync first.
            _backgroundWorker.RunWorkerAsync();
        }

        public bool IsWorkingAsync
        {
            get
            {
                return _backgroundWorker.IsBusy;
            }
        }

        public void CancelAsync()
        {
            // CancelAsync only sets a flag. The worker stops at its next CancellationPending
            // check, so an in-flight download finishes first.
            if (_backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
            }
        }

        private static void LoadBillboardsAsync_DoWork(object sender, DoWorkEventArgs e)
        {
            // The language is read once per load, so the whole run filters against one value.
            string lang = ApplicationController.Instance.GetLanguage(false);

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                if (build.SelectedForInstall && build.HasUpdateRecord && !string.IsNullOrEmpty(build.UpdateRecord.BillboardsUrl))
                {
                    string billboardMasterXml = ApplicationController.DownloadText(build.UpdateRecord.BillboardsUrl);
                    // An empty master download or a bad signature skips only this build; the other
                    // builds are still processed.
                    if (string.IsNullOrEmpty(billboardMasterXml))
                    {
                        Logger.Instance.Error("Empty billboard master record: " + build.UpdateRecord.BillboardsUrl);
                        continue;
                    }
                    if (!ApplicationController.ValidateSignature(billboardMasterXml, "Billboard_Master"))
                    {
                        Logger.Instance.Error("BillboardManager.LoadBillboards failed on Billboard_Master signature, xml = " + billboardMasterXml);
                        continue;
                    }

                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(billboardMasterXml);
                    XmlNamespaceManager ns = XmlUtility.CreateXmlNamespaceManager(xml);

                    XmlNodeList nodes = xml.SelectNodes("/Billboard_Master/billboards/Billboard_Info", ns);
                    foreach (XmlNode node in nodes)
                    {
                        if (((BackgroundWorker)sender).CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        Billboard billboard = Billboard.CreateFromXml(build, node, ns);
                        // Entries in other languages are parsed but never downloaded.
                        if (billboard.Language != lang)
                        {
                            continue;
                        }

                        if (!DownloadBillboard(billboard))
                        {
                            Logger.Instance.Info("Billboard download failed for " + billboard.ZipUrl);
                            continue;
                        }

                        // Adds happen under BillboardSyncRoot, so readers that take the same lock
                        // never see the list mid-change.
                        lock (build.UpdateRecord.BillboardSyncRoot)
                        {
                            build.UpdateRecord.Billboards.Add(billboard);
                        }

                        ApplicationController.Instance.NotifyBillboardLoaded(billboard);
                    }
                }
            }
        }

        private static bool DownloadBillboard(Billboard billboard)
        {
            Logger.Instance.Info("Billboard download url = " + billboard.ZipUrl);
            // A null byte array means the download failed. The billboard is skipped before
            // anything is written to disk.
            byte[] src = ApplicationController.DownloadZipfile(billboard.ZipUrl);
            if (src == null)
            {
                Logger.Instance.Error(billboard.ZipUrl + " returned a null byte array");
                return false;
            }

            try
            {
                Directory.CreateDirectory(billboard.DownloadFolder);
                Logger.Instance.Info("Set zip file path = " + billboard.DownloadZipPath);
                File.WriteAllBytes(billboard.DownloadZipPath, src);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message + e.StackTrace);
                return false;
            }

            // The hash is taken from the bytes read back from disk, not from the downloaded array.
            // On a mismatch the zip is deleted before any extraction.
            if (!SignatureUtility.ValidateFileHash(File.ReadAllBytes(billboard.DownloadZipPath), billboard.Signature))
            {
                Logger.Instance.Error("Billboard file failed signature validation: " + billboard.DownloadZipPath + ", hash = " + billboard.Signature);
                FileSystemHelper.DeleteFile(billboard.DownloadZipPath);
                return false;
            }

            Logger.Instance.Info("Unzip file " + billboard.DownloadZipPath + " to " + billboard.DownloadFolder);
            // The content is extracted into the same folder that holds the zip.
            FileSystemHelper.Unzip(billboard.DownloadZipPath, billboard.DownloadFolder);

            return true;
        }
    }
}

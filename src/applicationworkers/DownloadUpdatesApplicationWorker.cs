/*
 * Downloads the update package for each selected build whose update record is not yet ready to
 * install, then flags every successful download as ready and archives it when the request asks for
 * that. Each download runs through a ChunkedFileDownloader, whose Progress events feed a throttled
 * reporter that forwards status to the application controller. A null status is sent before and
 * after each build and once at the end. A null status always bypasses the throttle, so the display
 * cannot be left stale by a dropped report. After each download, chunks that failed validation are
 * logged.
 */
using System;
using System.ComponentModel;
using System.IO;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.utility;

namespace appupdatercore.applicationworkers
{
    internal class DownloadUpdatesApplicationWorker : ApplicationWorkerBase
    {
        /// <summary>
        /// This is the minimum gap between two forwarded non-null progress reports. Reports that
        /// arrive sooner are dropped, not queued.
        /// </summary>
        private const int StatusUpdateThreshold = 500; //milliseconds

        private ChunkedFileDownloader _current;
        /// <summary>
        /// Guards the swap of _current and the attaching of its handler. It is recreated on each
        /// DoWork run.
        /// </summary>
        private object _syncRoot;
        private DateTime _lastStatusUpdate;

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            _syncRoot = new object();
            // MinValue ensures that the first real progress report passes the throttle.
            _lastStatusUpdate = DateTime.MinValue;

            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateRecord && !build.UpdateRecord.ReadyToInstall)
                {
                    string downloadPath = BuildUpdateManager.GetRootDownloadFolder();
                    if (!Directory.Exists(downloadPath))
                    {
                        Directory.CreateDirectory(downloadPath);
                    }

                    lock (_syncRoot)
                    {
                        _current = new ChunkedFileDownloader(build, ApplicationController.Instance.DownloadUtility.Proxy);
                        _current.Progress += OnProgress;
                    }
                    // A null status is always forwarded, which forces a refresh before this
                    // build's download starts.
                    OnProgress(null);

                    bool ok = _current.Download();

                    // write out chunks that failed to validate
                    for (int i = 0; i < build.UpdateRecord.Chunks.Length; i++)
                    {
                        FileChunk chunk = build.UpdateRecord.Chunks[i];
                        if (!chunk.Valid)
                        {
                            Logger.Instance.Info("DownloadUpdatesApplicationWorker chunk(" + i + ") failed validation: build(" + build.ID + ") chunk(" + chunk + ")");
                        }
                    }

                    // Only a successful download is archived and flagged ReadyToInstall, which is
                    // the condition InstallUpdatesApplicationWorker selects on. A failed build
                    // keeps ReadyToInstall false.
                    if (ok)
                    {
                        if (ApplicationController.Instance.ExecutionRequest.ArchiveUpdates)
                        {
                            BuildUpdateManager.ArchivePatch(build);
                        }

                        build.UpdateRecord.ReadyToInstall = true;
                    }
                    OnProgress(null);
                }
            }
            OnProgress(null);
        }

        private void OnProgress(DownloadStatusInfo info)
        {
            bool update = true;
            // throttle to make sure we aren't raising too many updates
            if (info != null)
            {
                // For example, if the last forward was 300 ms ago the report is dropped; at 600 ms
                // it is sent and the timestamp is reset to now.
                TimeSpan span = DateTime.Now.Subtract(_lastStatusUpdate);
                if (span.TotalMilliseconds < StatusUpdateThreshold)
                {
                    update = false;
                }
            }

            if (update)
            {
                _lastStatusUpdate = DateTime.Now;
                ApplicationController.Instance.SetDownloadStatusInfo(info);
            }
        }
    }
}

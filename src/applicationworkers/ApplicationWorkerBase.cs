/*
 * Base for update workers that run one abstract DoWork either on the calling thread through
 * RunSynchronously or on a BackgroundWorker through BeginAsync. In the async path, the worker's
 * ProgressChanged and RunWorkerCompleted events pass through private handlers. Those handlers
 * re-raise the events to the caller's delegates with this object as sender. Subclasses put an
 * ApplicationWorkerResult in e.Result and may call ReportProgress and read CancellationPending
 * while running. Dispose cancels a busy run and drops the BackgroundWorker, after which the
 * progress, cancel and status members do nothing or report false.
 */
using System;
using System.ComponentModel;
using appupdatercore.interfaces;
using appupdatercore.utility;
using appupdaterrules;

namespace appupdatercore.applicationworkers
{
    internal abstract class ApplicationWorkerBase : IApplicationWorker, IDisposable
    {
        /// <summary>
        /// Created once in the constructor and set to null only by Dispose; the progress, cancel
        /// and status members all check for that null.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Caller delegates gathered across BeginAsync calls; they are only ever added, so a
        /// delegate passed on two calls runs twice per event.
        /// </summary>
        private ProgressChangedEventHandler _progressChanged;
        private RunWorkerCompletedEventHandler _runWorkerCompleted;
        private bool _hasBegun;
        private ApplicationWorkerResult _result;

        protected abstract void DoWork(object sender, DoWorkEventArgs e);

        protected ApplicationWorkerBase()
        {
            _hasBegun = false;

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(InternalProgressChanged);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(InternalCompleted);
        }

        /// <summary>
        /// Runs DoWork on the calling thread and returns the ApplicationWorkerResult it left in
        /// e.Result, or null if it set none or set another type.
        /// </summary>
        public ApplicationWorkerResult RunSynchronously(object argument)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(argument);
            try
            {
                DoWork(this, e);
                return e.Result as ApplicationWorkerResult;
            }
            catch (Exception ex)
            {
                // Any exception is logged with its whole InnerException chain, one log line per
                // level, and becomes an UnhandledGeneralException result instead of propagating.
                Logger.Instance.Error("ApplicationWorker(" + GetType().FullName + ") exception: " + ex.Source + ": " + ex.Message + ex.StackTrace);
                ex = ex.InnerException;
                while (ex != null)
                {
                    Logger.Instance.Error(" - InnerException: " + ex.Source + ": " + ex.Message + ex.StackTrace);
                    ex = ex.InnerException;
                }
                return new ApplicationWorkerResult(PcdExitCode.UnhandledGeneralException);
            }
        }



        /// <summary>
        /// BackgroundWorker throws InvalidOperationException if a run is still busy; progress and
        /// completion reach the given delegates on the context BeginAsync was called from, such as
        /// the UI thread.
        /// </summary>
        public void BeginAsync(object argument, ProgressChangedEventHandler progressChanged, RunWorkerCompletedEventHandler completed)
        {
            if (progressChanged != null)
            {
                _progressChanged += progressChanged;
            }

            if (completed != null)
            {
                _runWorkerCompleted += completed;
            }

            // The DoWork handler is attached on the first call only, so a later run does not run
            // DoWork twice.
            if (!_hasBegun)
            {
                _backgroundWorker.DoWork += new DoWorkEventHandler(DoWorkWrapper);
            }
            _backgroundWorker.RunWorkerAsync(argument);
            _hasBegun = true;
        }

        /// <summary>
        /// Logs the exception chain like RunSynchronously but rethrows, so BackgroundWorker
        /// captures it and hands it to the completion delegates as
        /// RunWorkerCompletedEventArgs.Error.
        /// </summary>
        void DoWorkWrapper(object sender, DoWorkEventArgs e)
        {
            try
            {
                DoWork(sender, e);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ApplicationWorker(" + GetType().FullName + ") exception: " + ex.Source + ": " + ex.Message + ex.StackTrace);
                ex = ex.InnerException;
                while (ex != null)
                {
                    Logger.Instance.Error(" - InnerException: " + ex.Source + ": " + ex.Message + ex.StackTrace);
                    ex = ex.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Only requests cancellation: DoWork has to poll CancellationPending and set e.Cancel
        /// itself. An idle or disposed worker is left alone.
        /// </summary>
        public virtual void CancelAsync()
        {
            if (_backgroundWorker == null)
            {
                return;
            }

            if (_backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
            }
        }

        protected bool CancellationPending
        {
            get
            {
                return _backgroundWorker == null ? false : _backgroundWorker.CancellationPending;
            }
        }

        public bool IsWorkingAsync
        {
            get
            {
                return _backgroundWorker == null ? false : _backgroundWorker.IsBusy;
            }
        }
        public void Dispose()
        {
            Logger.Instance.Info("ApplicationWorkerBase(" + GetType().FullName + ").Dispose");
            if (_backgroundWorker == null)
            {
                return;
            }

            // Cancellation is only requested, not awaited, before the BackgroundWorker is disposed
            // and released.
            CancelAsync();
            _backgroundWorker.Dispose();
            _backgroundWorker = null;
        }

        protected void ReportProgress(int percent)
        {
            if (_backgroundWorker == null)
            {
                return;
            }
            _backgroundWorker.ReportProgress(percent);
        }

        protected void ReportProgress(int percent, object state)
        {
            if (_backgroundWorker == null)
            {
                return;
            }

            _backgroundWorker.ReportProgress(percent, state);
        }

        /// <summary>
        /// Re-raises with this worker as sender, so callers see the IApplicationWorker and not the
        /// inner BackgroundWorker.
        /// </summary>
        void InternalProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (_progressChanged != null)
            {
                _progressChanged(this, e);
            }
        }

        void InternalCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result on failed or cancelled args throws, so the check short-circuits
            // first and leaves _result null in those cases.
            _result = e.Error == null && !e.Cancelled ? e.Result as ApplicationWorkerResult : null;

            if (_runWorkerCompleted != null)
            {
                _runWorkerCompleted(this, e);
            }
        }


    }
}

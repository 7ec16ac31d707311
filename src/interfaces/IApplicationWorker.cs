/*
 * The contract each stage worker meets: a blocking run that returns its result, or a background
 * run with progress, completion and cancellation.
 */
using System.ComponentModel;
using appupdatercore.applicationworkers;

namespace appupdatercore.interfaces
{
    internal interface IApplicationWorker
    {
        ApplicationWorkerResult RunSynchronously(object argument);

        void BeginAsync(object argument, ProgressChangedEventHandler progressChanged, RunWorkerCompletedEventHandler completed);

        void CancelAsync();

        bool IsWorkingAsync { get; }
    }
}

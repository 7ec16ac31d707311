/*
 * Downloads one update file as chunks, writing each chunk's bytes straight to its own offset in a
 * file that is sized up front. Download first validates every chunk already on disk, so only
 * invalid ones are fetched. It then queues up to five DownloadChunk workers on the thread pool,
 * waits on their events and validates again whatever is still marked invalid. All workers share
 * one FileStream, and _fileLock serialises every seek-and-read or seek-and-write on it, as well as
 * the Downloaded counters that UpdateProgress sums. The Valid flags on the record's FileChunk
 * entries carry results between validation passes and into progress reports.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Threading;
using appupdatercore.models;
using appupdatercommon.utilities;
using appupdatercore.utility;
using appupdatercore.controllers;
using System;

namespace appupdatercore.managers
{
    class ChunkedFileDownloader
    {
        /// <summary>
        /// Caps the worker count; because doingWork never grows past this, the handle array given
        /// to WaitAll stays well under the 64 handles it accepts.
        /// </summary>
        private const int MAX_CONCURRENT_DOWNLOADS = 5;
        /// <summary>
        /// Per-chunk work item handed to a worker; its Event is set when the worker finishes,
        /// whether it succeeded or threw.
        /// </summary>
        private class ChunkObject
        {
            public AutoResetEvent Event { get; set; }
            public string Url { get; set; }
            public int Index { get; set; }
            /// <summary>
            /// Byte offset of the chunk in the file, equal to the sum of all earlier chunk sizes.
            /// </summary>
            public long Position { get; set; }
            public FileStream File { get; set; }
            /// <summary>
            /// Bytes written so far for this chunk; it is read and written only under _fileLock, so
            /// progress sums stay consistent.
            /// </summary>
            public long Downloaded { get; set; }
        }

        private BuildIdentifier _build;
        private BuildUpdateRecord _updateRecord;
        private string _filename;
        private bool _noCache;
        private IWebProxy _proxy;

        // handles thread safe access to the FileStream
        private object _fileLock;
        /// <summary>
        /// Stays null until Download builds it, and UpdateProgress treats null as not downloading.
        /// </summary>
        private List<ChunkObject> _allChunks;

        public event DownloadStatusEventHandler Progress;

        public ChunkedFileDownloader(BuildIdentifier build, IWebProxy proxy)
            : this(build, build.UpdateRecord, proxy)
        {
        }

        public ChunkedFileDownloader(BuildIdentifier build, BuildUpdateRecord updateRecord, IWebProxy proxy)
        {
            _build = build;
            _updateRecord = updateRecord;
            // The patch file name is appended with no separator, so the path only joins correctly
            // if the root folder ends with one.
            _filename = BuildUpdateManager.GetRootDownloadFolder() + _updateRecord.PatchFilename;
            _proxy = proxy;
            _fileLock = new object();
            bool useNoCacheHeader;
            bool isParsed = bool.TryParse(P5IManager.Instance.Value("largefile.webclient.use.nocache.header"), out useNoCacheHeader);
            // No-cache is the default: a missing or unparseable setting gives true, "false" gives
            // false and "true" gives true.
            _noCache = (!isParsed || (isParsed && useNoCacheHeader));

            Logger.Instance.Info("ChunkedFileDownloader: build(" + _build.ID + ") filename(" + _filename + ")");
        }

        /// <summary>
        /// Called periodically while we're downloading to give an update on progress
        /// </summary>
        private void UpdateProgress()
        {
            // Copying the delegate to a local stops a subscriber removed on another thread from
            // nulling it between the check and the call.
            DownloadStatusEventHandler handler = Progress;
            if (handler == null)
            {
                return;
            }

            // Each call recounts from zero against the record's FileSize instead of keeping a
            // running total.
            DownloadStatusInfo info = new DownloadStatusInfo(_build);
            info.TotalBytesToDownload = _updateRecord.FileSize;
            info.TotalBytesDownloaded = 0;

            lock (_fileLock)
            {
                if (_allChunks == null)
                {
                    // we're not in a downloading state, so we can't estimate our progress
                    return;
                }

                foreach (ChunkObject chunk in _allChunks)
                {
                    // A chunk already marked Valid counts at its full Size, and any other chunk at
                    // the bytes written so far; for example, sizes 4096, 4096 and 1000 with the
                    // first valid and 1500 bytes into the second report 5596.
                    if (_updateRecord.Chunks[chunk.Index].Valid)
                    {
                        info.TotalBytesDownloaded += _updateRecord.Chunks[chunk.Index].Size;
                    }
                    else
                    {
                        info.TotalBytesDownloaded += chunk.Downloaded;
                    }
                }
            }

            // The handler is invoked outside the lock, on whichever worker thread called, not on
            // the thread that started Download.
            handler(info);
        }

        /// <summary>
        /// Checks a finished file: it validates every chunk through the given lock, stores each
        /// result in that chunk's Valid flag, and then fails on any invalid chunk or on a length
        /// other than FileSize; any exception is logged and gives false.
        /// </summary>
        public static bool Validate(BuildIdentifier build, FileStream lockedFile, object locker)
        {
            try
            {
                if (build == null)
                {
                    return false;
                }

                if (lockedFile == null)
                {
                    return false;
                }

                // we have to validate them all, this will take a while
                for(int iChunk = 0; iChunk < build.UpdateRecord.Chunks.Length; iChunk++)
                {
                    FileChunk fileChunk = build.UpdateRecord.Chunks[iChunk];
                    // Every chunk is validated before any result is checked, so all Valid flags
                    // are refreshed even when an early chunk fails.
                    fileChunk.Valid = ValidateChunk(build.UpdateRecord, lockedFile, locker, iChunk);
                }

                for (int iChunk = 0; iChunk < build.UpdateRecord.Chunks.Length; iChunk++)
                {
                    FileChunk fileChunk = build.UpdateRecord.Chunks[iChunk];
                    if (!fileChunk.Valid)
                    {
                        return false;
                    }
                }

                // make sure the file hasn't got extra data at the end
                if (lockedFile.Length != build.UpdateRecord.FileSize)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ChunkedFileDownloader.Validate failed on build(" + build.ID + ") " + ex.Message + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Downloads or resumes the file and returns true only when every chunk validates after the
        /// workers finish; any exception is logged and gives false.
        /// </summary>
        public bool Download()
        {
            try
            {
                // OpenOrCreate keeps the bytes of an earlier partial download so that matching
                // chunks can be skipped; FileShare.Read lets others read but not write while the
                // stream is open.
                using (FileStream file = new FileStream(_filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    // make sure that this isn't a reparse point (more goofy security stuff)
                    if (FileSystemHelper.IsSymLink(new FileInfo(_filename)))
                    {
                        Logger.Instance.Error("ChunkedFileDownloader is refusing to download into the file(" + (_filename ?? "<null>") + ") since it contains a reparse point (probable symlink)");
                        return false;
                    }

                    // define the size now so that it we can write in chunks
                    file.SetLength(_updateRecord.FileSize);

                    // create a chunk list and begin downloading
                    // we need to keep track of the context information as well as the thread itself
                    _allChunks = new List<ChunkObject>();
                    for (int iChunk = 0; iChunk < _updateRecord.Chunks.Length; iChunk++)
                    {
                        // Validating existing content here is what makes a rerun resume: valid
                        // chunks start with Downloaded equal to their Size and are never queued.
                        _updateRecord.Chunks[iChunk].Valid = ValidateChunk(_updateRecord, file, _fileLock, iChunk);
                        ChunkObject chunk = new ChunkObject
                        {
                            Event = new AutoResetEvent(false),
                            Url = _updateRecord.GetChunkUrl(iChunk),
                            Position = GetChunkPosition(_updateRecord, iChunk),
                            Index = iChunk,
                            File = file,
                            Downloaded = (_updateRecord.Chunks[iChunk].Valid ? _updateRecord.Chunks[iChunk].Size : 0),
                        };
                        lock (_fileLock)
                        {
                            _allChunks.Add(chunk);
                        }
                    }

                    // we can use any number of threads to actually do the work
                    List<ChunkObject> doingWork = new List<ChunkObject>();
                    for (int i = 0; i < _allChunks.Count; i++)
                    {
                        ChunkObject chunk = _allChunks[i];
                        FileChunk item = _updateRecord.Chunks[chunk.Index];
                        // Chunks start in index order; once five are running, the loop blocks
                        // until any one signals before starting the next.
                        if (!item.Valid)
                        {
                            // do we have enough threads?
                            // if we've got the max number of threads, wait for one to finish before we start another
                            if (doingWork.Count >= MAX_CONCURRENT_DOWNLOADS)
                            {
                                int iAmDone = WaitHandle.WaitAny(GetWaitHandleArray(doingWork));
                                if (iAmDone >= 128)
                                {
                                    // indexes of abandoned handles are offset by 128
                                    iAmDone -= 128;
                                }
                                // WaitAny has consumed the auto-reset signal, so the finished
                                // chunk must leave doingWork, or WaitAll below would wait on it
                                // forever; the index maps back because GetWaitHandleArray keeps
                                // list order.
                                doingWork.RemoveAt(iAmDone);
                            }

                            // move along and do some work!
                            doingWork.Add(chunk);
                            // The worker runs on a pool thread, so this thread only throttles,
                            // waits and validates.
                            ThreadPool.QueueUserWorkItem(DownloadChunk, chunk);
                        }
                    }

                    // wait until everyone is done before returning
                    WaitHandle[] waitHandleArray = GetWaitHandleArray(doingWork);
                    // When every chunk was already valid, doingWork is empty and no wait is
                    // needed.
                    if (waitHandleArray != null && waitHandleArray.Length > 0)
                    {
                        WaitHandle.WaitAll(waitHandleArray);
                    }
                    // Every worker has set its event by now, so the events can be released.
                    foreach (ChunkObject chunk in _allChunks)
                    {
                        chunk.Event.Close();
                    }

                    // make sure we got everything
                    bool isGood = true;
                    for (int i = 0; i < _updateRecord.Chunks.Length; i++)
                    {
                        FileChunk item = _updateRecord.Chunks[i];
                        if (!item.Valid)
                        {
                            // Only chunks still invalid are checked again, which covers every
                            // chunk a worker wrote; a worker's logged error does not fail the
                            // download, but this check does.
                            item.Valid = ValidateChunk(_updateRecord, file, _fileLock, i);
                            if (!item.Valid)
                            {
                                // something has failed us
                                isGood = false;
                            }
                        }
                    }

                    return isGood;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ChunkedFileDownloader failed to download the file(" + (_filename ?? "<null>") + ") " + ex.Message + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the bytes stored at a chunk's offset match its signature; a null
        /// argument or an out-of-range index gives false.
        /// </summary>
        private static bool ValidateChunk(BuildUpdateRecord updateRecord, FileStream file, object locker, int iChunk)
        {
            if (updateRecord == null)
            {
                return false;
            }

            if (file == null)
            {
                return false;
            }

            if (iChunk < 0 || iChunk >= updateRecord.Chunks.Length)
            {
                return false;
            }

            long chunkSize = updateRecord.Chunks[iChunk].Size;
            // A buffer the size of the whole chunk is allocated on each call.
            byte[] buffer = new byte[chunkSize];
            long chunkPosition = GetChunkPosition(updateRecord, iChunk);
            int read;
            // Seek and read must happen together under the lock, because workers move the position
            // of the same stream.
            lock (locker)
            {
                file.Seek(chunkPosition, SeekOrigin.Begin);
                read = file.Read(buffer, 0, buffer.Length);
            }

            if (read <= 0)
            {
                return false;
            }

            // A short read, such as a file that ends inside this chunk, is trimmed so only the
            // bytes actually read are validated; reading zero bytes already returned false.
            if (read != buffer.Length)
            {
                // make an appropriately sized data array
                byte[] finalRead = new byte[read];
                Array.Copy(buffer, finalRead, read);
                buffer = finalRead;
            }

            return SignatureUtility.ValidateFileHash(buffer, updateRecord.Chunks[iChunk].Signature);
        }

        /// <summary>
        /// Sums the sizes of all earlier chunks; for sizes 4096, 4096 and 1000, chunk 0 starts at 0
        /// and chunk 2 at 8192.
        /// </summary>
        private static long GetChunkPosition(BuildUpdateRecord updateRecord, int iChunk)
        {
            long position = 0;
            for (int i = 0; i < iChunk; i++)
            {
                position += updateRecord.Chunks[i].Size;
            }
            return position;
        }

        /// <summary>
        /// Handle order matches list order, which Download relies on to map an index from WaitAny
        /// back to a chunk.
        /// </summary>
        private static WaitHandle[] GetWaitHandleArray(List<ChunkObject> chunks)
        {
            WaitHandle[] handles = new WaitHandle[chunks.Count];
            for (int i = 0; i < chunks.Count; i++)
            {
                handles[i] = chunks[i].Event;
            }
            return handles;
        }

        /// <summary>
        /// Pool-thread worker that streams one chunk's URL into the shared file at the chunk's
        /// offset and always signals its event at the end.
        /// </summary>
        private void DownloadChunk(object state)
        {
            ChunkObject chunkObj = (state as ChunkObject);
            if (chunkObj == null)
            {
                return;
            }

            try
            {
                WebRequest request = WebRequest.Create(chunkObj.Url);
                // With no-cache on, the request both sends a Cache-Control header and uses a
                // Reload cache policy.
                if (_noCache)
                {
                    request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Reload);
                }
                // Without a configured proxy, the system proxy is used with the current user's
                // default credentials.
                if (_proxy == null)
                {
                    request.Proxy = WebRequest.GetSystemWebProxy();
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    request.Proxy = _proxy;
                }
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] data = new byte[4096];
                        int read;

                        // we need to reset this just to make sure we've not got garbage in it from a previous run
                        lock (_fileLock)
                        {
                            // Restarting the count at zero means writes begin again at Position
                            // and overwrite any partial data from an earlier run.
                            chunkObj.Downloaded = 0;
                        }

                        while ((read = stream.Read(data, 0, data.Length)) > 0)
                        {
                            // write to our file
                            lock (_fileLock)
                            {
                                // Every write seeks first because other workers move the shared
                                // stream; for example, Position 8192 with 4096 already written and
                                // 4096 just read seeks to 12288 and should end at 16384.
                                chunkObj.File.Seek(chunkObj.Position + chunkObj.Downloaded, SeekOrigin.Begin);
                                chunkObj.File.Write(data, 0, read);
                                if (chunkObj.File.Position != chunkObj.Position + chunkObj.Downloaded + read)
                                {
                                    Logger.Instance.Error("Wrote chunk(" + chunkObj.Index + ") to the wrong location!");
                                }
                                chunkObj.Downloaded += read;
                            }
                            // the outside world likes to know how we're doin'
                            UpdateProgress();
                        }
                        stream.Close();

                        // let's make sure that we only downloaded the exact size of the chunk
                        if (chunkObj.Downloaded > _updateRecord.ChunkSize)
                        {
                            // The size checks only log; a chunk of the wrong length is caught
                            // later, when Download validates it again.
                            Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk overwrote chunk(" + chunkObj.Index + ") boundary with " + chunkObj.Downloaded + " bytes when chunk size is " + _updateRecord.ChunkSize + " bytes");
                        }
                        // also make sure we at least a full chunk either unless this is the last chunk (which is shorter)
                        if (chunkObj.Downloaded < _updateRecord.ChunkSize && chunkObj.Index != _updateRecord.Chunks.Length - 1)
                        {
                            // Only the last chunk is allowed to be shorter than ChunkSize.
                            Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk underwrote chunk(" + chunkObj.Index + ") boundary with " + chunkObj.Downloaded + " bytes when chunk size is " + _updateRecord.ChunkSize + " bytes");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed chunk is only logged here; its Valid flag stays false, so Download's
                // final check reports the failure.
                Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk failed to download chunk(" + chunkObj.Index + ") " + ex.Message + ex.StackTrace);
            }
            finally
            {
                // Setting the event in finally releases Download's wait even after an exception;
                // without it, WaitAny or WaitAll would block forever.
                chunkObj.Event.Set();
            }
        }
    }
}

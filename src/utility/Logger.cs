/*
 * A single process-wide logger formats each message with its time, level and managed thread ID. It
 * then appends the line, under a lock, to a file named by that day's date. Info, Debug and Error
 * differ only in the level tag they pass to Write.
 */
using System;
using System.IO;
using System.Threading;

namespace appupdatercore.utility
{
    /// <summary>
    /// Appends timestamped lines to one log file a day in LogFolder. Safe to call from any thread;
    /// a line that cannot be written is dropped rather than thrown.
    /// </summary>
    public class Logger
    {
        private static readonly Logger _instance = new Logger();
        private readonly object _syncRoot = new object();

        private Logger()
        {
        }

        public static Logger Instance
        {
            get
            {
                return _instance;
            }
        }

        public static string LogFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MelvaTo\\Update\\Logs\\";
            }
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            // The time is read once, so a line's timestamp and the date in its file name agree
            // even across midnight.
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] (" + Thread.CurrentThread.ManagedThreadId + ") " + message + Environment.NewLine;
            // The lock orders appends within this process only; other processes writing the same
            // file are not coordinated.
            lock (_syncRoot)
            {
                try
                {
                    // Called on every write, so a log folder deleted while running is recreated by
                    // the next line.
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(LogFolder + "appupdater-" + now.ToString("yyyyMMdd") + ".log", line);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

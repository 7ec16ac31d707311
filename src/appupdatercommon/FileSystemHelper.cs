/*
 * Static file helpers that log and swallow every exception: two deletes that return nothing, an
 * unzip that reports success as a bool, and a reparse-point test.
 */
using System;
using System.IO;
using System.IO.Compression;
using appupdatercore.utility;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// File operations whose failures are logged, not thrown.
    /// </summary>
    public class FileSystemHelper
    {
        private FileSystemHelper()
        {
        }

        public static void DeleteFile(string path)
        {
            try
            {
                // File.Delete does not throw when the file is absent, so only real failures such
                // as a locked file are logged.
                File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to delete file " + path + ": " + e.Message);
            }
        }

        public static void DeleteFolder(string path)
        {
            try
            {
                // Recursive: the folder's contents are deleted with it.
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to delete folder " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Extracts every entry into the folder, replacing files already there.
        /// </summary>
        public static bool Unzip(string zip, string folder)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(folder, entry.FullName);
                        // Every entry gets its parent folder created first, because ExtractToFile
                        // does not create folders.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Entries with an empty Name are folder entries such as "docs/"; they only
                        // need the folder made above.
                        if (entry.Name != "")
                        {
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
                // An exception partway through leaves the entries already extracted on disk.
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to unzip " + zip + " to " + folder + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True for a reparse point, such as a symbolic link.
        /// </summary>
        public static bool IsSymLink(FileInfo file)
        {
            // A missing file gives false without its attributes being read.
            return file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }
}

/*
 * Parses one update record element into a model that callers then match against the running build,
 * OS and language, and use to name and locate its chunk files and check their sizes. CreateFromXml
 * is the only code that calls the private constructor. That constructor supplies the empty Rules
 * and Billboards lists and a lock object, which stay for later code to fill and use. Missing or
 * unreadable numbers become 0 instead of failing. Such records therefore surface only through the
 * errors logged by CheckAndLogSizingErrors.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using appupdatercommon.utilities;
using appupdatercore.utility;

namespace appupdatercore.models
{
    /// <summary>
    /// One Application_Data record of an app-specific update document: which build it updates to,
    /// for which OS and languages, and the patch in its chunks.
    /// </summary>
    public class BuildUpdateRecord
    {
        public string UpdateTo { get; private set; }
        public string OperatingSystem { get; private set; }
        public string[] Languages { get; private set; }
        public string PatchFilename { get; private set; }
        public long FileSize { get; private set; }
        public long ChunkSize { get; private set; }
        public string ChunksUrl { get; private set; }
        public string Signature { get; private set; }
        public FileChunk[] Chunks { get; private set; }
        public string RulesUrl { get; private set; }
        public string BillboardsUrl { get; private set; }
        public bool ReadyToInstall { get; set; }
        public List<BuildUpdateRule> Rules { get; set; }
        public List<Billboard> Billboards { get; private set; }
        /// <summary>
        /// Made once per record and never replaced; nothing in this class locks on it.
        /// </summary>
        public object BillboardSyncRoot { get; private set; }

        private BuildUpdateRecord()
        {
            Rules = new List<BuildUpdateRule>();
            Billboards = new List<Billboard>();
            BillboardSyncRoot = new object();
        }

        /// <summary>
        /// Reads one Application_Data element; Languages is a comma separated list.
        /// </summary>
        public static BuildUpdateRecord CreateFromXml(XmlNode node, XmlNamespaceManager ns)
        {
            // Splitting Languages on commas and spaces, with empty entries dropped, turns "en, fr"
            // into two entries. A missing Languages element gives an empty array, which Match
            // never accepts.
            BuildUpdateRecord record = new BuildUpdateRecord
            {
                UpdateTo = XmlUtility.GetXmlChildNodeText(node, "UpdateTo", ns),
                OperatingSystem = XmlUtility.GetXmlChildNodeText(node, "OperatingSystem", ns),
                Languages = (XmlUtility.GetXmlChildNodeText(node, "Languages", ns) ?? "").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                PatchFilename = XmlUtility.GetXmlChildNodeText(node, "PatchFilename", ns),
                FileSize = ParseLong(XmlUtility.GetXmlChildNodeText(node, "FileSize", ns)),
                ChunkSize = ParseLong(XmlUtility.GetXmlChildNodeText(node, "ChunkSize", ns)),
                ChunksUrl = XmlUtility.GetXmlChildNodeText(node, "ChunksUrl", ns),
                Signature = XmlUtility.GetXmlChildNodeText(node, "Signature", ns),
                RulesUrl = XmlUtility.GetXmlChildNodeText(node, "RulesUrl", ns),
                BillboardsUrl = XmlUtility.GetXmlChildNodeText(node, "BillboardsUrl", ns)
            };

            List<FileChunk> chunks = new List<FileChunk>();
            // SelectNodes returns nodes in document order, so Chunks[i] is the i-th Chunk element.
            // A record with no Chunk elements ends with an empty array rather than null.
            foreach (XmlNode chunkNode in node.SelectNodes("Chunks/Chunk", ns))
            {
                chunks.Add(new FileChunk
                {
                    Size = ParseLong(XmlUtility.GetXmlChildNodeText(chunkNode, "Size", ns)),
                    Signature = XmlUtility.GetXmlChildNodeText(chunkNode, "Signature", ns)
                });
            }
            record.Chunks = chunks.ToArray();
            return record;
        }

        private static long ParseLong(string text)
        {
            long value;
            // Null, empty, non-numeric and out-of-range text all give 0, so a missing element and
            // "12a" read the same.
            return long.TryParse(text, out value) ? value : 0;
        }

        public void SortRules()
        {
            // List.Sort is not stable, so rules with equal Order may end in any relative order. A
            // rule whose Order did not parse holds 0 and sorts before every positive Order.
            Rules.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public string GetChunkFilename(int i)
        {
            // Example: PatchFilename "b-update.exe" and i = 2 give "b-update.exe.2".
            return PatchFilename + "." + i;
        }

        public string GetChunkUrl(int i)
        {
            // Plain concatenation, so ChunksUrl must end in a slash, or the file name runs into
            // its last path segment.
            return ChunksUrl + GetChunkFilename(i);
        }

        /// <summary>
        /// True when the record is for this OS (ignoring case) and language, and updates the build
        /// to something other than itself.
        /// </summary>
        public bool Match(BuildIdentifier build, string os, string lang)
        {
            // The OS check ignores case, but the language must match an entry exactly, case
            // included. A record whose UpdateTo equals the build's own ID is rejected.
            return string.Equals(OperatingSystem, os, StringComparison.OrdinalIgnoreCase)
                && Array.IndexOf(Languages, lang) >= 0
                && UpdateTo != build.ID;
        }

        public void CheckAndLogSizingErrors()
        {
            // Only logs; nothing is returned or thrown. An empty Chunks array passes only when
            // FileSize is 0.
            long total = 0;
            for (int i = 0; i < Chunks.Length; i++)
            {
                total += Chunks[i].Size;
                // Every chunk but the last must equal ChunkSize. Example: FileSize 2500, ChunkSize
                // 1024 and chunks 1024, 1024, 452 log nothing. A middle chunk of 1000 logs one
                // error here, and the total of 2476 logs a second below.
                if (i < Chunks.Length - 1 && Chunks[i].Size != ChunkSize)
                {
                    Logger.Instance.Error("BuildUpdateRecord(" + UpdateTo + ") chunk(" + i + ") size " + Chunks[i].Size + " is not the chunk size " + ChunkSize);
                }
            }
            if (total != FileSize)
            {
                Logger.Instance.Error("BuildUpdateRecord(" + UpdateTo + ") chunks add up to " + total + " bytes, not the file size " + FileSize);
            }
        }
    }
}

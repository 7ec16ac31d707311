using System.Collections.Generic;

namespace appupdatercore.models
{
    /// <summary>
    /// One installed build and what the update server says about it.
    /// </summary>
    public class BuildIdentifier
    {
        public string ID { get; private set; }
        public bool SelectedForInstall { get; private set; }
        public string UpdateUrl { get; set; }
        public bool HasUrgentUpdate { get; set; }
        public BuildUpdateRecord UpdateRecord { get; set; }
        public List<BuildUpdateRecord> AllUpdateRecords { get; private set; }

        private BuildIdentifier()
        {
        }

        /// <summary>
        /// A created build is selected for install. Only the ID is kept; nothing here reads the
        /// name or the startup path.
        /// </summary>
        public static BuildIdentifier CreateFromBuildID(string id, string name, string startupPath)
        {
            return new BuildIdentifier
            {
                ID = id,
                SelectedForInstall = true,
                AllUpdateRecords = new List<BuildUpdateRecord>()
            };
        }

        public bool HasUpdateUrl
        {
            get
            {
                return !string.IsNullOrEmpty(UpdateUrl);
            }
        }

        /// <summary>
        /// True when the update record is set, or when -validate has filled the list of all records.
        /// </summary>
        public bool HasUpdateRecord
        {
            get
            {
                return UpdateRecord != null || AllUpdateRecords.Count > 0;
            }
        }

        /// <summary>
        /// The ID's text before its first '-', or the whole ID when it has none.
        /// </summary>
        public string ExtractHintFromID()
        {
            int dash = ID.IndexOf('-');
            return dash < 0 ? ID : ID.Substring(0, dash);
        }
    }
}

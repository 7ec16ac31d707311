using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using appupdatercommon.utilities;

namespace appupdatercore.models
{
    /// <summary>
    /// What this run was asked to do, filled from the command line: the flags by their options and
    /// the builds by -bid=ID[,ID...] (-validate replaces them with the master record's).
    /// </summary>
    public class ExecutionRequest
    {
        public List<BuildIdentifier> Builds { get; private set; }
        public bool ArchiveUpdates { get; private set; }
        public bool Terminate { get; private set; }
        public bool ExecuteRules { get; private set; }
        public bool RequirePatchCertificateCheck { get; private set; }

        internal ExecutionRequest(CommandLineManager commandLine)
        {
            Builds = new List<BuildIdentifier>();
            ArchiveUpdates = commandLine.HasGivenOption("archiveupdates");
            Terminate = commandLine.HasGivenOption("terminate");
            ExecuteRules = commandLine.HasGivenOption("executerules");
            RequirePatchCertificateCheck = commandLine.HasGivenOption("requirepatchcertificatecheck");

            CommandLineOption bid = commandLine.GetGivenOptionFromString("bid");
            if (bid != null)
            {
                foreach (string id in bid.Argument.Split(','))
                {
                    if (id.Trim() != "")
                    {
                        Builds.Add(BuildIdentifier.CreateFromBuildID(id.Trim(), "", Application.StartupPath));
                    }
                }
            }
        }

        public void SetBuilds(List<BuildIdentifier> builds)
        {
            Builds = builds;
        }

        /// <summary>
        /// True when a build's update record, or any of its records, has a patch of that name
        /// without its extension.
        /// </summary>
        public bool ContainsBuildUpdateWithPatchFilenameWithoutExtension(string name)
        {
            foreach (BuildIdentifier build in Builds)
            {
                List<BuildUpdateRecord> records = new List<BuildUpdateRecord>(build.AllUpdateRecords);
                if (build.UpdateRecord != null)
                {
                    records.Add(build.UpdateRecord);
                }

                foreach (BuildUpdateRecord record in records)
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(record.PatchFilename), name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

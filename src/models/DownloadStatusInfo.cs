/*
 * Holds download progress for one fixed build, whose byte totals callers set and update after
 * construction.
 */
namespace appupdatercore.models
{
    public class DownloadStatusInfo
    {
        public BuildIdentifier Build { get; private set; }
        public long TotalBytesToDownload { get; set; }
        public long TotalBytesDownloaded { get; set; }

        public DownloadStatusInfo(BuildIdentifier build)
        {
            Build = build;
        }
    }
}

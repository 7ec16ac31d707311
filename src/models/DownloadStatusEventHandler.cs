/*
 * Callback signature that receives the progress snapshot of one build's download.
 */
namespace appupdatercore.models
{
    public delegate void DownloadStatusEventHandler(DownloadStatusInfo info);
}

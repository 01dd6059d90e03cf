/*
 * Mutable record of one episode's download progress, keyed by EpisodeId, holding byte counts, a
 * waiting state, and whether and why the download failed.
 */
namespace PodcastPlayer.Service
{
    public class EpisodeDownloadState
    {
        public int EpisodeId { get; set; }
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
        public EpisodeDownloadWaitingState WaitingState { get; set; }
        public bool DownloadFailed { get; set; }
        public string DownloadFailedMessage { get; set; }        
    }
}

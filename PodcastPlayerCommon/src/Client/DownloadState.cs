/*
 * Download progress: bytes received so far and total bytes expected.
 */
namespace PodcastPlayer.Common.Client
{
    public class DownloadState
    {
        public long BytesReceived {get;set;}
        public long TotalBytesToReceive {get;set;}
    }
}

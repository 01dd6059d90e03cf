/*
 * Holds one running transfer: the episode, its DownloadState, the target path, and the IDisposable
 * kept as CancelDisposable.
 */
using PodcastPlayer.Common.Client;
using System;

namespace PodcastPlayer.Service
{
    public class EpisodeForegroundTransfer
    {
        public int EpisodeId { get; set; }
        public DownloadState DownloadState { get; set; }
        public string DownloadToPath { get; set; }        
        public IDisposable CancelDisposable { get; set; }
    }
}

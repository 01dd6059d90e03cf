/*
 * Carries the id of the episode whose download state has changed.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class EpisodeDownloadStateChangedMessage : GenericMessage<int>
    {
        public EpisodeDownloadStateChangedMessage(int episodeId) : base(episodeId)
        {
        }
    }
}

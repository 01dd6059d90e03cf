/*
 * Carries the id of the feed whose count of new episodes has changed.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class FeedNewEpisodesCountChangedMessage : GenericMessage<int>
    {
        public FeedNewEpisodesCountChangedMessage(int feedId) : base(feedId)
        {
        }
    }
}

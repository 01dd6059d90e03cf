/*
 * Carries the id of a newly stored feed.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class FeedAddedMessage : GenericMessage<int>
    {
        public FeedAddedMessage(int feedId) : base(feedId)
        {
        }
    }
}

/*
 * Carries the id of a changed feed, or 0 when the whole list of feeds has changed.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class FeedChangedMessage : GenericMessage<int>
    {
        public enum ChangedOperation
        {
            ReorderFeeds
        }

        public FeedChangedMessage(int feedId) : base(feedId)
        {
        }

        /// <summary>
        /// An operation on the whole list is sent with Content 0.
        /// </summary>
        public FeedChangedMessage(ChangedOperation operation) : base(0)
        {
        }
    }
}

/*
 * Carries true while feed updates are running and false once they have all ended.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class FeedUpdateStateChangedMessage : GenericMessage<bool>
    {
        public FeedUpdateStateChangedMessage(bool updating) : base(updating)
        {
        }
    }
}

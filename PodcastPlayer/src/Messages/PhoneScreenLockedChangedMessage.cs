/*
 * Carries true when the screen locks and false when it unlocks.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class PhoneScreenLockedChangedMessage : GenericMessage<bool>
    {
        public PhoneScreenLockedChangedMessage(bool locked) : base(locked)
        {
        }
    }
}

/*
 * Tells listeners that the user's settings have been saved.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class SettingsChangedMessage : MessageBase
    {
    }
}

/*
 * Tells listeners that the background audio player's state or track has changed.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PodcastPlayer.Messages
{
    public class AudioPlayerStateChangedMessage : MessageBase
    {
    }
}

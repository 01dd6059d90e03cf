// Stand-in for Microsoft.Phone.BackgroundAudio.AudioPlayerAgent: the base of the app's audio agent;
// the player calls one of its methods per event and waits for NotifyComplete or Abort.
using System;
using System.Threading;

namespace Microsoft.Phone.BackgroundAudio
{
    public abstract class AudioPlayerAgent
    {
        internal readonly ManualResetEventSlim Completed = new ManualResetEventSlim();

        protected internal virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            NotifyComplete();
        }

        protected internal virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            NotifyComplete();
        }

        protected internal virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            NotifyComplete();
        }

        protected virtual void OnCancel()
        {
            NotifyComplete();
        }

        public void NotifyComplete()
        {
            Completed.Set();
        }

        public void Abort()
        {
            Completed.Set();
        }
    }
}

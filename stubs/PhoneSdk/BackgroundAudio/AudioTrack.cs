// Stand-in for Microsoft.Phone.BackgroundAudio.AudioTrack: the track handed to the player; the player
// sets Duration when it has read the media.
using System;

namespace Microsoft.Phone.BackgroundAudio
{
    public class AudioTrack
    {
        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
            Tag = tag;
            PlayerControls = enabledControls;
        }

        public Uri Source { get; private set; }
        /// <summary>
        /// Unlike the phone's AudioTrack, these have no public setters for edits between BeginEdit
        /// and EndEdit.
        /// </summary>
        public string Title { get; private set; }
        public string Artist { get; private set; }
        public string Album { get; private set; }
        public Uri AlbumArt { get; private set; }
        public string Tag { get; private set; }
        public EnabledPlayerControls PlayerControls { get; private set; }
        public TimeSpan Duration { get; internal set; }
    }
}

// Stand-in for Microsoft.Phone.Tasks: the launchers print what the phone would open.
using System;

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public void Show()
        {
            Console.WriteLine("[phone] e-mail to " + To + ": " + Subject);
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            Console.WriteLine("[phone] store: review this app");
        }
    }

    public class MarketplaceDetailTask
    {
        public void Show()
        {
            Console.WriteLine("[phone] store: this app's page");
        }
    }

    public class ShareLinkTask
    {
        public string Title { get; set; }

        public Uri LinkUri { get; set; }

        public void Show()
        {
            Console.WriteLine("[phone] share " + Title + ": " + LinkUri);
        }
    }

    public enum MediaLocationType
    {
        None,
        Install,
        Data
    }

    [Flags]
    public enum MediaPlaybackControls
    {
        None = 0,
        Pause = 1,
        Stop = 2,
        Seek = 4,
        Skip = 8,
        All = 15
    }

    public enum MediaPlayerOrientation
    {
        Landscape,
        Portrait
    }

    public class MediaPlayerLauncher
    {
        public Uri Media { get; set; }

        public MediaLocationType Location { get; set; }

        public MediaPlaybackControls Controls { get; set; }

        public MediaPlayerOrientation Orientation { get; set; }

        public void Show()
        {
            // Location, Controls and Orientation are ignored here; the phone's player uses them to
            // find the file and to set up its controls and screen orientation.
            Console.WriteLine("[phone] media player opens " + Media);
        }
    }
}

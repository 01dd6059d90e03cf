// Stand-in for Microsoft.Devices.MediaHistory: the phone's music hub "now playing" item, kept for the host
// (starting the app from it passes its PlayerContext as the query string).
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Devices
{
    public sealed class MediaHistoryItem
    {
        public MediaHistoryItem()
        {
            PlayerContext = new Dictionary<string, string>();
        }

        public string Title { get; set; }

        public Stream ImageStream { get; set; }

        public IDictionary<string, string> PlayerContext { get; private set; }
    }

    public sealed class MediaHistory
    {
        private MediaHistory()
        {
        }

        public static MediaHistory Instance { get; } = new MediaHistory();

        public MediaHistoryItem NowPlaying { get; set; }
    }
}

/*
 * Snapshot of one episode's playback and playlist status, with titles and logo path for display.
 */
namespace PodcastPlayer.Service
{
    public class EpisodePlayState
    {
        /// <summary>
        /// Arguments are positional and nowPlaying comes before inPlaylist, unlike the property
        /// order. Both are bool, so passing them swapped still compiles.
        /// </summary>
        public EpisodePlayState(int episodeId, bool nowPlaying, bool inPlaylist, int playlistIndex, bool streaming, string title, long currentPosition, long totalDuration, string feedTitle, string logoPath)
        {
            this.EpisodeId = episodeId;
            this.NowPlaying = nowPlaying;
            this.InPlaylist = inPlaylist;
            this.PlaylistIndex = playlistIndex;
            this.Streaming = streaming;
            this.Title = title;
            this.CurrentPosition = currentPosition;
            this.TotalDuration = totalDuration;
            this.FeedTitle = feedTitle;
            this.LogoPath = logoPath;
        }

        public int EpisodeId { get; private set; }
        public bool InPlaylist { get; private set; }
        public int PlaylistIndex { get; private set; }
        public bool NowPlaying { get; private set; }
        public bool Streaming { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// CurrentPosition and TotalDuration are the only properties that can change after
        /// construction; all the others are fixed by the constructor.
        /// </summary>
        public long CurrentPosition { get; set; }
        public long TotalDuration { get; set; }
        public string FeedTitle { get; private set; }
        public string LogoPath { get; private set; }
    }
}

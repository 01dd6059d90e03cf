/*
 * Holds only compile-time string constants, which C# copies into each assembly that uses them when
 * that assembly is built. The page entries are paths within the app package, and the _PARAM
 * entries are query-string keys.
 */
namespace PodcastPlayer.Common
{
    /// <summary>
    /// Page addresses and the names of their query parameters, shared by the app and its agents.
    /// </summary>
    public static class ViewUris
    {
        /// <summary>
        /// Each path starts with a slash and has no query part, so a key=value pair using the names
        /// below can be appended after a question mark.
        /// </summary>
        public const string ABOUT_PAGE = "/Views/AboutPivot.xaml";
        public const string ADD_FEED_PAGE = "/Views/AddFeedPivot.xaml";
        public const string DOWNLOADS_PAGE = "/Views/DownloadsPage.xaml";
        public const string EPISODE_PAGE = "/Views/EpisodePage.xaml";
        public const string FEED_PAGE = "/Views/FeedPage.xaml";
        public const string FEED_SETTINGS_PAGE = "/Views/FeedSettingsPage.xaml";
        public const string FEEDS_PAGE = "/Views/FeedsPage.xaml";
        public const string FEEDS_REORDER_PAGE = "/Views/FeedsReorderPage.xaml";
        public const string IMPORT_EXPORT_PAGE = "/Views/ImportExportPivot.xaml";
        public const string PLAYER_PAGE = "/Views/PlayerPivot.xaml";
        public const string SETTINGS_PAGE = "/Views/SettingsPage.xaml";

        public const string FEED_PARAM = "feed";
        public const string EPISODE_PARAM = "episode";
        public const string NOW_PLAYING_EPISODE_PARAM = "nowplaying";
        public const string PLAYER_PLAY_PARAM = "play";
        public const string PLAYER_PLAYLIST_PARAM = "playlist";
    }
}

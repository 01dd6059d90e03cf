/*
 * Checks start-screen tiles and launch addresses. Pinned tiles for the feeds page and for one feed
 * show new-episode counts that follow refreshes and marking episodes old. Relaunching from a
 * tile's address, or from the now-playing entry, opens the matching page. The Tile helper finds a
 * pinned tile by its navigation address.
 */
using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class TileTests : AppTest
    {
        [Fact]
        public void Tiles_PinnedCountsFollowRefreshAndMarksAndStartsOpenTheFeedAndThePlayer()
        {
            var feed = Subscribe("quiet-machines");
            // The feed tile's address is the feeds page with the feed id as a query parameter.
            string feedTileUri = ViewUris.FEEDS_PAGE + "?" + ViewUris.FEED_PARAM + "=" + feed.Id;
            UI(() => Locator.FeedsViewModel.PinToStartCommand.Execute(null));
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed))));
            Flush();
            UI(() => Locator.FeedViewModel.PinFeedToStartCommand.Execute(null));
            Eventually(() => Tile(feedTileUri) != null);
            Assert.Equal(0, Tile(ViewUris.FEEDS_PAGE).Data.Count);

            Publish("quiet-machines");
            UI(() => Locator.FeedsViewModel.RefreshFeedsCommand.Execute(null));
            Eventually(() => Locator.FeedsViewModel.Feeds.Single().NewEpisodeCount == 1);
            // After deactivation, both tiles show the one new episode.
            UI(() => PhoneApplicationService.Current.RaiseDeactivated());
            Assert.Equal(1, Tile(ViewUris.FEEDS_PAGE).Data.Count);
            Assert.Equal(1, Tile(feedTileUri).Data.Count);
            UI(() => Locator.FeedsViewModel.MarkAllOldFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Locator.FeedsViewModel.Feeds.Single())));
            // Marking all episodes old brings both counts back to zero.
            Eventually(() => Tile(ViewUris.FEEDS_PAGE).Data.Count == 0 && Tile(feedTileUri).Data.Count == 0);

            var locator = Relaunch(feedTileUri);
            Eventually(() => CurrentPageUri == ViewUris.FEED_PAGE);
            var feedVm = locator.FeedViewModel;
            Eventually(() => feedVm.FeedDetailsViewModel != null && feedVm.FeedDetailsViewModel.Id == feed.Id && feedVm.Episodes.Count > 0);
            var episodeId = feedVm.Episodes[0].Id.ToString();
            UI(() => feedVm.PlayEpisodeCommand.Execute(feedVm.Episodes[0]));
            // Playing records the episode id as the only value in the now-playing context.
            Eventually(() => MediaHistory.Instance.NowPlaying != null && MediaHistory.Instance.NowPlaying.PlayerContext.Values.Single() == episodeId);

            var nowPlaying = MediaHistory.Instance.NowPlaying.PlayerContext.Single();
            // Launching the feeds page with that context pair as its query opens the player page.
            Relaunch(ViewUris.FEEDS_PAGE + "?" + nowPlaying.Key + "=" + nowPlaying.Value);
            Eventually(() => CurrentPageUri == ViewUris.PLAYER_PAGE);
        }

        private static ShellTile Tile(string uri)
        {
            // Compares OriginalString, so the address must match exactly as pinned; it returns
            // null when no tile matches.
            return ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.OriginalString == uri);
        }
    }
}

/*
 * Checks the feeds page in five ways. Feeds are split into audio, video and other views. All feeds
 * refresh after a launch whose stored version differs. Deleting a feed after confirmation removes
 * it with its episodes and files. Marking all episodes old updates the pinned tiles. A new order
 * from the reorder page is saved. Answer supplies replies, in the order given, to the prompts the
 * commands raise. The private helpers look up a listed feed, a pinned tile, or the titles in a
 * view.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class FeedsPageTests : AppTest
    {
        [Fact]
        public void Launch_ListsFeedsByTypeAndAfterAVersionChangeRefreshesAllOnOk()
        {
            Subscribe("night-sky-notes");
            Subscribe("garden-hour");
            Subscribe("workshop-video");
            Publish("night-sky-notes");
            Publish("workshop-video");
            UI(() =>
            {
                // Stores a last-run version and saves it, so the relaunch sees a version change.
                // After answering ok, all feeds refresh and the stored version becomes
                // App.WPODDER_VERSION.
                Locator.SettingsService.LastRunVersion = "0.9.0.0";
                Locator.SettingsService.SaveSettings();
            });

            var locator = Relaunch(ViewUris.FEEDS_PAGE, "ok");
            var feeds = locator.FeedsViewModel;
            // Two of the three feeds had an episode published, so exactly two counts reach 1.
            Eventually(() => feeds.Feeds.Count(f => f.NewEpisodeCount == 1) == 2 && !feeds.RefreshRunning);
            UI(() =>
            {
                Assert.Equal(new[] { "Night Sky Notes", "The Garden Hour" }, Titles(feeds.AudioFeedsView.View));
                Assert.Equal(new[] { "Workshop Video Diaries" }, Titles(feeds.VideoFeedsView.View));
                Assert.Empty(Titles(feeds.OtherFeedsView.View));
            });
            Assert.Equal(App.WPODDER_VERSION, locator.SettingsService.LastRunVersion);
        }

        [Fact]
        public void DeleteFeed_OnOkRemovesItsRowEpisodesAndFiles()
        {
            var garden = Subscribe("garden-hour");
            var night = Subscribe("night-sky-notes");
            var repository = Locator.PodcastRepository;
            int episodeId = repository.GetFeedEpisodes(garden.Id, 0).First().Id;
            string folder = Path.GetDirectoryName(garden.DescriptionFilePath);
            var feeds = Locator.FeedsViewModel;

            // The first prompt, for the night feed, is cancelled and that feed stays. The second,
            // for the garden feed, is confirmed.
            Answer("cancel", "ok");
            UI(() => feeds.DeleteFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(feeds.Feeds.Single(f => f.Id == night.Id))));
            UI(() =>
            {
                garden = feeds.Feeds.Single(f => f.Id == garden.Id);
                feeds.DeleteFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(garden));
            });
            // Waits until the item is gone from the list and no longer marked as deleting.
            Eventually(() => !feeds.Feeds.Contains(garden) && !garden.Deleting);
            int requeried = 0;
            // Counts requery events raised on the delete command during the reload. The checks
            // wait for at least two of them.
            feeds.DeleteFeedListBoxItemCommand.CanExecuteChanged += (sender, e) => requeried++;
            UI(() => feeds.GetFeedsCommand.Execute(null));
            Eventually(() => !feeds.LoadingFeeds && requeried >= 2);

            // The feed row, its episode and the folder holding its description file must all be
            // gone, while the cancelled feed remains.
            Assert.False(repository.FeedWithUriExists(FeedUrl("garden-hour")));
            Assert.Null(repository.GetEpisode(episodeId));
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.False(store.DirectoryExists(folder));
            UI(() => Assert.Contains(feeds.Feeds, f => f.Id == night.Id));
            Assert.True(repository.FeedWithUriExists(FeedUrl("night-sky-notes")));
        }

        [Fact]
        public void MarkAllOld_SetsTheCountToZeroAndTheTilesFollow()
        {
            int id = Subscribe("byte-sized-history").Id;
            Publish("byte-sized-history");
            Publish("byte-sized-history");
            var feeds = Locator.FeedsViewModel;
            UI(() => feeds.RefreshFeedsCommand.Execute(null));
            Eventually(() => Feed(id).NewEpisodeCount == 2);

            UI(() =>
            {
                // Pins the feeds page tile, then opens the feed page to pin the feed's own tile.
                // Both tiles show the count of 2.
                feeds.PinToStartCommand.Execute(null);
                feeds.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(Feed(id))));
            });
            var page = Locator.FeedViewModel;
            Eventually(() => page.FeedDetailsViewModel != null && !page.Loading);
            UI(() =>
            {
                page.PinFeedToStartCommand.Execute(null);
                App.RootFrame.GoBack();
            });
            Assert.Equal(2, Tile(ViewUris.FEEDS_PAGE).Data.Count);
            Assert.Equal(2, Tile(ViewUris.FEEDS_PAGE + "?" + ViewUris.FEED_PARAM + "=" + id).Data.Count);

            // Marking all old must set the feed count and both tile counts to 0.
            UI(() => feeds.MarkAllOldFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Feed(id))));
            Eventually(() => Feed(id).NewEpisodeCount == 0
                && Tile(ViewUris.FEEDS_PAGE).Data.Count == 0
                && Tile(ViewUris.FEEDS_PAGE + "?" + ViewUris.FEED_PARAM + "=" + id).Data.Count == 0);

            UI(() =>
            {
                // Neither a reload nor a count-changed message for the feed may bring the old
                // count back.
                feeds.GetFeedsCommand.Execute(null);
                Messenger.Default.Send(new PodcastPlayer.Messages.FeedNewEpisodesCountChangedMessage(id));
            });
            Eventually(() => !feeds.LoadingFeeds && Feed(id).NewEpisodeCount == 0);
        }

        [Fact]
        public void Reorder_StoresFavouriteIndexesAndTheFeedsPageResorts()
        {
            int garden = Subscribe("garden-hour").Id;
            int night = Subscribe("night-sky-notes").Id;
            var feeds = Locator.FeedsViewModel;
            var reorder = Locator.FeedsReorderViewModel;
            bool savable = true;
            UI(() =>
            {
                feeds.ReorderFeedsCommand.Execute(null);
                // Queued behind the navigation, so it runs while the lists load.
                Deployment.Current.Dispatcher.BeginInvoke(() => savable = reorder.SaveReorderCommand.CanExecute(null));
            });
            Eventually(() => !reorder.LoadingFeeds && reorder.SaveReorderCommand.CanExecute(null));
            // savable started true, so this passes only if the queued check ran and saw saving
            // disabled while the lists loaded.
            Assert.False(savable);
            Assert.Equal(new[] { "Night Sky Notes", "The Garden Hour" }, Titles(reorder.AudioFeeds));

            // The user drags the second feed to the top, saves and goes back.
            UI(() =>
            {
                var moved = reorder.AudioFeeds[1];
                reorder.AudioFeeds.RemoveAt(1);
                // Moves the second audio feed to the top, as a drag would.
                reorder.AudioFeeds.Insert(0, moved);
                reorder.SaveReorderCommand.Execute(null);
                App.RootFrame.GoBack();
            });
            Eventually(() => !feeds.LoadingFeeds && Titles(feeds.AudioFeedsView.View).SequenceEqual(new[] { "The Garden Hour", "Night Sky Notes" }));
            // Stored favourite indexes start at 1: the feed now first stores 1, and the one after
            // it stores 2.
            Assert.Equal(1, Locator.PodcastRepository.GetFeed(garden).FavouriteIndex);
            Assert.Equal(2, Locator.PodcastRepository.GetFeed(night).FavouriteIndex);
        }

        private FeedDetailsViewModel Feed(int id)
        {
            return Locator.FeedsViewModel.Feeds.Single(f => f.Id == id);
        }

        private static ShellTile Tile(string uri)
        {
            // Single fails the test if no tile, or more than one, has exactly this navigation URI.
            return ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString == uri);
        }

        private static string[] Titles(System.Collections.IEnumerable feeds)
        {
            // Casts every item to FeedDetailsViewModel, so a view holding anything else throws.
            return feeds.Cast<FeedDetailsViewModel>().Select(f => f.Title).ToArray();
        }
    }
}

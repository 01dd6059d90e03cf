/*
 * Drives the feed page, the new-episodes list and the episode page through their view-model
 * commands against subscribed test feeds. It then checks the view models, the repository, pinned
 * tiles and isolated storage. OpenFeed and OpenEpisode navigate with the same tap commands a user
 * would, and each waits until the target page has finished loading the expected item, so every
 * test starts its checks on settled data. Console output is captured for the whole fixture so the
 * share command's text can be read back, and Dispose restores the previous writer after the base
 * teardown.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class EpisodeTests : AppTest
    {
        /// <summary>
        /// Writer that was current before the fixture redirected the console, kept so Dispose can
        /// put it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        public EpisodeTests()
        {
            // Redirected in the constructor so anything written to the console during a test lands
            // in _output, which the share test searches.
            Console.SetOut(_output);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Restored only after base.Dispose, so any output from the base teardown still goes to
            // _output rather than the earlier writer.
            Console.SetOut(_console);
        }

        [Fact]
        public void FeedPage_ListsTenNewestFirst_LoadsTheRest_MarksPinsAndOpensAnEpisode()
        {
            var feed = OpenFeed("garden-hour");
            int feedId = feed.FeedDetailsViewModel.Id;
            // The first page holds ten episodes and still reports more. The order check compares
            // the listed ids with the same list sorted by date, newest first.
            Assert.Equal(10, feed.Episodes.Count);
            Assert.True(feed.MoreEpisodesAvail);
            Assert.Equal(feed.Episodes.OrderByDescending(e => e.EpisodeDate).Select(e => e.Id), feed.Episodes.Select(e => e.Id));

            UI(() => feed.LoadMoreEpisodesCommand.Execute(null));
            int count = Locator.PodcastRepository.GetFeedEpisodesCount(feedId);
            // count comes from the repository, so after loading more the page must show every
            // stored episode and report that none are left.
            Eventually(() => !feed.Loading && feed.Episodes.Count == count);
            Assert.False(feed.MoreEpisodesAvail);
            Assert.Equal(feed.Episodes.OrderByDescending(e => e.EpisodeDate).Select(e => e.Id), feed.Episodes.Select(e => e.Id));

            var episode = feed.Episodes[3];
            UI(() => feed.MarkAsNewListBoxItemCommand.Execute(new RadDataBoundListBoxItem(episode)));
            // The repository's new-episode count for the feed must reach exactly 1, which shows
            // the mark was stored and not only set on the item. Marking an item that is already
            // new is then refused.
            Eventually(() => episode.NewEpisode && Locator.PodcastRepository.GetFeedNewEpisodesCount(feedId) == 1);
            Assert.False(feed.MarkAsNewListBoxItemCommand.CanExecute(new RadDataBoundListBoxItem(episode)));
            UI(() => feed.MarkAsOldListBoxItemCommand.Execute(new RadDataBoundListBoxItem(episode)));
            Eventually(() => !episode.NewEpisode && Locator.PodcastRepository.GetFeedNewEpisodesCount(feedId) == 0);

            UI(() => feed.PinFeedToStartCommand.Execute(null));
            // The pin counts as done once some tile's navigation URI ends with the feed parameter
            // set to this feed's id.
            Eventually(() => ShellTile.ActiveTiles.Any(t => t.NavigationUri.OriginalString.EndsWith(ViewUris.FEED_PARAM + "=" + feedId)));

            // count - 1 opens the last listed episode, which only appears after loading more.
            OpenEpisode(feed, count - 1);
        }

        [Fact]
        public void NewEpisodes_ListsNewOnesNewestFirst_AndReloadsAfterUpdatesAndMarks()
        {
            var feeds = Locator.FeedsViewModel;
            var news = Locator.NewEpisodesViewModel;
            Subscribe("tide-tables");
            // Nothing is new right after subscribing. The published episode shows up only after
            // the refresh.
            Assert.Empty(news.NewEpisodes);

            Publish("tide-tables");
            UI(() => feeds.RefreshFeedsCommand.Execute(null));
            Eventually(() => news.NewEpisodes.Count == 1 && !news.Loading);
            int published = news.NewEpisodes[0].Id;

            var feed = OpenFeed("tide-tables");
            Assert.Equal(published, feed.Episodes[0].Id);
            // older is the fifth listed episode, marked new by hand. The new list must then hold
            // the published episode first and this one second.
            int older = feed.Episodes[4].Id;
            UI(() => feed.MarkAsNewListBoxItemCommand.Execute(new RadDataBoundListBoxItem(feed.Episodes[4])));
            Eventually(() => news.NewEpisodes.Count == 2 && !news.Loading);
            Assert.Equal(new[] { published, older }, news.NewEpisodes.Select(e => e.Id));

            UI(() => news.DownloadEpisodeCommand.Execute(news.NewEpisodes[1]));
            Eventually(() => news.NewEpisodes.Count == 2 && news.NewEpisodes[1].Downloaded);

            // Marking the first new item old drops it from the list, leaving the hand-marked
            // episode alone at index 0.
            UI(() => news.MarkAsOldListBoxItemCommand.Execute(new RadDataBoundListBoxItem(news.NewEpisodes[0])));
            Eventually(() => news.NewEpisodes.Count == 1 && !news.Loading && news.NewEpisodes[0].Id == older);

            UI(() => news.NewEpisodeTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(news.NewEpisodes[0]))));
            Flush();
            Assert.Equal(ViewUris.EPISODE_PAGE, CurrentPageUri);
            Eventually(() => Locator.EpisodeViewModel.EpisodeDetailsViewModel?.Id == older);
        }

        [Fact]
        public void EpisodePage_ShowsEpisodeAndFeed_SharesMarksNewAndOpensDownloads()
        {
            var feed = OpenFeed("garden-hour");
            var page = OpenEpisode(feed, 2);
            var episode = page.EpisodeDetailsViewModel;
            Assert.Equal(feed.Episodes[2].Title, episode.Title);
            Assert.Equal("The Garden Hour", page.FeedDetailsViewModel.Title);
            // The episode's description is kept as a file in isolated storage, at the path the
            // details report.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.True(store.FileExists(episode.DescriptionFilePath));

            UI(() => page.ShareCommand.Execute(null));
            // The share text is read from the captured console in the form "share ", feed title, "
            // - ", episode title, ": " and then the episode URI.
            Assert.Contains("share The Garden Hour - " + episode.Title + ": " + episode.EpisodeUri, _output.ToString());
            Assert.StartsWith(Server.BaseAddress + "/media/garden-hour/", episode.EpisodeUri);

            Assert.False(episode.NewEpisode);
            UI(() => page.MarkEpisodeAsNewCommand.Execute(null));
            Eventually(() => page.EpisodeDetailsViewModel.NewEpisode && !page.MarkEpisodeAsNewCommand.CanExecute(null));
            Assert.True(Locator.PodcastRepository.GetEpisode(episode.Id).NewEpisode);
            // The new-episode count on the feeds page follows the mark made on the episode page.
            Eventually(() => Locator.FeedsViewModel.Feeds[0].NewEpisodeCount == 1);

            UI(() => page.OpenDownloadsCommand.Execute(null));
            Flush();
            Assert.Equal(ViewUris.DOWNLOADS_PAGE, CurrentPageUri);
        }

        [Fact]
        public void EpisodePage_LoadsOnReturnWhenItsFirstLoadFailed()
        {
            // Episode id 1 is requested before any feed is subscribed, so the first load ends
            // without the expected details. After subscribing, navigating to the same URI again
            // must load it.
            var uri = new Uri(ViewUris.EPISODE_PAGE + "?" + ViewUris.EPISODE_PARAM + "=1", UriKind.Relative);
            var page = Locator.EpisodeViewModel;
            UI(() => App.RootFrame.Navigate(uri));
            Eventually(() => !page.Loading);
            UI(() => App.RootFrame.GoBack());
            Subscribe("garden-hour");
            UI(() => App.RootFrame.Navigate(uri));
            Eventually(() => !page.Loading && page.EpisodeDetailsViewModel != null && page.EpisodeDetailsViewModel.Id == 1);
        }

        private FeedViewModel OpenFeed(string slug)
        {
            // Reuses the feed if it is already listed, otherwise subscribes to it. Either way, the
            // tap command opens its page.
            var item = Locator.FeedsViewModel.Feeds.FirstOrDefault(f => f.Uri == FeedUrl(slug)) ?? Subscribe(slug);
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(item))));
            var feed = Locator.FeedViewModel;
            // Waits until the page shows this feed's id and at least one episode, so callers can
            // index Episodes at once.
            Eventually(() => !feed.Loading && feed.FeedDetailsViewModel?.Id == item.Id && feed.Episodes.Count > 0);
            return feed;
        }

        private EpisodeViewModel OpenEpisode(FeedViewModel feed, int index)
        {
            // The id is taken before the tap so the wait can confirm the episode page shows this
            // exact episode along with its feed.
            int id = feed.Episodes[index].Id;
            UI(() => feed.EpisodeTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed.Episodes[index]))));
            Flush();
            Assert.Equal(ViewUris.EPISODE_PAGE, CurrentPageUri);
            var page = Locator.EpisodeViewModel;
            Eventually(() => !page.Loading && page.EpisodeDetailsViewModel?.Id == id && page.FeedDetailsViewModel != null);
            return page;
        }
    }
}

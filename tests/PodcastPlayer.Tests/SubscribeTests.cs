/*
 * Checks the three ways of subscribing to a feed: directly by address, from a directory search and
 * from the top list. Each path ends in the feeds list. The tests check what the store then holds
 * (feed type, title, episode count, description file and logo) and which directory entries are
 * marked as already subscribed.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.ViewModels;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class SubscribeTests : AppTest
    {
        [Fact]
        public void SubscribeByAddress_StoresRefreshesAndListsTheFeed()
        {
            var feed = Subscribe("garden-hour");
            Assert.Equal(ViewUris.FEEDS_PAGE, CurrentPageUri);
            Assert.Equal(PodcastFeed.PodcastFeedType.AUDIO, feed.FeedType);
            Assert.Equal("The Garden Hour", feed.Title);
            // An audio feed appears in the audio view of the feeds page.
            Assert.Contains(feed, Locator.FeedsViewModel.AudioFeedsView.View.Cast<object>());
            // Each item in the served feed XML becomes one stored episode.
            Assert.Equal(System.Xml.Linq.XDocument.Load(FeedUrl("garden-hour")).Descendants("item").Count(), Locator.PodcastRepository.GetFeedEpisodesCount(feed.Id));
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Subscribing writes the feed's description and logo into isolated storage, and
                // the logo must decode as an image.
                Assert.True(store.FileExists(feed.DescriptionFilePath));
                using (var logo = store.OpenFile(feed.LogoPath, FileMode.Open))
                using (var bitmap = SkiaSharp.SKBitmap.Decode(logo))
                    Assert.Equal(202, bitmap.Width);
            }
        }

        [Fact]
        public void SearchDirectory_MarksSubscribedFeedsAndSubscribesTheOneConfirmed()
        {
            Subscribe("kitchen-table-science");
            var feeds = Locator.FeedsViewModel;
            UI(() => feeds.AddFeedCommand.Execute(null));
            var search = Locator.SearchFeedsViewModel;
            UI(() =>
            {
                search.SearchText = "science";
                search.SearchCommand.Execute(null);
            });
            Eventually(() => !search.SearchingFeeds && search.SearchResults.Count == 3);
            // Of the three matches, only the second is the feed subscribed above.
            Assert.Equal(new[] { false, true, false }, search.SearchResults.Select(r => r.InMyFeeds));
            // 995 letters followed by eight newlines come back as the 995 letters alone.
            Assert.Equal(new string('a', 995), new GPodderFeedDetailsViewModel(new PodcastPlayer.Service.GPodderFeed { Description = new string('a', 995) + "\n\n\n\n\n\n\n\n" }).Description);

            // The first prompt, for result [2], is cancelled; the second, for result [0], is
            // accepted.
            Answer("cancel", "ok");
            UI(() => search.SelectedSearchResult = search.SearchResults[2]);
            UI(() => search.SelectedSearchResult = search.SearchResults[0]);
            // A year past 2000 shows the new feed has been refreshed, and the refresh must have
            // stopped before the counts are checked.
            Eventually(() => feeds.Feeds.Any(f => f.Uri == FeedUrl("night-sky-notes") && f.LastUpdate.Year > 2000) && !feeds.RefreshRunning);
            Assert.True(search.SearchResults[0].InMyFeeds);
            Assert.False(search.SearchResults[2].InMyFeeds);
            // Only the first subscription and the accepted result are in the list.
            Assert.Equal(2, feeds.Feeds.Count);

            UI(() =>
            {
                search.SearchText = "zebra";
                search.SearchCommand.Execute(null);
            });
            // A term with no matches sets NoResults and leaves the results empty.
            Eventually(() => !search.SearchingFeeds && search.NoResults);
            Assert.Empty(search.SearchResults);
        }

        [Fact]
        public void TopPodcasts_LoadsTenThenMoreAndSubscribesTheSelected()
        {
            UI(() => Locator.FeedsViewModel.AddFeedCommand.Execute(null));
            var top = Locator.TopFeedsViewModel;
            // The first page holds ten entries, and GetMore loads the rest.
            Eventually(() => !top.GettingTopFeeds && top.TopFeedResults.Count == 10);
            UI(() => top.GetMoreCommand.Execute(null));
            // The directory's top list holds 14 podcasts.
            Eventually(() => !top.GettingTopFeeds && top.TopFeedResults.Count == 14);
            Assert.Equal("Pocket Philosophy", top.TopFeedResults[13].Title);

            Answer("ok");
            UI(() => top.SelectedTopFeed = top.TopFeedResults[3]);
            var feeds = Locator.FeedsViewModel;
            FeedDetailsViewModel feed = null;
            // The assignment inside the condition keeps the matched feed for the view check below.
            Eventually(() => (feed = feeds.Feeds.FirstOrDefault(f => f.Uri == FeedUrl("workshop-video"))) != null && feed.FeedType == PodcastFeed.PodcastFeedType.VIDEO && !feeds.RefreshRunning);
            Assert.True(top.TopFeedResults[3].InMyFeeds);
            // The subscribed video feed is listed in the video view.
            UI(() => Assert.Contains(feed, feeds.VideoFeedsView.View.Cast<object>()));
        }
    }
}

using System.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.DataAccess.Model;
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
            Assert.Contains(feed, Locator.FeedsViewModel.AudioFeedsView.View.Cast<object>());
            Assert.False(string.IsNullOrEmpty(feed.LogoPath));
            Assert.True(Locator.PodcastRepository.GetFeedEpisodesCount(feed.Id) > 0);
        }
    }
}

using System.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class FeedsPageTests : AppTest
    {
        [Fact]
        public void Launch_ShowsTheFeedsPageWithEmptyLists()
        {
            Assert.Equal(ViewUris.FEEDS_PAGE, CurrentPageUri);
            var feeds = Locator.FeedsViewModel;
            Eventually(() => !feeds.LoadingFeeds);
            Assert.Same(feeds, ((Microsoft.Phone.Controls.PhoneApplicationPage)CurrentPage).DataContext);
            Assert.Empty(feeds.AudioFeedsView.View.Cast<object>());
            Assert.Empty(feeds.VideoFeedsView.View.Cast<object>());
            Assert.Empty(feeds.OtherFeedsView.View.Cast<object>());
            Assert.True(feeds.AddFeedCommand.CanExecute(null));
        }
    }
}

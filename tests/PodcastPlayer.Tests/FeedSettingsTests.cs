/*
 * Checks the per-feed settings page in four ways. Saving stores every choice and reloads the feed
 * page. Commands stay disabled until their feed has loaded. The logo switch is limited by how many
 * feeds already show a logo. Credentials entered in settings clear a failed refresh. OpenSettings
 * reaches a feed's settings by tapping it on the feeds page and then opening settings from its
 * page. SaveAndLeave saves, steps back two pages and waits for the feed page to stop loading.
 */
using System.Linq;
using System.Windows;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class FeedSettingsTests : AppTest
    {
        [Fact]
        public void FeedSettings_SaveStoresTheChoicesAndTheFeedReloads()
        {
            int id = Subscribe("garden-hour").Id;
            var settings = OpenSettings(FeedUrl("garden-hour"));
            var page = Locator.FeedViewModel;
            // Kept to compare by reference: after saving, the page holds a different details
            // object, which shows it reloaded the feed.
            var shown = page.FeedDetailsViewModel;
            UI(() =>
            {
                var feed = settings.FeedDetailsViewModel;
                feed.FeedType = PodcastFeed.PodcastFeedType.VIDEO;
                settings.ShowFeedLogoValue = false;
                feed.Username = "listener";
                feed.Password = "secret";
                feed.EpisodesToKeep = 5;
                feed.AutomaticUpdate = false;
                feed.FoolWpCache = true;
                settings.SaveFeedSettingsCommand.Execute(null);
            });
            Eventually(() => page.FeedDetailsViewModel != shown && !page.Loading);
            var feeds = Locator.FeedsViewModel;
            // Setting the type to video must place the feed in the feeds page's video view.
            Eventually(() => feeds.VideoFeedsView.View.Cast<FeedDetailsViewModel>().Any(f => f.Id == id));

            var stored = Locator.PodcastRepository.GetFeed(id);
            Assert.Equal(PodcastFeed.PodcastFeedType.VIDEO, stored.FeedType);
            Assert.False(stored.ShowFeedLogo);
            Assert.Equal("listener", stored.Username);
            Assert.Equal("secret", stored.Password);
            Assert.Equal(5, stored.EpisodesToKeep);
            Assert.False(stored.AutomaticUpdate);
            Assert.True(stored.FoolWpCache);
        }

        [Fact]
        public void FeedPageAndSettings_OpenSettingsLoadMoreAndSaveOnlyOnceTheirFeedHasLoaded()
        {
            var feed = Subscribe("garden-hour");
            var page = Locator.FeedViewModel;
            // Each check is queued behind the navigation, so it runs while the page's feed loads.
            bool openSettings = true, loadMore = true, save = true;
            UI(() =>
            {
                Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed)));
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    openSettings = page.OpenFeedSettingsCommand.CanExecute(null);
                    loadMore = page.LoadMoreEpisodesCommand.CanExecute(null);
                });
            });
            // Once loading ends, both commands must become available.
            Eventually(() => !page.Loading && page.OpenFeedSettingsCommand.CanExecute(null) && page.LoadMoreEpisodesCommand.CanExecute(null));
            Assert.False(openSettings);
            Assert.False(loadMore);
            var settings = Locator.FeedSettingsViewModel;
            UI(() =>
            {
                page.OpenFeedSettingsCommand.Execute(null);
                // Queued behind opening settings, so it reads the save command while the settings
                // page is still loading its feed.
                Deployment.Current.Dispatcher.BeginInvoke(() => save = settings.SaveFeedSettingsCommand.CanExecute(null));
            });
            Eventually(() => !settings.LoadingFeed && settings.SaveFeedSettingsCommand.CanExecute(null));
            Assert.False(save);
        }

        [Fact]
        public void ShowLogo_IsRefusedWhileTenFeedsShowTheirLogo()
        {
            // Ten podcasts with logos and one whose host fails (so it has none), from the top list.
            UI(() => Locator.FeedsViewModel.AddFeedCommand.Execute(null));
            var top = Locator.TopFeedsViewModel;
            // The top list gives ten results, then fourteen after getting more.
            Eventually(() => !top.GettingTopFeeds && top.TopFeedResults.Count == 10);
            UI(() => top.GetMoreCommand.Execute(null));
            Eventually(() => !top.GettingTopFeeds && top.TopFeedResults.Count == 14);
            // One "ok" reply for each top feed selected below, eleven in all.
            Answer(Enumerable.Repeat("ok", 11).ToArray());
            UI(() =>
            {
                // Selects results 0 through 9 and 11, skipping 10. That makes eleven feeds, ten of
                // which end up with a logo.
                foreach (int i in Enumerable.Range(0, 10).Append(11))
                    top.SelectedTopFeed = top.TopFeedResults[i];
                App.RootFrame.GoBack();
            });
            var feeds = Locator.FeedsViewModel;
            Eventually(() => feeds.Feeds.Count == 11 && !feeds.RefreshRunning && feeds.Feeds.Count(f => !string.IsNullOrEmpty(f.LogoPath)) == 10, 60);

            string broken = FeedUrl("broken-antenna");
            var settings = OpenSettings(broken);
            // The failing feed is saved with its logo off. Turning it back on is then refused
            // while ten feeds show a logo, so the value reads back false at once.
            UI(() => settings.ShowFeedLogoValue = false);
            SaveAndLeave(settings);
            settings = OpenSettings(broken);
            UI(() => settings.ShowFeedLogoValue = true);
            Assert.False(settings.ShowFeedLogoValue);
            SaveAndLeave(settings);

            // Turning one logo off leaves nine showing, so the failing feed may now show its logo.
            settings = OpenSettings(FeedUrl("garden-hour"));
            UI(() => settings.ShowFeedLogoValue = false);
            SaveAndLeave(settings);
            settings = OpenSettings(broken);
            UI(() => settings.ShowFeedLogoValue = true);
            Assert.True(settings.ShowFeedLogoValue);
        }

        [Fact]
        public void FailedRefresh_KeepsItsErrorUntilSettingsGiveTheCredentials()
        {
            // The refresh error text includes the status code: 500 for the failing host and 401
            // for the feed that needs credentials.
            Assert.Contains("(500)", AddFailing("broken-antenna").LastRefreshFailedErrorText);
            var lounge = AddFailing("members-lounge");
            Assert.Contains("(401)", lounge.LastRefreshFailedErrorText);

            var settings = OpenSettings(lounge.Uri);
            UI(() =>
            {
                settings.FeedDetailsViewModel.Username = "member";
                settings.FeedDetailsViewModel.Password = "lounge";
                settings.SaveFeedSettingsCommand.Execute(null);
                // Goes back to the feed page. The refresh run from there uses the saved
                // credentials.
                App.RootFrame.GoBack();
            });
            var page = Locator.FeedViewModel;
            Eventually(() => !page.Loading);
            UI(() => page.RefreshFeedCommand.Execute(null));
            var feeds = Locator.FeedsViewModel;
            FeedDetailsViewModel feed = null;
            // The feed is looked up again on each check, so the wait sees the current item. Once
            // refresh succeeds, it carries the feed's title, no error text and four stored
            // episodes.
            Eventually(() => !(feed = feeds.Feeds.Single(f => f.Id == lounge.Id)).LastRefreshFailed && !page.Loading);
            Assert.Equal("The Members' Lounge", feed.Title);
            Assert.Empty(feed.LastRefreshFailedErrorText);
            Assert.Equal(4, Locator.PodcastRepository.GetFeedEpisodesCount(lounge.Id));
        }

        /// <summary>Opens the feed's page from the feeds page, then its settings.</summary>
        private FeedSettingsViewModel OpenSettings(string uri)
        {
            var feeds = Locator.FeedsViewModel;
            FeedDetailsViewModel feed = null;
            UI(() =>
            {
                // Single requires exactly one listed feed with this URI. feed is captured for the
                // waits that follow.
                feed = feeds.Feeds.Single(f => f.Uri == uri);
                feeds.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed)));
            });
            var page = Locator.FeedViewModel;
            Eventually(() => page.FeedDetailsViewModel != null && page.FeedDetailsViewModel.Id == feed.Id && !page.Loading);
            UI(() => page.OpenFeedSettingsCommand.Execute(null));
            var settings = Locator.FeedSettingsViewModel;
            // Waits until the settings page has loaded this same feed, so callers can edit it
            // right away.
            Eventually(() => !settings.LoadingFeed && settings.FeedDetailsViewModel.Id == feed.Id);
            return settings;
        }

        private void SaveAndLeave(FeedSettingsViewModel settings)
        {
            UI(() =>
            {
                settings.SaveFeedSettingsCommand.Execute(null);
                // Two steps back: from settings to the feed page, then to the feeds page.
                App.RootFrame.GoBack();
                App.RootFrame.GoBack();
            });
            Eventually(() => !Locator.FeedViewModel.Loading);
        }
    }
}

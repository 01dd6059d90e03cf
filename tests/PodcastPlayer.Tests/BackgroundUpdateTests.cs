/*
 * Checks the scheduled background agent. Launching the app registers a periodic task and a
 * resource-intensive task, and the test pins the main tile and one feed's tile. It then runs the
 * periodic agent on demand and reads the counts the agent puts on each tile. Turning background
 * tasks off and launching again must remove every scheduled task. A second test checks that a feed
 * whose refresh fails still lets the agent run to the end and records the error. RunAgent fires
 * the agent at once and blocks until it has finished, so tile and repository reads afterwards see
 * its work.
 */
using System;
using System.Linq;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class BackgroundUpdateTests : AppTest
    {
        [Fact]
        public void PeriodicAgent_RefreshesTheFeedLongestWithoutAutomaticUpdateAndSetsTheTileCounts()
        {
            // Both tasks exist right after the start in AppTest, before any feed is added.
            Assert.IsType<PeriodicTask>(ScheduledActionService.Find("wpodderperiodic"));
            Assert.IsType<ResourceIntensiveTask>(ScheduledActionService.Find("wpodderupdate"));
            var first = Subscribe("trail-runner-radio");
            UI(() => Locator.FeedsViewModel.PinToStartCommand.Execute(null));
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(first))));
            Flush();
            UI(() => Locator.FeedViewModel.PinFeedToStartCommand.Execute(null));
            UI(() => App.RootFrame.GoBack());
            // The main tile opens the feeds page, and the feed tile's address ends with the feed
            // id parameter, so each is found exactly once.
            var mainTile = ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString == ViewUris.FEEDS_PAGE);
            var feedTile = ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString.EndsWith(ViewUris.FEED_PARAM + "=" + first.Id));

            Publish("trail-runner-radio");
            RunAgent();
            // One new episode on the only feed gives a count of 1 on both tiles.
            Assert.Equal(1, mainTile.Data.Count);
            Assert.Equal(1, feedTile.Data.Count);

            Subscribe("pocket-philosophy");
            Publish("trail-runner-radio");
            Publish("pocket-philosophy");
            RunAgent();
            // The second run is expected to refresh only pocket-philosophy, which has never had an
            // automatic update. The main tile then counts trail-runner's earlier episode plus
            // pocket-philosophy's new one, giving 2. The feed tile stays at 1 because
            // trail-runner's second episode is not fetched.
            Assert.Equal(2, mainTile.Data.Count);
            Assert.Equal(1, feedTile.Data.Count);

            UI(() =>
            {
                Locator.SettingsViewModel.AllowBackgroundTasks = false;
                Locator.SettingsViewModel.SaveSettingsCommand.Execute(null);
                // Raising Launching again makes the app re-apply the saved setting without a
                // relaunch.
                PhoneApplicationService.Current.RaiseLaunching();
            });
            Assert.Empty(ScheduledActionService.GetActions<ScheduledTask>());
        }

        [Fact]
        public void PeriodicAgent_CompletesWhenItsFeedFails()
        {
            var broken = AddFailing("broken-antenna");
            RunAgent();
            // The stub server answers this feed with status 500, and the stored error text carries
            // that code.
            Assert.Contains("(500)", Locator.PodcastRepository.GetFeed(broken.Id).LastRefreshFailedErrorText);
        }

        private static void RunAgent()
        {
            // A zero delay starts the agent immediately. WaitForAgent returns false if it has not
            // finished within 30 seconds, which fails the test.
            ScheduledActionService.LaunchForTest("wpodderperiodic", TimeSpan.Zero);
            Assert.True(ScheduledActionService.WaitForAgent(TimeSpan.FromSeconds(30)));
        }
    }
}

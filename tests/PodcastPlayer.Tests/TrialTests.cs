/*
 * Checks trial behaviour: the feeds view model reports a trial, its buy command prints the store
 * page, and its settings command navigates to the settings page. App.CheckTrial passes only when
 * the stored trial start lies 0 to under 7 days back. A failing check is preceded by an Answer
 * call, and only "ok" leads to the store page.
 */
using System;
using System.IO.IsolatedStorage;
using PodcastPlayer.Common;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class TrialTests : AppTest
    {
        [Fact]
        public void Trial_ShowsAsTrialOffersTheStorePageAndLetsNavigationThrough()
        {
            var feeds = Locator.FeedsViewModel;
            Assert.True(feeds.IsTrialVersion);
            Assert.Contains("[phone] store: this app's page", AboutTests.Printed(() => feeds.BuyCommand.Execute(null)));
            // Waits until the command can run before executing it on the UI.
            Eventually(() => feeds.SettingsCommand.CanExecute(null));
            UI(() => feeds.SettingsCommand.Execute(null));
            Flush();
            Assert.Equal(ViewUris.SETTINGS_PAGE, CurrentPageUri);
        }

        [Fact]
        public void CheckTrial_PassesOnlyWithinSevenDaysAfterTheFirstStartAndThenOffersTheStorePage()
        {
            // At 6.9 days the check passes and prints nothing.
            Assert.Equal("", CheckTrialStarted(6.9, true));
            Answer("ok");
            Assert.Contains("[phone] store: this app's page", CheckTrialStarted(7.1, false));
            Answer("cancel");
            // A value of -1 puts the start one day in the future, and that also fails. After
            // "cancel", no store page is printed.
            Assert.DoesNotContain("[phone] store", CheckTrialStarted(-1, false));
        }

        /// <summary>Runs App.CheckTrial with the first start that many days ago; returns what it printed.</summary>
        private static string CheckTrialStarted(double daysAgo, bool passes)
        {
            // Writes the start as a UTC time that many days back, so 7.1 sets it 7.1 days before
            // now.
            IsolatedStorageSettings.ApplicationSettings["trial_start"] = DateTime.UtcNow.AddDays(-daysAgo);
            return AboutTests.Printed(() => Assert.Equal(passes, App.CheckTrial()));
        }
    }
}

/*
 * The start class the phone creates. It builds the root frame and the view model locator that the
 * pages bind to, and does the app's work at the lifetime events: on launch it stores the default
 * album art, registers or clears the background tasks and, if the user allowed it, keeps the app
 * running under the lock screen; on activation it reloads the player's state; on leaving it brings
 * the start tiles' counts up to date. CheckTrial gates the paid features while the store reports
 * a trial: they are open for a trial period counted from the first check on this phone.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.Service;
using PodcastPlayer.ViewModels;

namespace PodcastPlayer
{
    public class App : Application
    {
        #region fields

        /// <summary>
        /// Compared with the version of the last run, so the feeds page can offer to refresh all
        /// feeds after an update.
        /// </summary>
        public const string WPODDER_VERSION = "1.0.0.0";

        /// <summary>
        /// Holds the time (UTC) of the first trial check, written once.
        /// </summary>
        private static readonly string TRIAL_START_KEY = "trial_start";

        private static readonly TimeSpan TRIAL_PERIOD = TimeSpan.FromDays(7);

        #endregion

        #region ctors

        public App()
        {
            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
            Resources["Locator"] = new ViewModelLocator();

            PhoneApplicationService lifetime = new PhoneApplicationService();
            lifetime.Launching += Application_Launching;
            lifetime.Activated += Application_Activated;
            lifetime.Deactivated += Application_Deactivated;
            lifetime.Closing += Application_Closing;
        }

        #endregion

        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// True when the app is bought, or while the trial period lasts. After it, the user is
        /// offered the store page and false comes back.
        /// </summary>
        public static bool CheckTrial()
        {
            if (!new LicenseInformation().IsTrial())
            {
                return true;
            }

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            DateTime trialStart;
            if (!settings.TryGetValue(TRIAL_START_KEY, out trialStart))
            {
                trialStart = DateTime.UtcNow;
                settings[TRIAL_START_KEY] = trialStart;
                settings.Save();
            }

            TimeSpan trialUsed = DateTime.UtcNow - trialStart;
            if (trialUsed >= TimeSpan.Zero && trialUsed < TRIAL_PERIOD)
            {
                return true;
            }

            if (MessageBox.Show(Localization.Localization.MSG_TRIAL_EXPIRED, Localization.Localization.TXT_TRIAL_EXPIRED, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                new MarketplaceDetailTask().Show();
            }
            return false;
        }

        #region lifetime events

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            FeedPersistanceUtils.saveAlbumArtToIsolated();

            ISettingsService settingsService = Locator.SettingsService;
            if (settingsService.AllowBackgroundTasks)
            {
                Locator.ScheduledTasksService.EnsureTasks();
            }
            else
            {
                Locator.ScheduledTasksService.ClearTasks();
            }

            if (settingsService.RunOnLockedScreen)
            {
                new PhoneInfoService().EnableRunOnLockedScreen();
            }
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            Locator.AudioPlayerService.Init();
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            UpdateTiles();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            UpdateTiles();
        }

        #endregion

        #region private members

        private ViewModelLocator Locator
        {
            get { return (ViewModelLocator)Resources["Locator"]; }
        }

        private void UpdateTiles()
        {
            ITileService tileService = Locator.TileService;
            foreach (ShellTile tile in ShellTile.ActiveTiles)
            {
                tileService.UpdateTile(tile);
            }
        }

        #endregion
    }
}

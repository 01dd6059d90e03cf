/*
 * Saves settings through the settings page and checks each place they end up: the UVC mode in the
 * audio tag kept in isolated storage, a property change on the new-episodes list, and the stored
 * values read back by a new SettingsService. An episode is played first, so a player session is
 * running when the settings are saved.
 */
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Phone.BackgroundAudio;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Audio;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.Service;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class SettingsTests : AppTest
    {
        [Fact]
        public void SaveSettings_StoresThemWritesTheUvcModeIntoTheAudioTagAndTellsTheNewEpisodesList()
        {
            var feed = Subscribe("garden-hour");
            var feedVm = Locator.FeedViewModel;
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed))));
            Eventually(() => feedVm.Episodes.Count > 0);
            UI(() => feedVm.PlayEpisodeCommand.Execute(feedVm.Episodes[0]));
            Eventually(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing);
            UI(() => App.RootFrame.GoBack());

            var newEpisodes = Locator.NewEpisodesViewModel;
            bool listTold = false;
            // Records whether ShowStreamInEpisodeList is announced at any point after the handler
            // is attached.
            newEpisodes.PropertyChanged += (s, e) => listTold |= e.PropertyName == "ShowStreamInEpisodeList";
            UI(() => Locator.FeedsViewModel.SettingsCommand.Execute(null));
            Flush();
            Assert.Equal(ViewUris.SETTINGS_PAGE, CurrentPageUri);
            var settings = Locator.SettingsViewModel;
            UI(() =>
            {
                settings.AllowRunOnLockedScreen = true;
                settings.AllowBackgroundTasks = false;
                settings.ShowStreamInEpisodeList = true;
                // The last UVC choice offered is expected to be Forward30, as the checks below
                // show.
                settings.UVCButtonOperation = settings.UVCButtonTypes.Last().Value;
                settings.SaveSettingsCommand.Execute(null);
            });

            Assert.Equal(UVCMode.Forward30, FeedPersistanceUtils.LoadAudioTagFromIsolated().UVCMode);
            Eventually(() => listTold && newEpisodes.ShowStreamInEpisodeList);
            // After Reset, the new SettingsService has to get its values from what was saved.
            IsolatedStorageSettings.Reset();
            var saved = new SettingsService();
            Assert.True(saved.RunOnLockedScreen);
            Assert.False(saved.AllowBackgroundTasks);
            Assert.True(saved.ShowStreamInEpisodeList);
            Assert.Equal(UVCMode.Forward30, saved.UVCMode);
        }
    }
}

/*
 * Drives the app's player through its view-model commands and checks both the view models and the
 * background audio player's own state. PlayerTest holds the shared steps: subscribe to and open a
 * feed, open an episode or the player page, add list items to the playlist, and wait until the
 * audio service reports an episode as playing with a known duration. Each step runs a command on
 * the UI thread and then waits on a condition, so tests can chain steps without fixed sleeps.
 * PlayerTests uses the catalog lengths in the summary to predict when an episode ends, how far a
 * seek can go and which episode plays next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Command;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Audio;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    /// <summary>
    /// The steps the player's tests share: a feed's page, an episode's page, the player page, list taps.
    /// Catalog lengths (garden-hour, newest first; no test publishes to it): [0] 12 s, [1] 28 s, [2] 17 s, [3] 6 s, [4] 22 s.
    /// </summary>
    public abstract class PlayerTest : AppTest
    {
        /// <summary>
        /// Reads the single BackgroundAudioPlayer instance, so tests can check its track and play
        /// state directly alongside the view models.
        /// </summary>
        protected static BackgroundAudioPlayer Player { get { return BackgroundAudioPlayer.Instance; } }

        /// <summary>Leaving the player page stops its position timer.</summary>
        public override void Dispose()
        {
            if (CurrentPageUri == ViewUris.PLAYER_PAGE)
                UI(() => App.RootFrame.GoBack());
            base.Dispose();
        }

        protected FeedViewModel OpenFeed(string slug)
        {
            // The returned feed is wrapped as a list item and tapped in the feeds list, the same
            // way a user opens the feed page.
            var feed = Subscribe(slug);
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed))));
            var page = Locator.FeedViewModel;
            // Waits for loading to finish with at least one episode, so callers can index Episodes
            // straight away.
            Eventually(() => !page.Loading && page.Episodes.Count > 0);
            return page;
        }

        protected EpisodeViewModel OpenEpisode(FeedViewModel feed, int index)
        {
            UI(() => feed.EpisodeTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(feed.Episodes[index]))));
            var page = Locator.EpisodeViewModel;
            // Waits for both detail view models as well as Loading, since callers read
            // EpisodeDetailsViewModel right after.
            Eventually(() => !page.Loading && page.EpisodeDetailsViewModel != null && page.FeedDetailsViewModel != null);
            return page;
        }

        protected PlayerViewModel OpenPlayer()
        {
            var feeds = Locator.FeedsViewModel;
            // The player button is tapped only once it can execute; the helper then waits for
            // navigation to land on the player page.
            Eventually(() => feeds.PlayerCommand.CanExecute(null));
            UI(() => feeds.PlayerCommand.Execute(null));
            Eventually(() => CurrentPageUri == ViewUris.PLAYER_PAGE);
            return Locator.PlayerViewModel;
        }

        protected static void AddToPlaylist(FeedViewModel feed, int index)
        {
            var episode = feed.Episodes[index];
            UI(() => feed.AddToPlaylistListBoxItemCommand.Execute(new RadDataBoundListBoxItem(episode)));
            Eventually(() => episode.InPlaylist);
        }

        protected static void Tap(RelayCommand<RadDataBoundListBoxItem> command, object item)
        {
            UI(() => command.Execute(new RadDataBoundListBoxItem(item)));
        }

        /// <summary>Taps a button once it is enabled (the player's turn off while it reloads).</summary>
        protected static void TapWhenEnabled(System.Windows.Input.ICommand command)
        {
            // Checking and executing inside one condition retries until the command is enabled,
            // and runs it only once, because the condition returns true right after executing.
            Eventually(() =>
            {
                if (!command.CanExecute(null))
                    return false;
                command.Execute(null);
                return true;
            });
        }

        protected static int[] Queue(PlayerViewModel player)
        {
            // A player without a queue gives an empty array, so SequenceEqual and Length checks
            // also work before NextEpisodes is set.
            return player.NextEpisodes == null ? new int[0] : player.NextEpisodes.Select(e => e.EpisodeId).ToArray();
        }

        protected PodcastEpisode Stored(int episodeId)
        {
            return Locator.PodcastRepository.GetEpisode(episodeId);
        }

        /// <summary>
        /// Plays from the feed page and waits until the agent has stored the duration in the audio
        /// tag and the app has reloaded it, so that the next change to the tag does not cross it.
        /// </summary>
        protected void PlayFromFeed(FeedViewModel feed, int index)
        {
            UI(() => feed.PlayEpisodeCommand.Execute(feed.Episodes[index]));
            Playing(feed.Episodes[index].Id);
        }

        protected void Playing(int episodeId)
        {
            Eventually(() =>
            {
                var state = Locator.AudioPlayerService.GetEpisodePlayState(episodeId);
                // TotalDuration above zero shows the duration has been written, not just that
                // playback started; the 30 passed to Eventually allows a longer wait for that.
                return Player.PlayerState == PlayState.Playing && state != null && state.NowPlaying && state.TotalDuration > 0;
            }, 30);
        }

        protected static bool Near(TimeSpan expected, TimeSpan actual)
        {
            // Positions within 0.05 s count as equal: 7.97 s and 8.00 s are near, but 7.9 s and
            // 8.0 s are not.
            return Math.Abs((expected - actual).TotalSeconds) < 0.05;
        }
    }

    public class PlayerTests : PlayerTest
    {
        [Fact]
        public void PlayNow_PlaysTheDownloadedFileFromTheSavedPositionAndShowsItMoving()
        {
            var feed = OpenFeed("garden-hour");
            var page = OpenEpisode(feed, 1);
            int id = page.EpisodeDetailsViewModel.Id;
            // Downloads episode [1], which is 28 s long, so playback must come from the stored
            // file.
            UI(() => page.DownloadEpisodeCommand.Execute(null));
            Eventually(() => page.EpisodeDetailsViewModel.Downloaded, 30);
            var episode = Stored(id);
            // A saved position of 10 s is written straight to the store, so the test can check
            // that Play now resumes from it.
            episode.PlayerPositionSeconds = 10;
            Locator.PodcastRepository.SaveChanges();

            UI(() => page.PlayEpisodeCommand.Execute(null));

            Eventually(() => CurrentPageUri == ViewUris.PLAYER_PAGE);
            var player = Locator.PlayerViewModel;
            // The player must show the episode at 10 s or later, so it resumed rather than
            // starting at zero.
            Eventually(() => player.Playing && player.PlayingEpisode != null && player.PlayingEpisode.Id == id && player.Position >= TimeSpan.FromSeconds(10));
            var shown = player.Position;
            // The position has to grow by more than half a second past the first reading, so the
            // shown value is updating and not a single snapshot.
            Eventually(() => player.Position > shown + TimeSpan.FromSeconds(0.5));
            Assert.Equal(28, (int)player.MaxPosition.TotalSeconds);
            // The track points at the downloaded file through a relative path, the same string the
            // store keeps.
            Assert.Equal(Stored(id).EpisodeFilePath, Player.Track.Source.OriginalString);
            Assert.False(Player.Track.Source.IsAbsoluteUri);
            // Playing stores the measured duration of 28 s and leaves the episode unfinished.
            Assert.Equal(28, Stored(id).EpisodeDurationSeconds);
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.UNFINISHED, Stored(id).PlayerState);
        }

        [Fact]
        public void PlayNow_PlaysAnEpisodeAgainAfterItEnded()
        {
            var feed = OpenFeed("garden-hour");
            int id = feed.Episodes[3].Id;
            // Episode [3] is 6 s long, so it ends well within the wait limit of 30.
            PlayFromFeed(feed, 3);
            var player = OpenPlayer();
            // At its end the episode is stored as finished and the track is cleared.
            Eventually(() => Stored(id).PlayerState == PodcastEpisode.PodcastEpisodePlayerState.FINISHED && Player.Track == null, 30);
            // Play is enabled again once the player has reloaded after the end, and pressing it
            // must start the same episode.
            TapWhenEnabled(player.PlayCommand);
            Playing(id);
        }

        [Fact]
        public void Controls_PlayPauseSeekWithinBoundsAndStopAndResetAfterOk()
        {
            var feed = OpenFeed("garden-hour");
            PlayFromFeed(feed, 1);
            var player = OpenPlayer();
            // Waits until playback is past 1 s, so the rewind below has something to clamp.
            Eventually(() => player.Playing && player.Position > TimeSpan.FromSeconds(1));

            UI(() => player.PauseCommand.Execute(null));
            Eventually(() => !player.Playing && Player.PlayerState == PlayState.Paused);
            Assert.True(player.PlayCommand.CanExecute(null));
            // Rewinding 30 s from about 1 s clamps to zero instead of going negative.
            UI(() => player.RewCommand.Execute(30));
            Assert.True(Near(TimeSpan.Zero, player.Position));
            // Forward 30 s from zero would reach 30 s, which is past the 28 s episode, so the
            // position clamps to MaxPosition.
            UI(() => player.FFCommand.Execute(30));
            Assert.True(Near(player.MaxPosition, player.Position));
            // The background player follows the view model's seek to the track's end.
            Eventually(() => Near(Player.Track.Duration, Player.Position));
            UI(() => player.RewCommand.Execute(20));
            // Rewinding 20 s from the 28 s end lands the background player at 8 s.
            Eventually(() => Near(Player.Track.Duration - TimeSpan.FromSeconds(20), Player.Position));

            UI(() => player.PlayCommand.Execute(null));
            // Resuming from 8 s must carry the position past 8.5 s, which is MaxPosition minus
            // 19.5 s.
            Eventually(() => player.Playing && player.Position > player.MaxPosition - TimeSpan.FromSeconds(19.5));

            // With the prompt answered cancel, Stop changes nothing and the audio keeps playing.
            Answer("cancel");
            UI(() => player.StopCommand.Execute(null));
            Assert.Equal(PlayState.Playing, Player.PlayerState);
            Answer("ok");
            // A confirmed stop clears the view model's episode, the background track and the
            // stored play state of episode [1].
            UI(() => player.StopCommand.Execute(null));
            Eventually(() => !player.Loading && player.PlayingEpisode == null && !player.Playing);
            Assert.Null(Player.Track);
            Assert.Null(Locator.AudioPlayerService.GetEpisodePlayState(feed.Episodes[1].Id));
        }

        [Fact]
        public void Video_StopsTheAudioAndOpensTheMediaPlayer_PlayOnlyAudioSendsItToTheAudioPlayer()
        {
            var audio = OpenFeed("garden-hour");
            PlayFromFeed(audio, 1);
            var video = OpenFeed("workshop-video");
            // The media player's opening is checked through the line it writes to the console;
            // TextWriter.Synchronized keeps writes from other threads from interleaving with the
            // test's reads.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                UI(() => video.PlayEpisodeCommand.Execute(video.Episodes[0]));
                Eventually(() => output.ToString().Contains("[phone] media player opens " + video.Episodes[0].EpisodeUri));
            }
            finally
            {
                // Restoring the console in finally stops later output from going to the captured
                // writer, even when the wait fails.
                Console.SetOut(console);
            }
            // Starting video playback stopped the garden-hour episode that was playing.
            Assert.Null(Player.Track);
            Assert.NotEqual(PlayState.Playing, Player.PlayerState);

            var page = OpenEpisode(video, 1);
            // Playing only the audio of video episode [1] hands it to the background player and
            // opens the player page.
            UI(() => page.PlayOnlyAudioEpisodeCommand.Execute(null));
            Eventually(() => CurrentPageUri == ViewUris.PLAYER_PAGE);
            Eventually(() => Player.Track != null);
            // The track's source is the episode's own address, so the audio is streamed from it.
            Assert.Equal(video.Episodes[1].EpisodeUri, Player.Track.Source.OriginalString);
            Assert.True(Locator.AudioPlayerService.GetEpisodePlayState(video.Episodes[1].Id).NowPlaying);
        }

        [Fact]
        public void LockScreen_WhenAllowedTheAudioRunsOnAndThePlayerPageStopsAndResumesItsPositionUpdates()
        {
            var feed = OpenFeed("garden-hour");
            var page = OpenEpisode(feed, 1);
            // The ok answers the prompt the foreground download raises before it starts.
            Answer("ok");
            UI(() => page.DownloadEpisodeForegroundCommand.Execute(null));
            // The foreground download turns application idle detection off; this is checked right
            // after the command returns.
            Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            Eventually(() => page.EpisodeDetailsViewModel.Downloaded && !page.ExecutingAction, 30);
            UI(() => page.PlayEpisodeCommand.Execute(null));
            var player = Locator.PlayerViewModel;
            Eventually(() => player.Playing && player.Position > TimeSpan.FromSeconds(1));

            // Obscuring the frame, as the lock screen does, must stop the page's position updates.
            UI(() => App.RootFrame.RaiseObscured());
            // Flushing before and after the 1.5 s sleep settles queued UI work, so an update that
            // was still running would have changed Position by the second read.
            Flush();
            var locked = player.Position;
            Thread.Sleep(1500);
            Flush();
            Assert.Equal(locked, player.Position);
            // The audio itself keeps playing while the screen is locked.
            Assert.Equal(PlayState.Playing, Player.PlayerState);

            UI(() => App.RootFrame.RaiseUnobscured());
            // Unobscuring resumes the updates: the position moves more than 1 s past the point
            // where it stopped.
            Eventually(() => player.Position > locked + TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void SkipNextButton_FollowsTheUvcMode()
        {
            var feed = OpenFeed("garden-hour");
            int[] ids = feed.Episodes.Select(e => e.Id).ToArray();
            // Episode [1] (28 s) plays, with [4] (22 s) and then [2] (17 s) queued behind it.
            PlayFromFeed(feed, 1);
            AddToPlaylist(feed, 4);
            AddToPlaylist(feed, 2);
            var settings = Locator.SettingsViewModel;

            // Default with a queued episode: the next one.
            Player.SkipNext();
            // Skipping moves to the queued episode, and the skipped episode stays unfinished.
            Playing(ids[4]);
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.UNFINISHED, Stored(ids[1]).PlayerState);

            // In SkipNextTrack mode the skip moves on to [2] in the same way.
            UI(() => settings.UVCButtonOperation = UVCMode.SkipNextTrack);
            Player.SkipNext();
            Playing(ids[2]);
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.UNFINISHED, Stored(ids[4]).PlayerState);

            // Forward 30 s runs past the end of the 17 s episode, though another one is queued.
            AddToPlaylist(feed, 0);
            UI(() => settings.UVCButtonOperation = UVCMode.Forward30);
            // Moving 30 s from the start of [2], which is 17 s long, passes its end, so [2]
            // finishes and the queued [0] starts.
            Player.SkipNext();
            Playing(ids[0]);
            Assert.Equal(PodcastEpisode.PodcastEpisodePlayerState.FINISHED, Stored(ids[2]).PlayerState);

            // Default with nothing queued: forward 30 s, past the end of the 12 s episode.
            UI(() => settings.UVCButtonOperation = UVCMode.Default);
            Player.SkipNext();
            // [0] is 12 s long, so forward 30 s ends it; with nothing queued the track is cleared.
            Eventually(() => Stored(ids[0]).PlayerState == PodcastEpisode.PodcastEpisodePlayerState.FINISHED && Player.Track == null);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone.BackgroundAudio;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Audio;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayerAudioPlaybackAgent
{
    /// <summary>
    /// Provides the ability to control the plug-in or operating system audio playback agent, which runs on a background thread and manages scheduled playback of background audio.
    /// </summary>
    public class AudioPlayer : AudioPlayerAgent
    {
        private static volatile bool _classInitialized;
        private static volatile object _lockObject = new object();
        private static volatile bool skippingTrack = false;
        private static volatile int _trackReadyEpisodeId = 0;

        private static volatile PodcastPlayerDataContext _dataContext;

        /// <summary>
        /// Code to execute on Unhandled Exceptions
        /// </summary>
        private void AudioPlayer_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        /// <remarks>
        /// AudioPlayer instances can share the same process. 
        /// Static fields can be used to share state between AudioPlayer instances
        /// or to communicate with the Audio Streaming agent.
        /// </remarks>
        public AudioPlayer()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += AudioPlayer_UnhandledException;
                });
            }
        }

        /// <summary>
        /// Called when the playstate changes, except for the Error state (see OnError)
        /// </summary>
        /// <param name="player">The BackgroundAudioPlayer</param>
        /// <param name="track">The track playing at the time the playstate changed</param>
        /// <param name="playState">The new playstate of the player</param>
		/// <remarks>
		/// Play State changes cannot be cancelled. They are raised even if the application
		/// caused the state change itself, assuming the application has opted-in to the callback.
		/// 
		/// Notable playstate events: 
		/// (a) TrackEnded: invoked when the player has no current track. The agent can set the next track.
		/// (b) TrackReady: an audio track has been set and it is now ready for playback.
		/// 
		/// Call NotifyComplete() only once, after the agent request has been completed, including async callbacks.
		/// </remarks>
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            lock (_lockObject)
            {
                AudioTag audiotag = TryReadAudioTag();

                try
                {
                    switch (playState)
                    {
                        case PlayState.TrackReady:
                            // A track is ready to play. 
                            if (audiotag != null && audiotag.CurrentEpisode != null)
                            {
                                if (_trackReadyEpisodeId != audiotag.CurrentEpisode.EpisodeId)
                                {
                                    _trackReadyEpisodeId = audiotag.CurrentEpisode.EpisodeId;
                                    if (player.CanSeek && audiotag.CurrentEpisode.PositionSeconds > 0)
                                    {
                                        TimeSpan duration = player.Track.Duration;
                                        double startValue = Math.Min(duration.TotalSeconds - 5, audiotag.CurrentEpisode.PositionSeconds);
                                        player.Position = TimeSpan.FromSeconds(startValue);
                                    }

                                    // Set duration in the episode and audio tag
                                    int durationSecs = Convert.ToInt32(track.Duration.TotalSeconds);
                                    SaveEpisodeDurationStateAndLastPlayed(audiotag.CurrentEpisode.EpisodeId, durationSecs, PodcastEpisode.PodcastEpisodePlayerState.UNFINISHED, DateTime.Now);
                                    SaveAudioTagCurrentDuration(audiotag, durationSecs);

                                    player.Play();
                                }

                                SetCurrentlyPlayingMediaHistoryItem(audiotag);
                            }
                            break;

                        case PlayState.TrackEnded:
                            // The track playback has ended; setting it again makes it ready anew.
                            _trackReadyEpisodeId = 0;
                            if (audiotag != null && audiotag.CurrentEpisode != null)
                            {
                                SaveEpisodeFinished(audiotag.CurrentEpisode.EpisodeId);
                            }
                            SkipToNext(player, audiotag);
                            break;

                        case PlayState.Paused:
                            // The track has been paused.
                            SavePositionToEpisodeAndAudioTag(player.Position, audiotag);
                            break;
                            
                        case PlayState.Stopped:
                            if (skippingTrack)
                            {
                                skippingTrack = false;
                                player.Play();
                            }
                            else
                            {
                                SavePositionToEpisodeAndAudioTag(player.Position, audiotag);
                            }
                            break;

                        case PlayState.Unknown:
                            break;

                        case PlayState.Rewinding:
                            break;

                        case PlayState.FastForwarding:
                            break;

                        case PlayState.Shutdown:
                            // The player is shutting down.
                            break;
                    }
                }
                catch (Exception)
                {
                    // Don't want any exceptions to crash the agent, don't send telemetry
                }
            }
            NotifyComplete();
        }

        private void SavePositionToEpisodeAndAudioTag(TimeSpan position, AudioTag audiotag)
        {
            int seconds = Convert.ToInt32(position.TotalSeconds);
            if (seconds > 0 && audiotag != null && audiotag.CurrentEpisode != null)
            {
                SaveEpisodePosition(audiotag.CurrentEpisode.EpisodeId, seconds);
                SaveAudioTagCurrentPosition(audiotag, seconds);
            }
        }

		/// <summary>
		/// Called when the user requests an action using system-provided UI or application-provided UI, where allowed. On Windows Phone 7.1, 
		/// application provided UI is not allowed on the lock screen, however the application may add UI elements to the system transport controls.
		/// </summary>
		/// <param name="player">The BackgroundAudioPlayer</param>
		/// <param name="track">The track playing at the time of the user action</param>
		/// <param name="action">The action the user has requested</param>
		/// <param name="param">The data associated with the requested action.
		/// In the current version this parameter is only for use with the Seek action,
		/// to indicate the requested position of an audio track</param>
		/// <remarks>
		/// User actions do not automatically make any changes in system state; the agent is responsible
		/// for carrying out the user actions if they are supported.
		/// 
		/// Call NotifyComplete() only once, after the agent request has been completed, including async callbacks.
		/// </remarks>
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            lock (_lockObject)
            {
                AudioTag audiotag = TryReadAudioTag();

                try
                {
                    switch (action)
                    {
                        case UserAction.Play:
                            player.Play();
                            break;

                        case UserAction.Stop:
                            player.Stop();
                            break;

                        case UserAction.Pause:
                            player.Pause();
                            break;

                        case UserAction.FastForward:
                            player.FastForward();
                            break;

                        case UserAction.Rewind:
                            player.Rewind();
                            break;

                        case UserAction.Seek:
                            player.Position = (TimeSpan)param;
                            break;

                        case UserAction.SkipNext:
                            if (audiotag != null && audiotag.CurrentEpisode != null)
                            {
                                if (audiotag.SkipNext)
                                {
                                    int position = Convert.ToInt32(player.Position.TotalSeconds);
                                    if (position > 0)
                                    {
                                        SaveEpisodePosition(audiotag.CurrentEpisode.EpisodeId, position);
                                    }
                                    SkipToNext(player, audiotag);
                                }
                                else
                                {
                                    switch (audiotag.UVCMode)
                                    {
                                        case UVCMode.Default:
                                            if (audiotag.NextEpisodes.Count > 0)
                                            {
                                                int currentPosition = Convert.ToInt32(player.Position.TotalSeconds);
                                                if (currentPosition > 0)
                                                {
                                                    SaveEpisodePosition(audiotag.CurrentEpisode.EpisodeId, currentPosition);
                                                }
                                                SkipToNext(player, audiotag);
                                            }
                                            else
                                            {
                                                Forward30(player);
                                            }
                                            break;

                                        case UVCMode.SkipNextTrack:
                                            int position = Convert.ToInt32(player.Position.TotalSeconds);
                                            if (position > 0)
                                            {
                                                SaveEpisodePosition(audiotag.CurrentEpisode.EpisodeId, position);
                                            }
                                            SkipToNext(player, audiotag);
                                            break;

                                        case UVCMode.Forward30:
                                            Forward30(player);
                                            break;
                                    }
                                }
                            }
                            break;

                        case UserAction.SkipPrevious:
                            if (audiotag != null && audiotag.CurrentEpisode != null)
                            {
                                Rewind30(player);
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    // Don't want any exceptions to crash the agent, don't send telemetry
                }
            }
            NotifyComplete();
        }

        /// <summary>
        /// Called whenever there is an error with playback, such as an AudioTrack not downloading correctly
        /// </summary>
        /// <param name="player">The BackgroundAudioPlayer</param>
        /// <param name="track">The track that had the error</param>
        /// <param name="error">The error that occured</param>
		/// <param name="isFatal">If true, playback cannot continue and playback of the track will stop</param>
		/// <remarks>
		/// This method is not guaranteed to be called in all cases. For example, if the background agent 
		/// itself has an unhandled exception, it won't get called back to handle its own errors.
		/// </remarks>
        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            if (isFatal)
            {
                Abort();
            }
            else
            {
                NotifyComplete();
            }
        }

        /// <summary>
        /// Called when the agent request is getting cancelled
        /// </summary>
        protected override void OnCancel()
        {
            NotifyComplete();
        }

        private static void SetCurrentlyPlayingMediaHistoryItem(AudioTag audiotag)
        {
            try
            {
                using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (Stream imageStream = userStore.OpenFile(FeedPersistanceUtils.ALBUM_ART_ISOLATED_PATH, System.IO.FileMode.Open))
                    {
                        MediaHistoryItem newNowPlayingItem = new MediaHistoryItem();
                        newNowPlayingItem.Title = audiotag.CurrentEpisode.Title;
                        newNowPlayingItem.ImageStream = imageStream;
                        newNowPlayingItem.PlayerContext.Add(ViewUris.NOW_PLAYING_EPISODE_PARAM, audiotag.CurrentEpisode.EpisodeId + "");

                        MediaHistory.Instance.NowPlaying = newNowPlayingItem;
                    }
                }
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }   
        }

        private void SaveEpisodeDurationStateAndLastPlayed(int episodeId, int duration, PodcastEpisode.PodcastEpisodePlayerState state, DateTime lastPlayed)
        {
            try
            {
                PodcastPlayerDataContext dataContext = GetDataContext();
                PodcastEpisode episode = dataContext.Episodes.Where(e => e.Id == episodeId).FirstOrDefault();
                if (episode != null)
                {
                    dataContext.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, episode);
                    episode.EpisodeDurationSeconds = duration;
                    episode.PlayerState = state;
                    episode.EpisodeLastPlayed = lastPlayed;
                    dataContext.SubmitChanges();
                }
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }
        }

        private void SaveEpisodePosition(int episodeId, int pos)
        {
            try
            {
                PodcastPlayerDataContext dataContext = GetDataContext();
                PodcastEpisode episode = dataContext.Episodes.Where(e => e.Id == episodeId).FirstOrDefault();
                if (episode != null)
                {
                    dataContext.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, episode);
                    episode.PlayerPositionSeconds = pos;
                    dataContext.SubmitChanges();
                }
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }
        }

        private void SaveEpisodeFinished(int episodeId)
        {
            try
            {
                PodcastPlayerDataContext dataContext = GetDataContext();
                PodcastEpisode episode = dataContext.Episodes.Where(e => e.Id == episodeId).FirstOrDefault();
                if (episode != null)
                {
                    dataContext.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, episode);
                    episode.PlayerPositionSeconds = 0;
                    episode.PlayerState = PodcastEpisode.PodcastEpisodePlayerState.FINISHED;
                    dataContext.SubmitChanges();
                }
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }
        }

        private void SaveAudioTagCurrentDuration(AudioTag audiotag, int duration)
        {
            if (audiotag != null && audiotag.CurrentEpisode != null && audiotag.CurrentEpisode.DurationSeconds != duration)
            {
                audiotag.CurrentEpisode.DurationSeconds = duration;
                TrySaveAudioTag(audiotag);
            }
        }

        private void SaveAudioTagCurrentPosition(AudioTag audiotag, int position)
        {
            if (audiotag != null && audiotag.CurrentEpisode != null && audiotag.CurrentEpisode.PositionSeconds != position)
            {
                audiotag.CurrentEpisode.PositionSeconds = position;
                TrySaveAudioTag(audiotag);
            }
        }

        private void SkipToNext(BackgroundAudioPlayer player, AudioTag audiotag)
        {
            if (audiotag.NextEpisodes.Count > 0)
            {
                audiotag.CurrentEpisode.PositionSeconds = Convert.ToInt32(player.Position.TotalSeconds);
                audiotag.MoveToNext();
                audiotag.SkipNext = false;
                TrySaveAudioTag(audiotag);

                Uri audioFileUri = new Uri(audiotag.CurrentEpisode.PlayUri, UriKind.RelativeOrAbsolute);

                AudioTrack track = new AudioTrack(
                    audioFileUri,       // source
                    audiotag.CurrentEpisode.Title,      // title
                    audiotag.CurrentEpisode.Artist,     // artist
                    audiotag.CurrentEpisode.Album,      // album                    
                    new Uri(audiotag.CurrentEpisode.AlbumArtUri, UriKind.RelativeOrAbsolute),     // album art
                    "",                 // track id
                    EnabledPlayerControls.All
                );
                player.Track = track;
                skippingTrack = true;
            }
        }

        private static void TrySaveAudioTag(AudioTag audiotag)
        {
            try
            {
                FeedPersistanceUtils.SaveAudioTagToIsolated(audiotag);
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }
        }

        private static AudioTag TryReadAudioTag()
        {
            // the currently playing AudioTag object
            AudioTag audiotag = null;

            try
            {
                audiotag = FeedPersistanceUtils.LoadAudioTagFromIsolated();
            }
            catch (Exception)
            {
                // Don't want any exceptions to crash the agent, don't send telemetry
            }

            return audiotag;
        }

        private void Forward30(BackgroundAudioPlayer player)
        {
            if (player.CanSeek)
            {
                player.Position = player.Position.Add(TimeSpan.FromSeconds(30.0));
            }
        }

        private void Rewind30(BackgroundAudioPlayer player)
        {
            if (player.CanSeek)
            {
                TimeSpan position = player.Position.Add(TimeSpan.FromSeconds(-30.0));
                player.Position = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            }
        }

        private static PodcastPlayerDataContext GetDataContext()
        {
            lock (_lockObject)
            {
                if (_dataContext == null)
                {
                    _dataContext = new PodcastPlayerDataContext();
                }
            }
            return _dataContext;
        }
    }
}

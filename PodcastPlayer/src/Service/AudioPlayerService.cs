/*
 * Wraps the platform background audio player together with a stored audio tag that holds the
 * current episode and an ordered up-next queue. Each public command returns a cold observable
 * whose work runs synchronously on subscription: it loads the tag, changes it, writes it back to
 * isolated storage, and calls the player or the episode repository. The tag is cached in a field
 * and reloaded from storage whenever the player reports a state change, after which an app-wide
 * messenger message goes out. Hooking the player's event is tracked by an initialized flag, so
 * after a shutdown or a failed start it is redone lazily the next time the tag is read. Closing
 * while playing pauses first and waits on a handshake with the state-change handler.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.BackgroundAudio;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Audio;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Messages;

namespace PodcastPlayer.Service
{
    /// <summary>
    /// Commands do nothing until subscribed, and each subscription repeats the whole body, so
    /// subscribing twice to PlayNow switches the track twice.
    /// </summary>
    public class AudioPlayerService : IAudioPlayerService
    {
        /// <summary>
        /// Used to look up episodes by id and to persist the listening position of the episode
        /// being replaced; SaveChanges must follow any change made to an episode.
        /// </summary>
        private readonly PodcastRepository _podcastRepository;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Reset by each Close call that finds the player playing, and signalled by the
        /// state-change handler once it sees Paused.
        /// </summary>
        private AutoResetEvent _pauseAndCloseAutoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set only by Close just before it pauses; the handler clears it, so an ordinary user
        /// pause never signals the wait handle.
        /// </summary>
        private bool _pauseAndClose;
        /// <summary>
        /// Cached copy of the last tag loaded or written; null means none exists, and GetAudioTag
        /// then hands out a fresh unsaved tag.
        /// </summary>
        private AudioTag _audioTagFromIsolated;
        /// <summary>
        /// True once the player's event is hooked; cleared on Unknown or Shutdown and after
        /// closing, so GetAudioTag runs initialization again.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Hooks the player and loads any saved tag right away, so the cached tag is ready before
        /// the first command.
        /// </summary>
        public AudioPlayerService(PodcastRepository repository, ISettingsService settingsService)
        {
            _podcastRepository = repository;
            _settingsService = settingsService;
            InitBackgroundAudioPlayer();
            // Any exception from creating the media library is ignored, so construction cannot
            // fail at this step.
            try
            {
                // prevent invalid cast exceptions in the background agent
                new Microsoft.Xna.Framework.Media.MediaLibrary();
            }
            catch (Exception)
            {
            }
        }

        #region IAudioPlayerService

        /// <summary>
        /// Makes the episode the current one and loads it into the player, first saving the old
        /// current episode's listening position in both the tag and the repository. An unknown id
        /// fails with ArgumentException; any error goes to OnError and the steps after it are
        /// skipped.
        /// </summary>
        public IObservable<Unit> PlayNow(int episodeId)
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   var episode = _podcastRepository.GetEpisode(episodeId);
                                                   if (episode == null)
                                                       throw new ArgumentException("Episode not found");

                                                   // A downloaded file takes precedence over the remote
                                                   // address, so an episode with a file path plays
                                                   // locally even when EpisodeUri is set.
                                                   string streamingUrl = string.IsNullOrEmpty(episode.EpisodeFilePath) ? episode.EpisodeUri : episode.EpisodeFilePath;

                                                   var audioTag = GetAudioTag();
                                                   // The tag entry starts at the repository's stored
                                                   // position and uses the feed logo when present,
                                                   // falling back to the isolated album art path.
                                                   var audioTagEpisode = new AudioTagEpisode(episodeId,
                                                                                             episode.EpisodeDurationSeconds,
                                                                                             episode.PlayerPositionSeconds,
                                                                                             streamingUrl,
                                                                                             episode.Title,
                                                                                             episode.PodcastFeed.Title,
                                                                                             null,
                                                                                             episode.PodcastFeed.LogoPath == null ? FeedPersistanceUtils.ALBUM_ART_ISOLATED_PATH : episode.PodcastFeed.LogoPath);

                                                   if (audioTag.CurrentEpisode != null)
                                                   {
                                                       // store current position of the current episode
                                                       int positionSeconds = Convert.ToInt32(CurrentPosition.TotalSeconds);
                                                        // Convert.ToInt32 rounds to nearest, so a player
                                                        // position of 185.6 s becomes 186 and is stored if
                                                        // the tag held, say, 120. A zero position, as with a
                                                        // track not yet started, never overwrites a saved
                                                        // one, and an unchanged value skips the database
                                                        // write.
                                                        if (positionSeconds > 0 && audioTag.CurrentEpisode.PositionSeconds != positionSeconds)
                                                        {
                                                            audioTag.CurrentEpisode.PositionSeconds = positionSeconds;
                                                            // The old current episode is looked up again by id;
                                                            // if it is no longer in the repository this throws
                                                            // and lands in OnError before the new track is set.
                                                            var currentEpisode = _podcastRepository.GetEpisode(audioTag.CurrentEpisode.EpisodeId);
                                                            currentEpisode.PlayerPositionSeconds = positionSeconds;
                                                            _podcastRepository.SaveChanges();
                                                        }
                                                   }

                                                   // The tag is saved before the track reaches the
                                                   // player, so storage already names the new episode
                                                   // when the player starts changing state.
                                                   audioTag.SetNewCurrentMoveCurrentToPlaylist(audioTagEpisode);
                                                   WriteTagToIsolated(audioTag);

                                                   // The track always shows the isolated album art,
                                                   // unlike the tag entry which prefers the feed logo,
                                                   // and every transport control is enabled.
                                                   var audioTrack = new AudioTrack(new Uri(streamingUrl, UriKind.RelativeOrAbsolute),
                                                                                   episode.Title,
                                                                                   episode.PodcastFeed.Title,
                                                                                   null,
                                                                                   new Uri(FeedPersistanceUtils.ALBUM_ART_ISOLATED_PATH, UriKind.Relative),
                                                                                   "",
                                                                                   EnabledPlayerControls.All);
                                                   // Assigning Track hands the new episode to the
                                                   // player; the state changes that follow reach the
                                                   // handler, which reloads the tag and notifies the
                                                   // app.
                                                   BackgroundAudioPlayer.Instance.Track = audioTrack;

                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               // All work has already run synchronously, so there
                                               // is nothing left to cancel.
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Builds the same kind of tag entry as PlayNow and queues it through AddToNext without
        /// touching the player. Because the player state does not change, the app is notified
        /// explicitly here.
        /// </summary>
        public IObservable<Unit> AddToPlaylist(int episodeId)
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   var episode = _podcastRepository.GetEpisode(episodeId);
                                                   if (episode == null)
                                                       throw new ArgumentException("Episode not found");

                                                   string streamingUrl = string.IsNullOrEmpty(episode.EpisodeFilePath) ? episode.EpisodeUri : episode.EpisodeFilePath;

                                                   var audioTag = GetAudioTag();
                                                   var audioTagEpisode = new AudioTagEpisode(episodeId,
                                                                                             episode.EpisodeDurationSeconds,
                                                                                             episode.PlayerPositionSeconds,
                                                                                             streamingUrl,
                                                                                             episode.Title,
                                                                                             episode.PodcastFeed.Title,
                                                                                             null,
                                                                                             episode.PodcastFeed.LogoPath == null ? FeedPersistanceUtils.ALBUM_ART_ISOLATED_PATH : episode.PodcastFeed.LogoPath);
                                                   audioTag.AddToNext(audioTagEpisode);
                                                   WriteTagToIsolated(audioTag);
                                                   SendStateChangedMessage();
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Removing the current episode advances the tag with MoveToNext; any other id is dropped
        /// from the queue. The tag is saved and the app notified even when the id was in neither
        /// place.
        /// </summary>
        public IObservable<Unit> RemoveFromPlaylist(int episodeId)
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   var audioTag = GetAudioTag();
                                                   if (audioTag.CurrentEpisode != null && audioTag.CurrentEpisode.EpisodeId == episodeId)
                                                   {
                                                       // Only the tag changes here; the track loaded in the
                                                       // player is left as it is.
                                                       audioTag.MoveToNext();
                                                   }
                                                   else
                                                   {
                                                       audioTag.RemoveFromNext(episodeId);
                                                   }
                                                   WriteTagToIsolated(audioTag);
                                                   SendStateChangedMessage();
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Reorders a queued episode to newIndex. The current episode cannot be moved, and such a
        /// call still completes normally. Storage is written and the app notified only when
        /// MoveInNext returns true.
        /// </summary>
        public IObservable<Unit> MoveInPlaylist(int episodeId, int newIndex)
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   var audioTag = GetAudioTag();
                                                   if (audioTag.CurrentEpisode == null ||
                                                       audioTag.CurrentEpisode.EpisodeId != episodeId)
                                                   {
                                                       bool moved = audioTag.MoveInNext(episodeId, newIndex);
                                                       if (moved)
                                                       {
                                                           WriteTagToIsolated(audioTag);
                                                           SendStateChangedMessage();
                                                       }
                                                   }
                                                   // Completes the same way whether or not anything
                                                   // moved, so callers cannot tell a refused move from
                                                   // a successful one.
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Shuts the background player down. With deleteAudioTag the stored tag and the cache are
        /// dropped, so the next read yields a fresh tag; otherwise a non-empty tag string carried
        /// by the current track is parsed as JSON and saved. Errors while deleting are ignored.
        /// </summary>
        public IObservable<Unit> Close(bool deleteAudioTag)
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   if (deleteAudioTag)
                                                   {
                                                       try
                                                       {
                                                           FeedPersistanceUtils.DeleteAudioTagFromIsolated();
                                                           _audioTagFromIsolated = null;
                                                       }
                                                       catch (Exception)
                                                       {
                                                       }
                                                   }
                                                   else
                                                   {
                                                       if (BackgroundAudioPlayer.Instance.Track != null &&
                                                           !String.IsNullOrEmpty(BackgroundAudioPlayer.Instance.Track.Tag))
                                                       {
                                                           var tag = AudioTagHelper.JsonToAudioTag(BackgroundAudioPlayer.Instance.Track.Tag);
                                                           FeedPersistanceUtils.SaveAudioTagToIsolated(tag);
                                                       }
                                                   }

                                                   // the format service might call close and PlayerState could be invalid
                                                   if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                                                   {
                                                       // The wait handle is reset and the flag set before Pause is
                                                       // called, so the handler cannot see Paused before
                                                       // the flag is on.
                                                       _pauseAndCloseAutoResetEvent.Reset();
                                                       _pauseAndClose = true;
                                                       BackgroundAudioPlayer.Instance.Pause();
                                                       // Blocks the subscribing thread for up to five
                                                       // seconds waiting for the handler's signal; a
                                                       // timeout reports an error and the player is left
                                                       // open.
                                                       if (!_pauseAndCloseAutoResetEvent.WaitOne(5000))
                                                       {
                                                           throw new Exception("Background audio player could not be closed");
                                                       }
                                                   }

                                                   // Unhooks the event, closes the player and notifies
                                                   // the app; failures inside are swallowed, so this
                                                   // step never reports an error.
                                                   TryCloseBackgroundAudioPlayer();

                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }

                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Looks the id up in the tag and runs at once rather than on subscription. The current
        /// episode is reported with queue index -1 and the first flag set; a queued one with the
        /// second flag and its zero-based position in NextEpisodes. An id found in neither place,
        /// or any error, yields null.
        /// </summary>
        public EpisodePlayState GetEpisodePlayState(int episodeId)
        {
            try
            {
                var tag = GetAudioTag();
                if (tag.CurrentEpisode != null && tag.CurrentEpisode.EpisodeId == episodeId)
                {
                    var currentPlayState = new EpisodePlayState(episodeId, true, false, -1, GetIsStreamingFromPlayPath(tag.CurrentEpisode.PlayUri),
                                                                tag.CurrentEpisode.Title, tag.CurrentEpisode.PositionSeconds, tag.CurrentEpisode.DurationSeconds,
                                                                tag.CurrentEpisode.Artist, tag.CurrentEpisode.AlbumArtUri);
                    return currentPlayState;
                }

                var tagNextEpisode = tag.NextEpisodes.Where(tagEpisode => tagEpisode.EpisodeId == episodeId).FirstOrDefault();
                if (tagNextEpisode != null)
                {
                    var playStateNextEpisode = new EpisodePlayState(episodeId, false, true, tag.NextEpisodes.IndexOf(tagNextEpisode),
                                                                GetIsStreamingFromPlayPath(tagNextEpisode.PlayUri),
                                                                tagNextEpisode.Title, tagNextEpisode.PositionSeconds,
                                                                tagNextEpisode.DurationSeconds, tagNextEpisode.Artist,
                                                                tagNextEpisode.AlbumArtUri);
                    return playStateNextEpisode;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Any path starting with "http", which also covers https, counts as streamed; an isolated
        /// storage file path gives false, and so does a null or empty path.
        /// </summary>
        private static bool GetIsStreamingFromPlayPath(string playuri)
        {
            if (string.IsNullOrEmpty(playuri))
                return false;
            return playuri.StartsWith("http");
        }

        /// <summary>
        /// Emits the current episode first with index -1, then every queued episode in queue order,
        /// then completes; an empty tag just completes. Each queued index is found with IndexOf, so
        /// the cost grows with the square of the queue length.
        /// </summary>
        public IObservable<EpisodePlayState> GetAllEpisodePlayStates()
        {
            return Observable.Create<EpisodePlayState>(observer =>
                                                       {
                                                           try
                                                           {
                                                               var tag = GetAudioTag();
                                                               if (tag.CurrentEpisode != null)
                                                               {
                                                                   var currentPlayState = new EpisodePlayState(tag.CurrentEpisode.EpisodeId, true, false, -1,
                                                                                                               GetIsStreamingFromPlayPath(tag.CurrentEpisode.PlayUri),
                                                                                                               tag.CurrentEpisode.Title,
                                                                                                               tag.CurrentEpisode.PositionSeconds,
                                                                                                               tag.CurrentEpisode.DurationSeconds,
                                                                                                               tag.CurrentEpisode.Artist,
                                                                                                               tag.CurrentEpisode.AlbumArtUri);
                                                                   observer.OnNext(currentPlayState);
                                                               }

                                                               foreach (var tagNextEpisode in tag.NextEpisodes)
                                                               {
                                                                   var playState = new EpisodePlayState(tagNextEpisode.EpisodeId, false, true,
                                                                                                        tag.NextEpisodes.IndexOf(tagNextEpisode),
                                                                                                        GetIsStreamingFromPlayPath(tagNextEpisode.PlayUri),
                                                                                                        tagNextEpisode.Title, tagNextEpisode.PositionSeconds,
                                                                                                        tagNextEpisode.DurationSeconds, tagNextEpisode.Artist,
                                                                                                        tagNextEpisode.AlbumArtUri);
                                                                   observer.OnNext(playState);
                                                               }

                                                               observer.OnCompleted();
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               observer.OnError(ex);
                                                           }
                                                           return Disposable.Empty;
                                                       });
        }

        #endregion

        #region private methods

        /// <summary>
        /// Initializes again lazily if hooking the player failed earlier or the player shut down. A
        /// missing tag is replaced by a new one built from the current setting; it is neither saved
        /// nor cached until a caller passes it to WriteTagToIsolated, so two reads in a row with no
        /// tag return different objects.
        /// </summary>
        private AudioTag GetAudioTag()
        {
            if (!_initialized)
            {
                InitBackgroundAudioPlayer();
            }
            return _audioTagFromIsolated ?? new AudioTag(_settingsService.UVCMode);
        }

        /// <summary>
        /// Saving comes first; if it throws, the cache keeps the previous tag and the caller's
        /// OnError path runs.
        /// </summary>
        private void WriteTagToIsolated(AudioTag audioTag)
        {
            FeedPersistanceUtils.SaveAudioTagToIsolated(audioTag);
            _audioTagFromIsolated = audioTag;
        }

        /// <summary>
        /// Copies the current setting into the tag and saves it, but only while a track is loaded;
        /// with no track nothing is written. Errors are ignored.
        /// </summary>
        public void UVCModeChanged()
        {
            try
            {
                var userVolumeControllerMode = _settingsService.UVCMode;
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    var tag = GetAudioTag();
                    tag.UVCMode = userVolumeControllerMode;
                    WriteTagToIsolated(tag);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads the tag from storage without touching the player hookup; a read failure leaves
        /// the cached tag unchanged.
        /// </summary>
        public void Init()
        {
            TryReadAudioTagFromIsolated();
        }

        /// <summary>
        /// Reading the tag and choosing a branch happen when Play is called, not when its result is
        /// subscribed.
        /// </summary>
        public IObservable<Unit> Play()
        {
            var tag = GetAudioTag();
            // there was a background exception caused by the newly added track in case the app was closed in the last session
            // so i used a change to prevent adding always the current episode to the background audio player
            if (BackgroundAudioPlayer.Instance.Track == null && tag.CurrentEpisode != null)
            {
                // With no track loaded but a current episode in the tag, the track is rebuilt
                // through PlayNow, which also saves positions and the tag.
                return PlayNow(tag.CurrentEpisode.EpisodeId);
            }
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   // Otherwise the already loaded track resumes; any
                                                   // exception from the player goes to OnError.
                                                   BackgroundAudioPlayer.Instance.Play();
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// A plain pause leaves _pauseAndClose false, so the handler does not signal the wait in
        /// Close.
        /// </summary>
        public IObservable<Unit> Pause()
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   BackgroundAudioPlayer.Instance.Pause();
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Keeps the saved tag, so the queue and current episode survive into the next session.
        /// </summary>
        public IObservable<Unit> Stop()
        {
            return Close(false);
        }

        /// <summary>
        /// Discards the saved tag, so the next read starts from a fresh tag.
        /// </summary>
        public IObservable<Unit> StopAndReset()
        {
            return Close(true);
        }

        /// <summary>
        /// Marks the tag with SkipNext and saves it before asking the player to skip, so the stored
        /// flag is already set when the player's resulting events arrive.
        /// </summary>
        public IObservable<Unit> SkipNext()
        {
            return Observable.Create<Unit>(observer =>
                                           {
                                               try
                                               {
                                                   var audioTag = GetAudioTag();
                                                   audioTag.SkipNext = true;
                                                   WriteTagToIsolated(audioTag);
                                                   BackgroundAudioPlayer.Instance.SkipNext();
                                                   observer.OnNext(Unit.Default);
                                                   observer.OnCompleted();
                                               }
                                               catch (Exception ex)
                                               {
                                                   observer.OnError(ex);
                                               }
                                               return Disposable.Empty;
                                           });
        }

        /// <summary>
        /// Reads come straight from the player; writes are dropped when the current track cannot
        /// seek.
        /// </summary>
        public TimeSpan CurrentPosition
        {
            get
            {
                return BackgroundAudioPlayer.Instance.Position;
            }
            set
            {
                if (BackgroundAudioPlayer.Instance.CanSeek)
                {
                    BackgroundAudioPlayer.Instance.Position = value;
                }
            }
        }

        /// <summary>
        /// Callers must treat TimeSpan.MaxValue as meaning no loaded track rather than a real
        /// duration.
        /// </summary>
        public TimeSpan MaxPosition
        {
            get
            {
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    return BackgroundAudioPlayer.Instance.Track.Duration;
                }
                return TimeSpan.MaxValue;
            }
        }

        public bool Playing
        {
            get
            {
                return BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing;
            }
        }

        /// <summary>
        /// Both BufferingStarted and BufferingStopped count, so this stays true after buffering
        /// stops until the player reports another state.
        /// </summary>
        public bool Buffering
        {
            get
            {
                return BackgroundAudioPlayer.Instance.PlayerState == PlayState.BufferingStarted ||
                       BackgroundAudioPlayer.Instance.PlayerState == PlayState.BufferingStopped;
            }
        }

        /// <summary>
        /// Runs from the constructor and lazily from GetAudioTag; the lock keeps two callers from
        /// hooking or closing at the same time.
        /// </summary>
        private void InitBackgroundAudioPlayer()
        {
            lock (this)
            {
                try
                {
                    // always start the background service to get notifications when the backgroundaudioplayer raises an event
                    BackgroundAudioPlayer.Instance.PlayStateChanged -= BackgroundAudioPlayer_PlayStateChanged;
                    // Removing the handler before adding it keeps exactly one attached, however
                    // often initialization repeats.
                    BackgroundAudioPlayer.Instance.PlayStateChanged += BackgroundAudioPlayer_PlayStateChanged;
                    // Volume ranges from 0 to 1, so every initialization resets the player to full
                    // volume.
                    BackgroundAudioPlayer.Instance.Volume = 1;
                    TryReadAudioTagFromIsolated();
                    // Set last, so a failure above leaves it false and the next GetAudioTag
                    // retries.
                    _initialized = true;
                }
                catch (Exception)
                {
                    // On failure the player is closed, which also leaves the service
                    // uninitialized.
                    TryCloseBackgroundAudioPlayer();
                }
            }
        }

        /// <summary>
        /// Any read error keeps the previously cached tag rather than clearing it.
        /// </summary>
        private void TryReadAudioTagFromIsolated()
        {
            try
            {
                _audioTagFromIsolated = FeedPersistanceUtils.LoadAudioTagFromIsolated();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on every player state change and drives both the close handshake and the lazy
        /// re-initialization.
        /// </summary>
        private void BackgroundAudioPlayer_PlayStateChanged(object sender, EventArgs e)
        {
            switch (BackgroundAudioPlayer.Instance.PlayerState)
            {
                case PlayState.Paused:
                    // Only the pause started by Close releases its wait; other pauses just fall
                    // through to the reload below.
                    if (_pauseAndClose)
                    {
                        _pauseAndClose = false;
                        _pauseAndCloseAutoResetEvent.Set();
                    }
                    break;
                case PlayState.Unknown:
                case PlayState.Shutdown:
                    // The player is gone, so the next GetAudioTag hooks the event again.
                    _initialized = false;
                    break;
                case PlayState.Error:
                    break;
            }
            // Every state change, including Error and states with no case here, reloads the tag
            // from storage before notifying, so listeners read the freshly loaded tag.
            TryReadAudioTagFromIsolated();
            SendStateChangedMessage();
        }

        /// <summary>
        /// Broadcast through MVVM Light's default messenger with no payload, so listeners must
        /// query this service for details.
        /// </summary>
        private static void SendStateChangedMessage()
        {
            Messenger.Default.Send(new AudioPlayerStateChangedMessage());
        }

        /// <summary>
        /// Unhooks before closing so the handler is not called during the close, marks the service
        /// uninitialized so the next tag read hooks again, and notifies the app. Exceptions are
        /// swallowed; if Close throws, the flag reset and the message are skipped.
        /// </summary>
        private void TryCloseBackgroundAudioPlayer()
        {
            lock (this)
            {
                try
                {
                    BackgroundAudioPlayer.Instance.PlayStateChanged -= BackgroundAudioPlayer_PlayStateChanged;
                    BackgroundAudioPlayer.Instance.Close();
                    _initialized = false;
                    SendStateChangedMessage();
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}

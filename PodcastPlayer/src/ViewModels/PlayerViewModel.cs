/*
 * Drives the player screen by copying the audio player service's state into bindable properties
 * and turning listener commands into calls on that service. Each service call is an observable
 * that is subscribed on the default scheduler and observed on the dispatcher. Loading is set for
 * the length of the call, and a failure shows an error dialog. OnNavigatedTo reads the navigation
 * flags, loads the position and playlist, registers for player and screen-lock messages, and
 * starts a half-second position timer while audio plays or buffers. OnNavigatedFrom must undo
 * those registrations and stop the timer. Queue changes made by the commands appear on screen when
 * a player state message reloads the playlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Funq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Common;
using PodcastPlayer.Common.SmartDispatcher;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;
using Telerik.Windows.Controls;

namespace PodcastPlayer.ViewModels
{
    public class PlayerViewModel : MyViewModelBase
    {
        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        private IAudioPlayerService _audioPlayerService;

        /// <summary>
        /// Holds the subscription to the position timer. A non-null value means the timer is
        /// running; DisposePositionObservable resets it to null so the timer can be started again.
        /// </summary>
        private IDisposable _positionObservable;

        /// <summary>
        /// Id of the episode marked NowPlaying, set by LoadPlayerEpisodes and read by
        /// LoadCurrentEpisode; -1 means nothing is playing.
        /// </summary>
        private int _currentEpisodeId;
        private int _selectedPivotIndex = 0;

        private TimeSpan _position;
        private TimeSpan _maxPosition;

        private EpisodeDetailsViewModel _playingEpisode;

        private bool _loading;
        private bool _playing;
        private bool _buffering;

        /// <summary>
        /// Queued episodes without the one now playing, sorted by PlaylistIndex; null until the
        /// first load finishes.
        /// </summary>
        private IList<EpisodePlayState> _nextEpisodes;

        public PlayerViewModel(IMessageService messageService, IFeedService feedService, INavigationService navigationService, IAudioPlayerService audioPlayerService)
        {
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            _audioPlayerService = audioPlayerService;

            // Only Play, Pause and NextEpisode have CanExecute checks, and RaiseCommandsChanged
            // refreshes exactly these three.
            PlayCommand = new RelayCommand(Play, CanPlay);
            PauseCommand = new RelayCommand(Pause, CanPause);
            RewCommand = new RelayCommand<int>(Rew);
            FFCommand = new RelayCommand<int>(FF);
            StopCommand = new RelayCommand(Stop);
            NextEpisodeCommand = new RelayCommand(NextEpisode, CanNextEpisode);

            RemoveNextListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(RemoveNextListBoxItem);
            MoveUpNextListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(MoveUpNextListBoxItem);
            MoveDownNextListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(MoveDownNextListBoxItem);
            MoveTopNextListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(MoveTopNextListBoxItem);
            PlayNowNextListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(PlayNowNextListBoxItem);
        }

        #region Event Handlers

        /// <summary>
        /// Runs for every AudioPlayerStateChangedMessage while the page is shown. It refreshes the
        /// bound state, reloads the whole playlist and starts or stops the position timer to match
        /// the service.
        /// </summary>
        public void HandleAudioPlayerStateChanged(AudioPlayerStateChangedMessage message)
        {
            lock (this)
            {
                // The property updates and the playlist reload are posted through
                // SmartDispatcher.BeginInvoke rather than run directly in this handler.
                SmartDispatcher.BeginInvoke(() =>
                {
                    Playing = _audioPlayerService.Playing;
                    Buffering = _audioPlayerService.Buffering;
                    Position = _audioPlayerService.CurrentPosition;
                    MaxPosition = _audioPlayerService.MaxPosition;

                    LoadPlayerEpisodes();
                });

                // The timer runs only while the service is playing or buffering. Both checks read
                // the service directly, not the Playing and Buffering properties, which the posted
                // block may not have updated yet.
                if (!_audioPlayerService.Playing && !_audioPlayerService.Buffering)
                {
                    DisposePositionObservable();
                }
                else
                {
                    StartPositionObservable();
                }
            }
        }

        /// <summary>
        /// Stops position polling while the screen is locked. On unlock it restarts polling only if
        /// audio is still playing or buffering.
        /// </summary>
        public void HandlePhoneScreenLockedChanged(PhoneScreenLockedChangedMessage message)
        {
            lock (this)
            {
                if (message.Content) //locked
                {
                    DisposePositionObservable();
                }
                else
                {
                    if (_audioPlayerService.Playing || _audioPlayerService.Buffering)
                    {
                        StartPositionObservable();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Boolean.Parse accepts only "True" or "False" (any case), so any other value in either
        /// parameter throws a FormatException here.
        /// </summary>
        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);

            bool play = false;
            string strPlay;
            if (navigationArgs.TryGetValue(ViewUris.PLAYER_PLAY_PARAM, out strPlay))
            {
                play = Boolean.Parse(strPlay);
                // The flag is removed after it is read, so later readers of the same dictionary no
                // longer see it.
                navigationArgs.Remove(ViewUris.PLAYER_PLAY_PARAM);
            }

            bool playlist = false;
            string strPlaylist;
            if (navigationArgs.TryGetValue(ViewUris.PLAYER_PLAYLIST_PARAM, out strPlaylist))
            {
                playlist = Boolean.Parse(strPlaylist);
                navigationArgs.Remove(ViewUris.PLAYER_PLAYLIST_PARAM);
            }

            // The position and the playlist are loaded before the message registrations, so the
            // screen shows the current state even if no player message arrives.
            ReadPositionFromPlayer();

            LoadPlayerEpisodes();

            SmartDispatcher.BeginInvoke(() =>
                {
                    Playing = _audioPlayerService.Playing;
                    Buffering = _audioPlayerService.Buffering;

                    // Autoplay is requested only when the play flag was passed and the service is
                    // not already playing; it never restarts running audio.
                    if (!Playing)
                    {
                        if (play)
                        {
                            Play();
                        }
                    }

                    if (playlist)
                    {
                        // The playlist flag opens the pivot item at index 1.
                        SelectedPivotIndex = 1;
                    }
                });

            Messenger.Default.Register<AudioPlayerStateChangedMessage>(this, HandleAudioPlayerStateChanged);
            Messenger.Default.Register<PhoneScreenLockedChangedMessage>(this, HandlePhoneScreenLockedChanged);

            // Same rule as the state handler: the timer starts only while the service plays or
            // buffers. It also starts if a message handler already started it, because
            // StartPositionObservable ignores repeat calls.
            if (_audioPlayerService.Playing || _audioPlayerService.Buffering)
            {
                StartPositionObservable();
            }

        }

        /// <summary>
        /// Must pair with OnNavigatedTo. MVVM Light's Messenger adds a new registration on every
        /// Register call, so a missing Unregister would run the handlers once more for each visit.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            base.OnNavigatedFrom();

            Messenger.Default.Unregister<AudioPlayerStateChangedMessage>(this, HandleAudioPlayerStateChanged);
            Messenger.Default.Unregister<PhoneScreenLockedChangedMessage>(this, HandlePhoneScreenLockedChanged);

            DisposePositionObservable();
        }

        public int SelectedPivotIndex
        {
            get
            {
                return _selectedPivotIndex;
            }
            set
            {
                if (_selectedPivotIndex != value)
                {
                    _selectedPivotIndex = value;
                    RaisePropertyChanged(() => SelectedPivotIndex);
                }
            }
        }

        public TimeSpan Position
        {
            get
            {
                return _position;
            }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    RaisePropertyChanged(() => Position);
                }
            }
        }

        public TimeSpan MaxPosition
        {
            get
            {
                return _maxPosition;
            }
            private set
            {
                if (_maxPosition != value)
                {
                    _maxPosition = value;
                    RaisePropertyChanged(() => MaxPosition);
                }
            }
        }

        public EpisodeDetailsViewModel PlayingEpisode
        {
            get
            {
                return _playingEpisode;
            }
            set
            {
                if (_playingEpisode != value)
                {
                    _playingEpisode = value;
                    RaisePropertyChanged(() => PlayingEpisode);
                }
            }
        }

        public bool Loading
        {
            get
            {
                return _loading;
            }
            set
            {
                if (_loading != value)
                {
                    _loading = value;
                    RaisePropertyChanged(() => Loading);

                    // Play, Pause and NextEpisode all depend on Loading or Playing, so their
                    // CanExecute is recomputed whenever either flag changes.
                    RaiseCommandsChanged();
                }
            }
        }

        public bool Playing
        {
            get
            {
                return _playing;
            }
            set
            {
                if (_playing != value)
                {
                    _playing = value;
                    RaisePropertyChanged(() => Playing);

                    RaiseCommandsChanged();
                }
            }
        }

        public bool Buffering
        {
            get
            {
                return _buffering;
            }
            set
            {
                if (_buffering != value)
                {
                    _buffering = value;
                    RaisePropertyChanged(() => Buffering);
                }
            }
        }

        public IList<EpisodePlayState> NextEpisodes
        {
            get
            {
                return _nextEpisodes;
            }
            set
            {
                if (_nextEpisodes != value)
                {
                    _nextEpisodes = value;
                    RaisePropertyChanged(() => NextEpisodes);
                    NextEpisodeCommand.RaiseCanExecuteChanged();
                }
            }
        }

        #region Private Methods: Player

        /// <summary>
        /// Collects every EpisodePlayState the service emits into one list (Rx ToList emits once,
        /// on completion) and splits it into the current episode and the queue. Example: A
        /// (NowPlaying), B (PlaylistIndex 3) and C (PlaylistIndex 1) give _currentEpisodeId = A's
        /// id and NextEpisodes = [C, B].
        /// </summary>
        private void LoadPlayerEpisodes()
        {
            Loading = true;

            _audioPlayerService.GetAllEpisodePlayStates().ToList()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (episodestates) => {
                        var playing = episodestates.Where(s => s.NowPlaying).FirstOrDefault();
                        if (playing != null)
                        {
                            // The id is stored before LoadCurrentEpisode runs, because that method
                            // reads it from the field rather than taking a parameter.
                            _currentEpisodeId = playing.EpisodeId;
                            LoadCurrentEpisode();

                            // The playing entry is removed so it shows only as PlayingEpisode and
                            // never in the queue.
                            episodestates.Remove(playing);
                            NextEpisodes = episodestates.OrderBy(s => s.PlaylistIndex).ToList();
                        }
                        else
                        {
                            _currentEpisodeId = -1;
                            PlayingEpisode = null;
                            
                            episodestates.Remove(playing);
                            NextEpisodes = episodestates.OrderBy(s => s.PlaylistIndex).ToList();
                        }
                    },
                    (ex) => {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () => {
                        // Loading is cleared in the completion callback, which runs after
                        // NextEpisodes has been set. The resulting RaiseCommandsChanged lets
                        // NextEpisodeCommand check the new queue.
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Fetches the feed details of _currentEpisodeId and wraps them for display. This call does
        /// not touch Loading, so the playlist load may finish before PlayingEpisode is replaced.
        /// </summary>
        private void LoadCurrentEpisode()
        {
            _feedService.GetEpisode(_currentEpisodeId)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (episode) => {
                        PlayingEpisode = new EpisodeDetailsViewModel(episode);
                    },
                    (ex) => {
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () => {
                    }
                );
        }

        private void StartPositionObservable()
        {
            // Returns early if a timer already exists, so repeated state messages never stack more
            // than one polling subscription.
            lock (this)
            {
                if (_positionObservable != null) return;

                // Timer with a zero due time fires at once and then every 500 ms; each tick copies
                // the service position into the bound properties.
                _positionObservable = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMilliseconds(500))
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                        (_) => {
                            ReadPositionFromPlayer();
                        },
                        (ex) => {
                        },
                        () => {
                        }
                    );
            }
        }

        /// <summary>
        /// Disposing the subscription stops the timer. It is safe to call when no timer exists,
        /// since a null field is skipped.
        /// </summary>
        private void DisposePositionObservable()
        {
            lock (this)
            {
                if (_positionObservable != null)
                {
                    _positionObservable.Dispose();
                    _positionObservable = null;
                }
            }
        }

        /// <summary>
        /// Reads both values from the service and applies them through SmartDispatcher, so Position
        /// and MaxPosition change together.
        /// </summary>
        private void ReadPositionFromPlayer()
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                Position = _audioPlayerService.CurrentPosition;
                MaxPosition = _audioPlayerService.MaxPosition;
            });
        }

        #endregion

        #region Commands

        public RelayCommand PlayCommand { get; set; }

        private void Play()
        {
            Loading = true;

            _audioPlayerService.Play()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) => {
                    },
                    (ex) => {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () => {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Exact opposite of CanPause: both look only at Playing, so while buffering, Play stays
        /// enabled and Pause stays disabled.
        /// </summary>
        private bool CanPlay()
        {
            if (Playing) return false;

            return true;
        }

        public RelayCommand PauseCommand { get; set; }

        private void Pause()
        {
            Loading = true;

            _audioPlayerService.Pause()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) => {
                    },
                    (ex) => {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () => {
                        Loading = false;
                    }
                );
        }

        private bool CanPause()
        {
            if (Playing) return true;

            return false;
        }

        public RelayCommand<int> RewCommand { get; set; }

        /// <summary>
        /// Clamps the jump so the position never goes below zero. Example: at 00:00:08 with seconds
        /// = 30, dseconds is 8 and the new position is 00:00:00.
        /// </summary>
        private void Rew(int seconds)
        {
            double dseconds = Math.Min(seconds, Position.TotalSeconds);
            TimeSpan newPosition = Position.Add(TimeSpan.FromSeconds(-1 * dseconds));
            _audioPlayerService.CurrentPosition = newPosition;

            // When Playing is false the new position is shown directly; while playing, the next
            // timer tick reads it from the service.
            if (!Playing)
            {
                Position = newPosition;
            }
        }

        public RelayCommand<int> FFCommand { get; set; }

        /// <summary>
        /// Clamps the jump to the time left before MaxPosition. Example: at 59:50 of 60:00 with
        /// seconds = 30, dseconds is 10 and the new position is 60:00.
        /// </summary>
        private void FF(int seconds)
        {
            double dseconds = Math.Min(seconds, (MaxPosition.Subtract(Position)).TotalSeconds); 
            TimeSpan newPosition = Position.Add(TimeSpan.FromSeconds(dseconds));
            _audioPlayerService.CurrentPosition = newPosition;

            if (!Playing)
            {
                Position = newPosition;
            }
        }

        public RelayCommand StopCommand { get; set; }

        private void Stop()
        {
            // Resets the player only after the listener confirms the dialog; Cancel leaves
            // everything unchanged.
            if (_messageService.ShowOkCancelMessage(Localization.Localization.MSG_ARE_YOU_SURE, Localization.Localization.MSG_THIS_WILL_RESET_PLAYER))
            {
                Loading = true;

                _audioPlayerService.StopAndReset()
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                        (_) => {
                        },
                        (ex) => {
                            Loading = false;
                            _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        },
                        () => {
                            Loading = false;
                            // After a reset the playlist is reloaded explicitly, so the screen
                            // shows the cleared state.
                            LoadPlayerEpisodes();
                        }
                    );
            }
        }

        public RelayCommand NextEpisodeCommand { get; set; }

        private void NextEpisode()
        {
            Loading = true;

            _audioPlayerService.SkipNext()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );

        }

        /// <summary>
        /// Skipping needs at least one queued episode and no operation in progress; a null
        /// NextEpisodes before the first load counts as empty.
        /// </summary>
        private bool CanNextEpisode()
        {
            if (this.Loading || this.NextEpisodes == null || this.NextEpisodes.Count < 1) return false;

            return true;
        }

        public RelayCommand<RadDataBoundListBoxItem> RemoveNextListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> MoveUpNextListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> MoveDownNextListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> MoveTopNextListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> PlayNowNextListBoxItemCommand { get; set; }

        /// <summary>
        /// Asks the service to place the item one slot earlier. Example: PlaylistIndex 3 becomes
        /// target index 2. NextEpisodes is not changed here; it is reloaded when the next player
        /// state message arrives.
        /// </summary>
        private void MoveUpNextListBoxItem(RadDataBoundListBoxItem item)
        {
            // Items whose content is not an EpisodePlayState are ignored, and no service call is
            // made.
            var episodestate = item.Content as EpisodePlayState;
            if (episodestate == null) return;

            int id = episodestate.EpisodeId;

            Loading = true;

            _audioPlayerService.MoveInPlaylist(id, episodestate.PlaylistIndex - 1)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Same as MoveUpNextListBoxItem, but the target is PlaylistIndex + 1; example: 3 becomes
        /// 4.
        /// </summary>
        private void MoveDownNextListBoxItem(RadDataBoundListBoxItem item)
        {
            var episodestate = item.Content as EpisodePlayState;
            if (episodestate == null) return;

            int id = episodestate.EpisodeId;

            Loading = true;

            _audioPlayerService.MoveInPlaylist(id, episodestate.PlaylistIndex + 1)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Moves the item to playlist index 0, the front of the queue.
        /// </summary>
        private void MoveTopNextListBoxItem(RadDataBoundListBoxItem item)
        {
            var episodestate = item.Content as EpisodePlayState;
            if (episodestate == null) return;

            int id = episodestate.EpisodeId;

            Loading = true;

            _audioPlayerService.MoveInPlaylist(id, 0)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Hands the episode id to PlayNow. The new current episode and queue appear when the
        /// player state message reloads the playlist.
        /// </summary>
        private void PlayNowNextListBoxItem(RadDataBoundListBoxItem item)
        {
            var episodestate = item.Content as EpisodePlayState;
            if (episodestate == null) return;

            int id = episodestate.EpisodeId;

            Loading = true;

            _audioPlayerService.PlayNow(id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Removes the episode from the service's playlist by id; the local NextEpisodes list is
        /// left for the next reload to update.
        /// </summary>
        private void RemoveNextListBoxItem(RadDataBoundListBoxItem item)
        {
            var episodestate = item.Content as EpisodePlayState;
            if (episodestate == null) return;

            int id = episodestate.EpisodeId;

            Loading = true;

            _audioPlayerService.RemoveFromPlaylist(id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                    (_) =>
                    {
                    },
                    (ex) =>
                    {
                        Loading = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        Loading = false;
                    }
                );
        }

        /// <summary>
        /// Called from the Loading and Playing setters so buttons bound to these commands re-query
        /// their enabled state.
        /// </summary>
        private void RaiseCommandsChanged()
        {
            this.PlayCommand.RaiseCanExecuteChanged();
            this.PauseCommand.RaiseCanExecuteChanged();
            this.NextEpisodeCommand.RaiseCanExecuteChanged();
        }
 
        #endregion
    }
}

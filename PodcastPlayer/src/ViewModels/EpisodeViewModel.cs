/*
 * Drives the screen for a single podcast episode: it loads the episode, then its feed, and turns
 * user commands into calls on the download, audio player, feed and settings services.
 * OnNavigatedTo reads the episode id. It then reloads everything through Initialize, or only
 * resyncs download and play state when the id is unchanged, and it rebuilds all commands. Service
 * calls mostly run on Scheduler.Default and report back on the dispatcher. Each action raises
 * ExecutingAction while it runs and re-evaluates every command's CanExecute when it ends.
 * Messenger registrations, made on arrival and dropped on leaving, let download and player state
 * changes refresh the shown episode while the page is visible.
 */
namespace PodcastPlayer.ViewModels
{
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Microsoft.Phone.Tasks;
    using PodcastPlayer.Common;
    using PodcastPlayer.DataAccess.Model;
    using PodcastPlayer.Localization;
    using PodcastPlayer.Messages;
    using PodcastPlayer.Service;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using PodcastPlayer.Common.SmartDispatcher;

    /// <summary>
    /// The instance keeps its state between visits, so returning to the same episode reuses what is
    /// already loaded instead of fetching it again.
    /// </summary>
    public class EpisodeViewModel : MyViewModelBase
    {
        /// <summary>
        /// Id of the episode currently loaded. It is zero until the first navigation that carries
        /// an id, and OnNavigatedTo compares against it to decide between a full reload and a state
        /// resync.
        /// </summary>
        private int _episodeId;

        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        private IEpisodeDownloadService _episodeDownloadService;
        private ISettingsService _settingsService;
        private IPhoneInfoService _phoneInfoService;
        private IAudioPlayerService _audioPlayerService;

        /// <summary>
        /// Loading covers the episode fetch and the feed fetch that follows it; ExecutingAction
        /// covers a single user-triggered service call.
        /// </summary>
        private bool _loading;
        private bool _executingAction;

        /// <summary>
        /// Null before the first load completes and while Initialize reloads; every CanExecute
        /// method returns false while it is null.
        /// </summary>
        private EpisodeDetailsViewModel _episodeDetailsViewModel;

        private FeedDetailsViewModel _feedDetailsViewModel;

        private RelayCommand _downloadEpisodeCommand;
        private RelayCommand _trashEpisodeCommand;
        private RelayCommand _cancelEpisodeDownloadCommand;
        private RelayCommand _downloadEpisodeForegroundCommand;

        private RelayCommand _episodeToPlaylistCommand;
        private RelayCommand _playEpisodeCommand;
        private RelayCommand _playOnlyAudioEpisodeCommand;

        private RelayCommand _openDownloadsCommand;
        private RelayCommand _shareCommand;
        private RelayCommand _markEpisodeAsNewCommand;

        /// <summary>
        /// Only stores the services. Commands are created in OnNavigatedTo, so every command
        /// property is null until the first navigation.
        /// </summary>
        public EpisodeViewModel(
            IMessageService messageService,
            IFeedService feedService,
            INavigationService navigationService,
            IEpisodeDownloadService episodeDownloadService,
            ISettingsService settingsService,
            IPhoneInfoService phoneInfoService,
            IAudioPlayerService audioPlayerService)
        {
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            _episodeDownloadService = episodeDownloadService;
            _settingsService = settingsService;
            _phoneInfoService = phoneInfoService;
            _audioPlayerService = audioPlayerService;
        }

        public bool Loading
        {
            get { return _loading; }
            // Unlike ExecutingAction, this setter notifies and queues a command refresh even when
            // the value does not change.
            set
            {
                _loading = value;
                RaisePropertyChanged(() => Loading);
                RaiseCommandCanExecuteChanged();
            }
        }

        public bool ExecutingAction
        {
            get { return _executingAction; }
            set
            {
                // The equality guard skips the notification and the command refresh when a
                // callback sets the same value twice, as the foreground download's next and
                // completion handlers can.
                if (_executingAction != value)
                {
                    _executingAction = value;
                    RaisePropertyChanged(() => ExecutingAction);

                    RaiseCommandCanExecuteChanged();
                }
            }
        }

        #region Properties

        #region Models

        public EpisodeDetailsViewModel EpisodeDetailsViewModel
        {
            get
            {
                return _episodeDetailsViewModel;
            }

            // Every CanExecute method reads this object, so replacing it, including setting it to
            // null, must re-evaluate all commands.
            set
            {
                _episodeDetailsViewModel = value;
                RaisePropertyChanged(() => EpisodeDetailsViewModel);

                RaiseCommandCanExecuteChanged();
            }
        }

        public FeedDetailsViewModel FeedDetailsViewModel
        {
            get
            {
                return _feedDetailsViewModel;
            }

            set
            {
                _feedDetailsViewModel = value;
                RaisePropertyChanged(() => FeedDetailsViewModel);
            }
        }


        #endregion

        #endregion

        /// <summary>
        /// Called on every arrival at the page, including back navigation. Registrations and
        /// commands are set up each time because OnNavigatedFrom and OnRemovedFromJournal tear them
        /// down.
        /// </summary>
        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);

            string episodeIdString;
            if (navigationArgs.TryGetValue(ViewUris.EPISODE_PARAM, out episodeIdString))
            {
                // Convert.ToInt32 throws FormatException for a non-numeric value and
                // OverflowException for one outside the int range; neither is caught here.
                int episodeId = Convert.ToInt32(episodeIdString);

                // Example: viewing episode 42, leaving, then coming back to 42 only resyncs
                // download and play state; arriving with 43, or with 42 when it has not loaded,
                // clears the view and reloads from the services.
                if (_episodeId != episodeId || this.EpisodeDetailsViewModel == null)
                {
                    _episodeId = episodeId;

                    Initialize();
                }
                else
                {
                    // The same episode may have finished, failed or changed its playlist status
                    // while the page was away and unregistered, so that state is read again
                    // directly.
                    InitEpisodeDownloadAndPlayState();
                }
            }

            // Paired with the Unregister calls in OnNavigatedFrom, so these handlers only run
            // while this page is the active one.
            MessengerInstance.Register<EpisodeDownloadStateChangedMessage>(this, EpisodeDownloadStateChanged);
            MessengerInstance.Register<AudioPlayerStateChangedMessage>(this, HandleAudioPlayerStateChanged);

            // New instances differ from the old ones, so each setter raises PropertyChanged and
            // the bindings pick up the fresh commands. Both download commands share the same
            // CanExecute check.
            DownloadEpisodeCommand = new RelayCommand(DownloadEpisode, CanDownloadEpisode);
            DownloadEpisodeForegroundCommand = new RelayCommand(DownloadEpisodeForeground, CanDownloadEpisode);
            CancelEpisodeDownloadCommand = new RelayCommand(CancelEpisodeDownload, CanCancelEpisodeDownload);
            TrashEpisodeCommand = new RelayCommand(TrashEpisode, CanTrashEpisode);

            PlayEpisodeCommand = new RelayCommand(PlayEpisode, CanPlayEpisode);
            PlayOnlyAudioEpisodeCommand = new RelayCommand(PlayOnlyAudioEpisode, CanPlayOnlyAudioEpisode);
            EpisodeToPlaylistCommand = new RelayCommand(AddEpisodeToPlaylist, CanAddEpisodeToPlaylist);

            OpenDownloadsCommand = new RelayCommand(OpenDownloads);
            ShareCommand = new RelayCommand(Share);
            MarkEpisodeAsNewCommand = new RelayCommand(MarkAsNew, CanMarkAsNew);
        }

        /// <summary>
        /// While unregistered, missed state changes are caught up by
        /// InitEpisodeDownloadAndPlayState on the next arrival with the same id.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            base.OnNavigatedFrom();

            MessengerInstance.Unregister<EpisodeDownloadStateChangedMessage>(this);
            MessengerInstance.Unregister<AudioPlayerStateChangedMessage>(this);
        }

        /// <summary>
        /// Dropping the commands also makes RaiseCommandCanExecuteChanged a no-op from then on,
        /// because it checks DownloadEpisodeCommand for null before touching any command.
        /// </summary>
        public override void OnRemovedFromJournal()
        {
            base.OnRemovedFromJournal();

            DownloadEpisodeCommand = null;
            DownloadEpisodeForegroundCommand = null;
            CancelEpisodeDownloadCommand = null;
            TrashEpisodeCommand = null;
            PlayEpisodeCommand = null;
            PlayOnlyAudioEpisodeCommand = null;
            EpisodeToPlaylistCommand = null;
            OpenDownloadsCommand = null;
            ShareCommand = null;
            MarkEpisodeAsNewCommand = null;
        }

        #region Message handlers

        public void EpisodeDownloadStateChanged(EpisodeDownloadStateChangedMessage message)
        {
            // The message content is an episode id, and messages for any other episode are
            // ignored.
            var episodeId = message.Content;

            // A message can arrive before the first load has produced an episode; there is nothing
            // to refresh then.
            if (this.EpisodeDetailsViewModel == null)
            {
                return;
            }

            if (this.EpisodeDetailsViewModel.Id == episodeId)
            {
                EpisodeDownloadState episodeDownloadState = _episodeDownloadService.GetEpisodeDownloadState(episodeId);

                // A null state while a download was expected means the service no longer tracks
                // it, so the stored episode is fetched again. This subscription has no scheduler
                // operators and swallows errors, and it finishes independently of the refresh
                // below.
                if (episodeDownloadState == null)
                {
                    // in progress download no longer exists
                    _feedService.GetEpisode(episodeId).Subscribe((episode) =>
                    {
                        this.EpisodeDetailsViewModel.RefreshEpisode(episode);
                    },
                    (ex) =>
                    {
                    });
                }

                // Runs for a null state too, so the view model always gets the latest result from
                // the download service, even when it is "no download".
                this.EpisodeDetailsViewModel.RefreshFromEpisodeDownloadState(episodeDownloadState);

                RaiseCommandCanExecuteChanged();
            }
        }

        /// <summary>
        /// The update is posted through SmartDispatcher because the player message can be delivered
        /// from outside the UI thread. This is the same play-state logic as the second half of
        /// InitEpisodeDownloadAndPlayState.
        /// </summary>
        public void HandleAudioPlayerStateChanged(AudioPlayerStateChangedMessage message)
        {
            SmartDispatcher.BeginInvoke(()=> 
            {
                if (this.EpisodeDetailsViewModel != null)
                {
                    // Both flags are cleared first, so a null play state, or one with both flags
                    // false, shows the episode as neither playing nor queued.
                    this.EpisodeDetailsViewModel.Playing = false;
                    this.EpisodeDetailsViewModel.InPlaylist = false;

                    EpisodePlayState episodePlayState = _audioPlayerService.GetEpisodePlayState(this.EpisodeDetailsViewModel.Id);

                    if (episodePlayState != null)
                    {
                        if (episodePlayState.NowPlaying == true)
                        {
                            this.EpisodeDetailsViewModel.Playing = true;
                        }

                        if (episodePlayState.InPlaylist == true)
                        {
                            this.EpisodeDetailsViewModel.InPlaylist = true;
                        }
                    }

                    RaiseCommandCanExecuteChanged();
                }
            });
        }

        #endregion

        #region Init

        /// <summary>
        /// Clearing EpisodeDetailsViewModel first disables every command until the new episode
        /// arrives. Loading is not cleared on success here; the completion hands over to LoadFeed,
        /// which keeps it true until the feed has loaded. On error, Loading is cleared and the feed
        /// is never requested.
        /// </summary>
        public void Initialize()
        {
            Loading = true;
            this.EpisodeDetailsViewModel = null;

            _feedService.GetEpisode(_episodeId)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (episode) =>
                {
                    this.EpisodeDetailsViewModel = new EpisodeDetailsViewModel(episode);
                    RaiseCommandCanExecuteChanged();
                },
                (ex) =>
                {
                    Loading = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    // Posted again through SmartDispatcher so the state sync and the feed load run
                    // on the UI thread after the episode view model has been assigned.
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        InitEpisodeDownloadAndPlayState();

                        // The feed id comes from the loaded episode, so the feed can only be
                        // requested after the episode load completes.
                        LoadFeed(this.EpisodeDetailsViewModel.FeedId);
                    });
                });
        }

        /// <summary>
        /// Shared by the first load and by a return to the same episode. It does nothing until an
        /// episode has been loaded.
        /// </summary>
        private void InitEpisodeDownloadAndPlayState()
        {
            if (this.EpisodeDetailsViewModel != null)
            {
                var episodeDownloadState = _episodeDownloadService.GetEpisodeDownloadState(this.EpisodeDetailsViewModel.Id);

                // The episode still claims to be downloading, but the service has no record of it;
                // the stored episode is re-fetched so the flags reflect what was persisted. Errors
                // from that fetch are ignored.
                if (this.EpisodeDetailsViewModel.Downloading && episodeDownloadState == null)
                {
                    _feedService.GetEpisode(this.EpisodeDetailsViewModel.Id).Subscribe((episode) =>
                    {
                        this.EpisodeDetailsViewModel.RefreshEpisode(episode);
                    },
                    (ex) =>
                    {
                    });
                }

                this.EpisodeDetailsViewModel.RefreshFromEpisodeDownloadState(episodeDownloadState);

                // Reset before reading the player, so an episode that has left the playlist since
                // the last visit no longer shows as queued or playing.
                this.EpisodeDetailsViewModel.Playing = false;
                this.EpisodeDetailsViewModel.InPlaylist = false;

                EpisodePlayState episodePlayState = _audioPlayerService.GetEpisodePlayState(this.EpisodeDetailsViewModel.Id);
                if (episodePlayState != null)
                {
                    if (episodePlayState.NowPlaying == true)
                    {
                        this.EpisodeDetailsViewModel.Playing = true;
                    }

                    if (episodePlayState.InPlaylist == true)
                    {
                        this.EpisodeDetailsViewModel.InPlaylist = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sets Loading again because it is also the last step of Initialize's loading sequence.
        /// The feed details only feed the bindings and no command depends on them, so no command
        /// refresh is needed.
        /// </summary>
        private void LoadFeed(int feedId)
        {
            Loading = true;

            _feedService.GetFeed(feedId)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (feed) =>
                {
                    this.FeedDetailsViewModel = new FeedDetailsViewModel(feed);
                },
                (ex) =>
                {
                    Loading = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    // Loading is cleared on completion through SmartDispatcher; on error it is
                    // cleared directly in the error callback.
                    SmartDispatcher.BeginInvoke(()=> 
                    {
                        Loading = false;
                    });
                });
        }

        #endregion

        #region Download of Episode

        public RelayCommand DownloadEpisodeCommand
        {
            get
            {
                return _downloadEpisodeCommand;
            }

            set
            {
                if (_downloadEpisodeCommand != value)
                {
                    _downloadEpisodeCommand = value;
                    RaisePropertyChanged(() => DownloadEpisodeCommand);
                }
            }
        }

        public RelayCommand DownloadEpisodeForegroundCommand
        {
            get
            {
                return _downloadEpisodeForegroundCommand;
            }

            set
            {
                if (_downloadEpisodeForegroundCommand != value)
                {
                    _downloadEpisodeForegroundCommand = value;
                    RaisePropertyChanged(() => DownloadEpisodeForegroundCommand);
                }
            }
        }

        public RelayCommand TrashEpisodeCommand
        {
            get
            {
                return _trashEpisodeCommand;
            }

            set
            {
                if (_trashEpisodeCommand != value)
                {
                    _trashEpisodeCommand = value;
                    RaisePropertyChanged(() => TrashEpisodeCommand);
                }
            }
        }

        public RelayCommand CancelEpisodeDownloadCommand
        {
            get
            {
                return _cancelEpisodeDownloadCommand;
            }

            set
            {
                if (_cancelEpisodeDownloadCommand != value)
                {
                    _cancelEpisodeDownloadCommand = value;
                    RaisePropertyChanged(() => CancelEpisodeDownloadCommand);
                }
            }
        }

        /// <summary>
        /// Shared by the background and foreground download commands. The decision is left to the
        /// episode's Downloadable flag once an episode is loaded.
        /// </summary>
        private bool CanDownloadEpisode()
        {
            if (this.EpisodeDetailsViewModel == null)
            {
                return false;
            }

            return this.EpisodeDetailsViewModel.Downloadable;
        }

        /// <summary>
        /// Starts a background download and only tracks the busy flag; this method changes no
        /// episode fields itself. The subscription has no scheduler operators, so the callbacks run
        /// wherever the service's observable delivers them, and emitted values are ignored.
        /// </summary>
        private void DownloadEpisode()
        {
            ExecutingAction = true;

            _episodeDownloadService.DownloadEpisodeOnBackground(this.EpisodeDetailsViewModel.Id)
                .Subscribe(
                (unit) =>
                {

                },
                (ex) =>
                {
                    ExecutingAction = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    ExecutingAction = false;
                });
        }

        /// <summary>
        /// A foreground download needs the run-on-locked-screen setting. If it is off, the user is
        /// asked to enable it, and accepting saves the setting immediately.
        /// </summary>
        private void DownloadEpisodeForeground()
        {
            if (_settingsService.RunOnLockedScreen == false)
            {
                if (_messageService.ShowOkCancelMessage(Localization.MSG_ARE_YOU_SURE, Localization.MSG_ALLOW_LOCKED_SCREEN))
                {
                    _settingsService.RunOnLockedScreen = true;
                    _settingsService.SaveSettings();
                }
            }

            // The setting is read again after the prompt, so accepting continues into the download
            // in the same call, while declining returns without any message or state change.
            if (_settingsService.RunOnLockedScreen == true)
            {
                ExecutingAction = true;

                // The phone-level switch is turned on for every foreground download, not only
                // right after the prompt, since the saved setting alone does not turn it on in
                // this code.
                _phoneInfoService.EnableRunOnLockedScreen();
                
                _episodeDownloadService.DownloadEpisodeOnForeground(this.EpisodeDetailsViewModel.Id)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                    (unit) =>
                    {
                        // Only the first emitted value changes anything: it clears the busy flag.
                        // Later values find it already false. Completion and error still reset the
                        // download flags.
                        if (ExecutingAction == true)
                        {
                            ExecutingAction = false;
                        }
                    },
                    (ex) =>
                    {
                        // On failure the episode is marked as not downloading and failed, and it
                        // keeps the error text for the view. The same text is also shown as an
                        // error dialog.
                        ExecutingAction = false;

                        this.EpisodeDetailsViewModel.Downloading = false;

                        this.EpisodeDetailsViewModel.DownloadFailed = true;
                        this.EpisodeDetailsViewModel.DownloadFailMessage = ex.Message;

                        _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);

                        RaiseCommandCanExecuteChanged();
                    },
                     () =>
                     {
                         // On success the failure state from any earlier attempt is cleared,
                         // including its message.
                         ExecutingAction = false;

                         this.EpisodeDetailsViewModel.Downloading = false;

                         this.EpisodeDetailsViewModel.DownloadFailed = false;
                         this.EpisodeDetailsViewModel.DownloadFailMessage = "";

                         RaiseCommandCanExecuteChanged();
                     });
            }
        }

        /// <summary>
        /// Deleting is allowed only for a downloaded episode that is not currently playing.
        /// </summary>
        private bool CanTrashEpisode()
        {
            if (this.EpisodeDetailsViewModel == null || this.EpisodeDetailsViewModel.Playing == true)
            {
                return false;
            }

            return this.EpisodeDetailsViewModel.Downloaded;
        }

        /// <summary>
        /// A play state of any kind blocks deletion. It is checked again here because
        /// CanTrashEpisode only looks at Playing, while an episode that is merely queued in the
        /// playlist also blocks it.
        /// </summary>
        private void TrashEpisode()
        {
            var episodePlayState = _audioPlayerService.GetEpisodePlayState(this.EpisodeDetailsViewModel.Id);

            // Any non-null play state blocks deletion, even one whose NowPlaying and InPlaylist
            // flags are both false. The error names the episode by title.
            if (episodePlayState != null)
            {
                _messageService.ShowErrorMessage(Localization.ERROR_FAILED, string.Format(Localization.ERROR_TRASH_IN_PLAYLIST, this.EpisodeDetailsViewModel.Title));
                return;
            }

            ExecutingAction = true;

            _episodeDownloadService.TrashEpisode(this.EpisodeDetailsViewModel.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (episode) =>
                {
                    // The service returns the updated episode, and refreshing from it updates the
                    // Downloaded flag, which then disables this command.
                    this.EpisodeDetailsViewModel.RefreshEpisode(episode);
                },
                (ex) =>
                {
                    ExecutingAction = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_FAILED, Localization.ERROR_TRASH_FAILED);

                    RaiseCommandCanExecuteChanged();
                },
                () =>
                {
                    ExecutingAction = false;

                    RaiseCommandCanExecuteChanged();

                });

            // These run right after the subscription is set up, without waiting for the trash
            // operation. The busy flag is therefore only briefly true, and the callbacks above
            // clear it again when the work ends.
            ExecutingAction = false;
            RaiseCommandCanExecuteChanged();
        }

        #endregion

        #region Play episode now and Add episode to Playlist


        public RelayCommand PlayEpisodeCommand
        {
            get
            {
                return _playEpisodeCommand;
            }

            set
            {
                if (_playEpisodeCommand != value)
                {
                    _playEpisodeCommand = value;
                    RaisePropertyChanged(() => PlayEpisodeCommand);
                }
            }
        }

        public RelayCommand PlayOnlyAudioEpisodeCommand
        {
            get
            {
                return _playOnlyAudioEpisodeCommand;
            }

            set
            {
                if (_playOnlyAudioEpisodeCommand != value)
                {
                    _playOnlyAudioEpisodeCommand = value;
                    RaisePropertyChanged(() => PlayOnlyAudioEpisodeCommand);
                }
            }
        }

        public RelayCommand EpisodeToPlaylistCommand
        {
            get
            {
                return _episodeToPlaylistCommand;
            }

            set
            {
                if (_episodeToPlaylistCommand != value)
                {
                    _episodeToPlaylistCommand = value;
                    RaisePropertyChanged(() => EpisodeToPlaylistCommand);
                }
            }
        }

        /// <summary>
        /// Always posted through SmartDispatcher, so it can be called from any thread. Because it
        /// is queued, a call made by Initialize inside OnNavigatedTo, before the commands are
        /// created, runs only after OnNavigatedTo has finished creating them.
        /// </summary>
        private void RaiseCommandCanExecuteChanged()
        {
            SmartDispatcher.BeginInvoke(()=> 
            {
                // All commands are created and cleared together, so checking one of them stands in
                // for all; after OnRemovedFromJournal this skips everything.
                if (DownloadEpisodeCommand != null)
                {
                    this.DownloadEpisodeCommand.RaiseCanExecuteChanged();
                    this.TrashEpisodeCommand.RaiseCanExecuteChanged();
                    this.PlayOnlyAudioEpisodeCommand.RaiseCanExecuteChanged();
                    this.PlayEpisodeCommand.RaiseCanExecuteChanged();

                    this.DownloadEpisodeForegroundCommand.RaiseCanExecuteChanged();
                    this.CancelEpisodeDownloadCommand.RaiseCanExecuteChanged();

                    EpisodeToPlaylistCommand.RaiseCanExecuteChanged();
                    MarkEpisodeAsNewCommand.RaiseCanExecuteChanged();
                }
            });
        }

        #endregion


        #region Play Episode

        /// <summary>
        /// Any loaded episode may be played; PlayEpisode decides by content type what playing
        /// means.
        /// </summary>
        private bool CanPlayEpisode()
        {
            if (this.EpisodeDetailsViewModel == null)
            {
                return false;
            }

            return true;
        }

        private void PlayEpisode()
        {
            // Audio goes through the app's player, video through the system media player. Any
            // other content type only shows an error.
            switch (this.EpisodeDetailsViewModel.EpisodeContentType)
            {
                case PodcastEpisode.EpisodeType.AUDIO:
                    PlayAudioEpisode();
                    break;

                case PodcastEpisode.EpisodeType.VIDEO:
                    PlayVideoEpisode();
                    break;

                default:
                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, Localization.ERROR_NON_PLAYABLE_TYPE);
                    break;
            }
        }

        /// <summary>
        /// The episode is marked as old before anything else, so it stops counting as new even if
        /// the navigation or PlayNow that follows fails.
        /// </summary>
        private void PlayAudioEpisode()
        {
            //mark this episode as old if it isn't
            MarkEpisodeAsOld(this.EpisodeDetailsViewModel);


            //is episode playing of in playlist navigate to player page
            if (this.EpisodeDetailsViewModel.Playing == true)
            {
                // The bool concatenates as "True", so the URI ends with "?<play param>=True".
                // Going to the player page is all that happens here; no new playback starts.
                _navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE + "?" + ViewUris.PLAYER_PLAY_PARAM + "=" + true, UriKind.Relative));
                return;
            }
            else if (this.EpisodeDetailsViewModel.InPlaylist == true)
            {
                _navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE + "?" + ViewUris.PLAYER_PLAYLIST_PARAM + "=" + true, UriKind.Relative));
                return;
            }

            ExecutingAction = true;

            // Navigation to the player happens only after PlayNow completes, so a failed start
            // leaves the user on this page with an error and with Playing set to false.
            _audioPlayerService.PlayNow(this.EpisodeDetailsViewModel.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (unit) =>
                {

                },
                (ex) =>
                {
                    ExecutingAction = false;

                    this.EpisodeDetailsViewModel.Playing = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);

                    RaiseCommandCanExecuteChanged();
                },
                () =>
                {
                    ExecutingAction = false;

                    this.EpisodeDetailsViewModel.Playing = true;

                    RaiseCommandCanExecuteChanged();

                        //navigate to player page
                        _navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE, UriKind.Relative));
                });
        }

        /// <summary>
        /// Uses the same already-playing and in-playlist shortcuts as audio. Otherwise the app's
        /// audio player is stopped first, and the system video player is launched only after the
        /// stop completes; if stopping fails, nothing is launched.
        /// </summary>
        private void PlayVideoEpisode()
        {
            //mark this episode as old if it isn't
            MarkEpisodeAsOld(this.EpisodeDetailsViewModel);


            //is episode playing of in playlist navigate to player page
            if (this.EpisodeDetailsViewModel.Playing == true)
            {
                _navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE + "?" + ViewUris.PLAYER_PLAY_PARAM + "=" + true, UriKind.Relative));
                return;
            }
            else if (this.EpisodeDetailsViewModel.InPlaylist == true)
            {
                _navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE + "?" + ViewUris.PLAYER_PLAYLIST_PARAM + "=" + true, UriKind.Relative));
                return;
            }


            ExecutingAction = true;

            _audioPlayerService.Stop()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (unit) =>
                {

                },
                (ex) =>
                {
                    ExecutingAction = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);

                    RaiseCommandCanExecuteChanged();
                },
                () =>
                {
                    ExecutingAction = false;

                    RaiseCommandCanExecuteChanged();


                    MediaPlayerLauncher mediaPlayerLauncher = new MediaPlayerLauncher();

                    // A downloaded file is preferred: its path is used when non-empty, otherwise
                    // the episode's remote URI. RelativeOrAbsolute accepts either form.
                    string mediaUri = string.IsNullOrEmpty(this.EpisodeDetailsViewModel.EpisodeFilePath) ? this.EpisodeDetailsViewModel.EpisodeUri : this.EpisodeDetailsViewModel.EpisodeFilePath;

                    mediaPlayerLauncher.Media = new Uri(mediaUri, UriKind.RelativeOrAbsolute);
                    mediaPlayerLauncher.Location = MediaLocationType.Data;
                    // The launched player shows only Stop and Pause controls and runs in
                    // landscape.
                    mediaPlayerLauncher.Controls = MediaPlaybackControls.Stop | MediaPlaybackControls.Pause;
                    mediaPlayerLauncher.Orientation = MediaPlayerOrientation.Landscape;
                    mediaPlayerLauncher.Show();
                });
        }


        /// <summary>
        /// Offered only for episodes that are not audio, such as video, and only while the episode
        /// is neither playing nor queued; audio episodes already play audio through PlayEpisode.
        /// </summary>
        private bool CanPlayOnlyAudioEpisode()
        {
            if (this.EpisodeDetailsViewModel == null || this.EpisodeDetailsViewModel.Playing == true || this.EpisodeDetailsViewModel.InPlaylist == true || this.EpisodeDetailsViewModel.EpisodeContentType == PodcastEpisode.EpisodeType.AUDIO)
            {
                return false;
            }

            return true;
        }

        private void PlayOnlyAudioEpisode()
        {
            // Calls the audio path directly, skipping PlayEpisode's content-type switch, so a
            // video episode is handed to the app's audio player.
            PlayAudioEpisode();
        }

        /// <summary>
        /// An episode already playing or already queued cannot be added again.
        /// </summary>
        private bool CanAddEpisodeToPlaylist()
        {
            if (this.EpisodeDetailsViewModel == null || this.EpisodeDetailsViewModel.Playing == true || this.EpisodeDetailsViewModel.InPlaylist == true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike playing, the episode is marked as old only after the playlist add succeeds.
        /// InPlaylist is set locally instead of waiting for a player state message.
        /// </summary>
        private void AddEpisodeToPlaylist()
        {
            ExecutingAction = true;

            _audioPlayerService.AddToPlaylist(this.EpisodeDetailsViewModel.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (unit) =>
                {

                },
                (ex) =>
                {
                    ExecutingAction = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);

                    RaiseCommandCanExecuteChanged();
                },
                () =>
                {
                    ExecutingAction = false;

                    this.EpisodeDetailsViewModel.InPlaylist = true;

                    MarkEpisodeAsOld(this.EpisodeDetailsViewModel);

                    RaiseCommandCanExecuteChanged();
                });
        }

        #endregion

        #region Download Episode

        /// <summary>
        /// Cancelling is offered only while the episode's Downloading flag is true.
        /// </summary>
        private bool CanCancelEpisodeDownload()
        {
            if (this.EpisodeDetailsViewModel == null || this.EpisodeDetailsViewModel.Downloading != true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Downloading is cleared on both error and completion, so the cancel command becomes
        /// unavailable either way. The subscription has no scheduler operators.
        /// </summary>
        private void CancelEpisodeDownload()
        {
            ExecutingAction = true;

            _episodeDownloadService.CancelEpisodeDownload(this.EpisodeDetailsViewModel.Id)
                .Subscribe(
                (_) =>
                {

                },
                (ex) =>
                {
                    ExecutingAction = false;

                    this.EpisodeDetailsViewModel.Downloading = false;

                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);

                    RaiseCommandCanExecuteChanged();
                },
                () =>
                {
                    ExecutingAction = false;

                    this.EpisodeDetailsViewModel.Downloading = false;

                    RaiseCommandCanExecuteChanged();
                });

        }

        #endregion

        #region Misc

        public RelayCommand OpenDownloadsCommand
        {
            get
            {
                return _openDownloadsCommand;
            }

            set
            {
                if (_openDownloadsCommand != value)
                {
                    _openDownloadsCommand = value;
                    RaisePropertyChanged(() => OpenDownloadsCommand);
                }
            }
        }

        private void OpenDownloads()
        {
            _navigationService.Navigate(new Uri(ViewUris.DOWNLOADS_PAGE, UriKind.Relative));
        }

        public RelayCommand ShareCommand
        {
            get
            {
                return _shareCommand;
            }

            set
            {
                if (_shareCommand != value)
                {
                    _shareCommand = value;
                    RaisePropertyChanged(() => ShareCommand);
                }
            }
        }

        /// <summary>
        /// The shared title is "&lt;feed title&gt; - &lt;episode title&gt;". UriKind.Absolute makes
        /// the Uri constructor throw UriFormatException when EpisodeUri is relative or malformed.
        /// </summary>
        private void Share()
        {
            ShareLinkTask shareLinkTask = new ShareLinkTask();
            shareLinkTask.Title = this.EpisodeDetailsViewModel.FeedTitle + " - " + this.EpisodeDetailsViewModel.Title;
            shareLinkTask.LinkUri = new Uri(this.EpisodeDetailsViewModel.EpisodeUri, UriKind.Absolute);
            shareLinkTask.Show();
        }

        public RelayCommand MarkEpisodeAsNewCommand
        {
            get
            {
                return _markEpisodeAsNewCommand;
            }

            set
            {
                if (_markEpisodeAsNewCommand != value)
                {
                    _markEpisodeAsNewCommand = value;
                    RaisePropertyChanged(() => MarkEpisodeAsNewCommand);
                }
            }
        }

        /// <summary>
        /// Refreshes the episode from the returned copy, then announces the feed change through the
        /// default Messenger, not this view model's MessengerInstance. Only this command is
        /// re-evaluated, which disables it once NewEpisode is true. On error no message is sent and
        /// the command is not refreshed.
        /// </summary>
        private void MarkAsNew()
        {
            _feedService.MarkEpisodeAsNew(this.EpisodeDetailsViewModel.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                (episode) =>
                {
                    this.EpisodeDetailsViewModel.RefreshEpisode(episode);
                },
                (ex) =>
                {
                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    Messenger.Default.Send<FeedChangedMessage>(new FeedChangedMessage(this.EpisodeDetailsViewModel.FeedId));

                    MarkEpisodeAsNewCommand.RaiseCanExecuteChanged();
                });
        }

        /// <summary>
        /// Offered only while the episode is not already new, so it alternates with
        /// MarkEpisodeAsOld.
        /// </summary>
        private bool CanMarkAsNew()
        {
            if (this.EpisodeDetailsViewModel == null || this.EpisodeDetailsViewModel.NewEpisode == true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing for an episode that is not new. It works on the passed instance, so its
        /// callbacks refresh that object even if EpisodeDetailsViewModel is replaced meanwhile.
        /// Callers do not wait for it, so the play or navigation that follows runs alongside it.
        /// </summary>
        private void MarkEpisodeAsOld(EpisodeDetailsViewModel vm)
        {
            if (vm.NewEpisode == true)
            {
                _feedService.MarkEpisodeAsOld(vm.Id)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                    (episode) =>
                    {
                        vm.RefreshEpisode(episode);
                    },
                    (ex) =>
                    {
                        _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                    },
                    () =>
                    {
                        // Sent only after the update completes, so listeners recount new episodes
                        // for this feed once the episode is stored as old; nothing is sent on
                        // error.
                        MessengerInstance.Send(new FeedNewEpisodesCountChangedMessage(vm.FeedId));
                    });
            }
        }

        #endregion
    }
}

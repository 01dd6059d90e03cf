/*
 * Holds the page's list of new episodes. Initialize clears the collection, fetches every new
 * episode from the feed service on a background scheduler, fills the collection on the UI thread,
 * and then matches each item to the download service's state. Messenger registrations rebuild the
 * list when episode counts change or a feed update ends, and patch a single item when its download
 * state changes. The commands send playback, download, playlist and mark-as-old actions to the
 * services. They set ExecutingAction while a call is in flight and report failures through the
 * message service. Marking an episode old sends a count-changed message that this same view model
 * handles, which reloads the list.
 */
namespace PodcastPlayer.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Command;
    using PodcastPlayer.Command;
    using PodcastPlayer.Helper;
    using PodcastPlayer.Localization;
    using PodcastPlayer.Messages;
    using PodcastPlayer.Service;
    using PodcastPlayer.DataAccess.Model;
    using PodcastPlayer.Common.SmartDispatcher;
    using Telerik.Windows.Controls;
    using PodcastPlayer.Common;

    /// <summary>
    /// The constructor starts the first load, so the services it receives must be usable as soon as
    /// it is built.
    /// </summary>
    public class NewEpisodesViewModel : MyViewModelBase
    {
        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        private IEpisodeDownloadService _episodeDownloadService;
        private IAudioPlayerService _audioPlayerService;
        private ISettingsService _settingsService;
        private IPhoneInfoService _phoneInfoService;
        /// <summary>
        /// Busy flag for the view; a command sets it when it starts, and that call's error or
        /// completion callback clears it.
        /// </summary>
        private bool _executingAction;
        /// <summary>
        /// True from the start of Initialize until its load fails or completes; while it is set,
        /// count-changed and feed-update messages do not start another reload.
        /// </summary>
        private bool _loading;

        public NewEpisodesViewModel(IMessageService messageService, IFeedService feedService, 
            INavigationService navigationService,
            IEpisodeDownloadService episodeDownloadService,
            IAudioPlayerService audioPlayerService,
            ISettingsService settingsService,
            IPhoneInfoService phoneInfoService)
        {
            this._messageService = messageService;
            this._feedService = feedService;
            this._navigationService = navigationService;
            this._episodeDownloadService = episodeDownloadService;
            this._audioPlayerService = audioPlayerService;
            this._settingsService = settingsService;
            this._phoneInfoService = phoneInfoService;

            // Created before the registrations and the first load, because both the message
            // handlers and Initialize write into it.
            NewEpisodes = new ObservableCollection<EpisodeDetailsViewModel>();


            // Two of these handlers rebuild the whole list through Initialize, one patches single
            // items, and one only raises a property notification.
            MessengerInstance.Register<EpisodeDownloadStateChangedMessage>(this, EpisodeDownloadStateChanged);
            MessengerInstance.Register<FeedNewEpisodesCountChangedMessage>(this, HandleFeedNewEpisodesCountChanged);
            MessengerInstance.Register<FeedUpdateStateChangedMessage>(this, HandleFeedUpdateStateChangedMessage);
            MessengerInstance.Register<SettingsChangedMessage>(this, HandleSettingsChangedMessage);

            NewEpisodeTapCommand = new EpisodeTapCommand(_feedService,_navigationService,_messageService);
            DownloadEpisodeCommand = new RelayCommand<EpisodeDetailsViewModel>(DownloadEpisode, CanDownloadEpisode);
            PlayEpisodeCommand = new RelayCommand<EpisodeDetailsViewModel>(PlayEpisode, CanPlayEpisode);
            // The list-box item commands receive the Telerik container, not the episode view
            // model, and unwrap it through item.Content.
            DownloadOnForegroundListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(DownloadForegroundListBoxItem, CanDownloadForegroundListBoxItem);
            AddToPlaylistListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(AddToPlaylistListBoxItem);
            MarkAsOldListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(MarkAsOldListBoxItem);

            // Runs last, so every collection and command exists before the first results arrive.
            Initialize();
        }

        public ObservableCollection<EpisodeDetailsViewModel> NewEpisodes { get; private set; }
        public bool ExecutingAction
        {
            get
            {
                return this._executingAction;
            }
            set
            {
                if (this._executingAction != value)
                {
                    this._executingAction = value;
                    // Raised only when the value actually changes.
                    RaisePropertyChanged(() => ExecutingAction);
                }
            }
        }
        public bool Loading
        {
            get
            {
                return this._loading;
            }
            set
            {
                // Unlike ExecutingAction, this raises PropertyChanged on every set, even when the
                // value is unchanged.
                this._loading = value;
                RaisePropertyChanged(() => Loading);
            }
        }
        public bool ShowStreamInEpisodeList
        {
            get
            {
                // Read live from settings with no backing field; HandleSettingsChangedMessage
                // raises its change so that bindings read it again.
                return _settingsService.ShowStreamInEpisodeList;
            }
        }

        /**
         * Events
         */

        public void EpisodeDownloadStateChanged(EpisodeDownloadStateChangedMessage message)
        {
            // The message content is the id of the episode whose download state changed.
            int episodeId = message.Content;
            if (NewEpisodes == null)
                return;

            // Messages for episodes that are not in this list are ignored.
            EpisodeDetailsViewModel vm = NewEpisodes.Where(el => el.Id == episodeId).FirstOrDefault();
            if (vm != null)
            {
                EpisodeDownloadState state = _episodeDownloadService.GetEpisodeDownloadState(episodeId);
                // With no state from the download service, the episode is no longer tracked as a
                // download, so the stored episode is fetched again instead of being refreshed from
                // download state.
                if (state == null)
                {
                    Action<PodcastEpisode> epUpdatedAction = (episode) =>
                    {
                        // Looked up again inside the callback because Initialize may have rebuilt
                        // the collection while the fetch ran, which would leave the earlier vm out
                        // of the list.
                        var findVM = NewEpisodes.Where(el => el.Id == episodeId).FirstOrDefault();
                        if (findVM != null)
                        {
                            int vmIndex = NewEpisodes.IndexOf(findVM);
                            EpisodeDetailsViewModel newVM = new EpisodeDetailsViewModel(episode);
                            // Inserting before removing keeps the position: with the old item at
                            // index 3, the new one goes to 3, the old one shifts to 4 and is then
                            // removed.
                            NewEpisodes.Insert(vmIndex, newVM);
                            NewEpisodes.Remove(findVM);
                        }
                    };

                    // Fetched on a background scheduler and observed on the dispatcher because the
                    // callback edits a collection bound to the UI; errors are dropped.
                    _feedService.GetEpisode(episodeId).
                        SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                        ObserveOnDispatcher().
                        Subscribe(epUpdatedAction, (ex) => { });
                }
                else
                    vm.RefreshFromEpisodeDownloadState(state);
            }
        } 
        public void HandleFeedNewEpisodesCountChanged(FeedNewEpisodesCountChangedMessage message)
        {
            // Skipped while a load is running, so one load's results are not mixed into another's.
            if (!Loading)
                Initialize();
        }
        public void HandleFeedUpdateStateChangedMessage(FeedUpdateStateChangedMessage message)
        {
            bool isUpdating = message.Content;
            // Content is true while a feed is updating; the list is reloaded only after the update
            // has ended.
            if (!Loading && !isUpdating)
                Initialize();
        }
        public void HandleSettingsChangedMessage(SettingsChangedMessage message)
        {
            // Only the notification is raised, queued on the UI thread; the getter then reads the
            // new value from settings.
            SmartDispatcher.BeginInvoke(() => RaisePropertyChanged(() => ShowStreamInEpisodeList));
        }

        /**
         * Methods
         */

        public void Initialize()
        {
            // Set before clearing, so that messages arriving during the load do not start a second
            // one.
            Loading = true;

            // Cleared first, so a reload replaces the list instead of appending to it.
            NewEpisodes.Clear();

            _feedService.GetAllNewEpisodes().
                SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                ObserveOnDispatcher().
                Subscribe((newepisodes) =>
                {
                    // Sorting is done per emitted collection: if the service emits several, each
                    // one is sorted on its own and appended after the previous one.
                    foreach (PodcastEpisode ep in newepisodes.OrderByDescending(e => e.EpisodeDate))
                        NewEpisodes.Add(new EpisodeDetailsViewModel(ep));
                },
                (ex) =>
                {
                    // On failure the load ends without InitDownloadState running for the items
                    // already added.
                    Loading = false;
                    _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    // Completion queues the final step on the UI thread: Loading is cleared, then
                    // the download state of every loaded item is applied.
                    SmartDispatcher.BeginInvoke(() =>
                        {
                            Loading = false;
                            InitDownloadState();
                        });
                });
             
        }

        /// <summary>
        /// Brings every loaded item in line with the download service, making one state query per
        /// item.
        /// </summary>
        private void InitDownloadState()
        {
            foreach (EpisodeDetailsViewModel vm in NewEpisodes)
            {
                EpisodeDownloadState state = _episodeDownloadService.GetEpisodeDownloadState(vm.Id);

                // An item that still shows as downloading but has no tracked download is reloaded
                // from the feed service so it reflects the stored episode; errors are ignored.
                if (vm.Downloading && state == null)
                {
                    _feedService.GetEpisode(vm.Id)
                        .Subscribe((episode) =>
                            {
                                vm.RefreshEpisode(episode);
                            },
                            (ex) => { });
                }

                // Applied to every item, including those whose state is null.
                vm.RefreshFromEpisodeDownloadState(state);
            }
        }
        
        /**
         * Command
         */

        public ICommand NewEpisodeTapCommand { get; private set; }

        public RelayCommand<EpisodeDetailsViewModel> DownloadEpisodeCommand { get; set; }
        public RelayCommand<EpisodeDetailsViewModel> PlayEpisodeCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> DownloadOnForegroundListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> AddToPlaylistListBoxItemCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> MarkAsOldListBoxItemCommand { get; set; }

        /// <summary>
        /// Every path first passes App.CheckTrial and marks the episode old, so playing an episode
        /// also removes it from the new-episode count.
        /// </summary>
        private void PlayEpisode(EpisodeDetailsViewModel vm)
        {
            if (App.CheckTrial())
            {
                MarkEpisodeAsOld(vm);
                // An episode that is already playing is not restarted; instead the app navigates
                // to the player page with the play parameter set to true.
                if (vm.Playing)
                {
                    string uri = ViewUris.PLAYER_PAGE;
                    uri += "?";
                    uri += ViewUris.PLAYER_PLAY_PARAM + "=" + true;
                    _navigationService.Navigate(new Uri(uri, UriKind.Relative));
                    return;
                }

                ExecutingAction = true;

                // Only AUDIO and VIDEO start playback; OTHER shows a non-playable-type error.
                switch (vm.EpisodeContentType)
                {
                    case PodcastEpisode.EpisodeType.AUDIO:
                        PlayAudioEpisode(vm);
                        break;
                    case PodcastEpisode.EpisodeType.VIDEO:
                        PlayVideoEpisode(vm);
                        break;
                    case PodcastEpisode.EpisodeType.OTHER:
                        _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, Localization.ERROR_NON_PLAYABLE_TYPE);
                        break;
                }
            }
        }
        private bool CanPlayEpisode(EpisodeDetailsViewModel vm)
        {
            // Play is offered only for audio or video episodes that are neither playing nor
            // already in the playlist.
            if (vm == null
               || (vm.EpisodeContentType != PodcastEpisode.EpisodeType.AUDIO && vm.EpisodeContentType != PodcastEpisode.EpisodeType.VIDEO)
               || (vm.Playing || vm.InPlaylist))
                return false;
            return true;
        }

        /// <summary>
        /// Hands the download to the background download service; ExecutingAction stays set until
        /// the returned sequence completes or fails.
        /// </summary>
        private void DownloadEpisode(EpisodeDetailsViewModel vm)
        {
            if (App.CheckTrial())
            {
                ExecutingAction = true;
                _episodeDownloadService.DownloadEpisodeOnBackground(vm.Id).
                    Subscribe((unit) => { },
                              (ex) =>
                              {
                                  ExecutingAction = false;
                                  _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                              },
                              () => { ExecutingAction = false; });
            }
        }
        private bool CanDownloadEpisode(EpisodeDetailsViewModel vm)
        {
            // Enabled only for a non-null item whose view model reports that it is downloadable.
            if (vm == null)
                return false;
            return vm.Downloadable;
        }

        private void MarkEpisodeAsOld(EpisodeDetailsViewModel vm)
        {
                // Does nothing for episodes that are already old, so repeated calls send no extra
                // messages.
                if (vm.NewEpisode)
                {
                    // When the feed service finishes, a count-changed message for the episode's
                    // feed is sent; this view model handles it too, and unless a load is running,
                    // Initialize rebuilds the list.
                    _feedService.MarkEpisodeAsOld(vm.Id).
                        SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                        ObserveOnDispatcher().
                        Subscribe((episode) => { },
                                  (ex) =>
                                  {
                                      _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                                  },
                                  () => { MessengerInstance.Send(new FeedNewEpisodesCountChangedMessage(vm.FeedId)); });
                }
        }

        /// <summary>
        /// Asks the audio player service to play the episode at once; on failure the item's Playing
        /// flag is reset so the play command's conditions show that nothing is playing.
        /// </summary>
        private void PlayAudioEpisode(EpisodeDetailsViewModel vm)
        {
            if (App.CheckTrial())
            {
                ExecutingAction = true;
                _audioPlayerService.PlayNow(vm.Id).
                    SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                    ObserveOnDispatcher().
                    Subscribe((unit) => { },
                              (ex) =>
                              {
                                  ExecutingAction = false;
                                  vm.Playing = false;
                                  _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                              },
                              () => { ExecutingAction = false; });
            }
        }

        /// <summary>
        /// The video is launched only after the audio stop completes; if stopping fails, an error
        /// is shown and no video starts.
        /// </summary>
        private void PlayVideoEpisode(EpisodeDetailsViewModel vm)
        {
            if (App.CheckTrial())
            {
                ExecutingAction = true;
                _audioPlayerService.Stop().
                    SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                    ObserveOnDispatcher().
                    Subscribe((unit) => { },
                              (ex) =>
                              {
                                  ExecutingAction = false;
                                  _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                              },
                              () =>
                              {
                                  ExecutingAction = false;

                                  // A downloaded file is preferred; with no local path, the
                                  // episode's remote URI is used instead.
                                  string fileToPlay = string.IsNullOrEmpty(vm.EpisodeFilePath) ? vm.EpisodeUri : vm.EpisodeFilePath;
                                  LauncherHelper.PlayVideo(fileToPlay);
                              });
            }
        }


        /// <summary>
        /// Same test as CanDownloadEpisode, applied to the view model inside the list-box item.
        /// </summary>
        private bool CanDownloadForegroundListBoxItem(RadDataBoundListBoxItem item)
        {
            if (item == null)
                return false;
            
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            if (vm == null)
                return false;
            
            return vm.Downloadable;
        }
        private void DownloadForegroundListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel downloadVM = item.Content as EpisodeDetailsViewModel;
            if (downloadVM == null)
                return;
            
            // If running under the lock screen is off, the user is asked to allow it; accepting
            // turns the setting on and saves it.
            if ((!_settingsService.RunOnLockedScreen) && _messageService.ShowOkCancelMessage(Localization.MSG_ARE_YOU_SURE, Localization.MSG_ALLOW_LOCKED_SCREEN))
            {
                _settingsService.RunOnLockedScreen = true;
                _settingsService.SaveSettings();
            }
                
            // Checked again after the prompt, so cancelling leaves the setting off and starts no
            // download.
            if (_settingsService.RunOnLockedScreen)
            {
                ExecutingAction = true;
                // The phone is set to keep running while locked before the foreground download
                // starts.
                _phoneInfoService.EnableRunOnLockedScreen();
                    
                _episodeDownloadService.DownloadEpisodeOnForeground(downloadVM.Id).
                    SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                    ObserveOnDispatcher().
                    Subscribe((unit) =>
                    {
                        // The busy flag clears at the first value from the download sequence,
                        // while the item's downloading state is reset only when the sequence
                        // completes or fails.
                        if (ExecutingAction)
                            ExecutingAction = false;
                    },
                    (ex) =>
                    {
                        // A failed download marks the item as failed with the exception message,
                        // then command availability is re-evaluated.
                        ExecutingAction = false;
                        downloadVM.Downloading = false;
                        downloadVM.DownloadFailed = true;
                        downloadVM.DownloadFailMessage = ex.Message;
                        _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                        RaiseCommandCanExecuteChanged();
                    },
                    () => { ExecutingAction = false; 
                            // Success clears the item's downloading flag, its failure flag and its
                            // failure message.
                            downloadVM.Downloading = false; 
                            downloadVM.DownloadFailed = false; 
                            downloadVM.DownloadFailMessage = ""; 
                            RaiseCommandCanExecuteChanged(); 
                    });
            }
        }


        /// <summary>
        /// Adds the item's episode to the audio playlist; only after that succeeds is it marked
        /// old.
        /// </summary>
        private void AddToPlaylistListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel playVM = item.Content as EpisodeDetailsViewModel;
            if (playVM == null)
                return;

            ExecutingAction = true;
            _audioPlayerService.AddToPlaylist(playVM.Id).
                SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).
                ObserveOnDispatcher().
                Subscribe((unit) => { },
                          (ex) =>
                          {
                              ExecutingAction = false;
                              _messageService.ShowErrorMessage(Localization.ERROR_UNEXPECTED, ex.Message);
                          },
                          () => { 
                              ExecutingAction = false;
                              MarkEpisodeAsOld(playVM);
                          });
        }

        /// <summary>
        /// Unwraps the list-box item and marks its episode old, which leads to a list reload
        /// through the count-changed message.
        /// </summary>
        private void MarkAsOldListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            if (vm == null)
                return;

            MarkEpisodeAsOld(vm);
        }

        /// <summary>
        /// Re-queries CanExecute of four commands on the UI thread, so buttons read Downloadable,
        /// Playing and similar flags again after a foreground download ends.
        /// </summary>
        private void RaiseCommandCanExecuteChanged()
        {
            SmartDispatcher.BeginInvoke(() =>
            {
                PlayEpisodeCommand.RaiseCanExecuteChanged();
                DownloadEpisodeCommand.RaiseCanExecuteChanged();
                DownloadOnForegroundListBoxItemCommand.RaiseCanExecuteChanged();
                AddToPlaylistListBoxItemCommand.RaiseCanExecuteChanged();
            });
        }
    }
}

/*
 * Drives the episode list screen for one feed. It loads the feed record, pages the feed's episodes
 * into the bound Episodes collection, and keeps each episode's download, playback and new/old
 * flags in step with the download, audio player and feed services. Navigation supplies the feed
 * id: a new id runs a full Initialize, while returning to the same feed only re-reads the refresh,
 * download and play state. Most service calls are Rx observables subscribed on the default
 * scheduler and observed on the dispatcher, so collection and flag updates happen on the UI
 * thread. Messenger messages about download state, feed changes and player state push later
 * updates in. After most actions the commands' CanExecute is re-evaluated so the list's buttons
 * and item menus follow the new flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Service;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.Command;
using System.Reactive;
using Telerik.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Messages;
using PodcastPlayer.Common;
using PodcastPlayer.Localization;
using PodcastPlayer.Helper;
using System.Collections.ObjectModel;
using PodcastPlayer.Common.SmartDispatcher;

namespace PodcastPlayer.ViewModels
{
    public class FeedViewModel : MyViewModelBase
    {
        /// <summary>
        /// Size of the first page loaded after Initialize. Every later LoadMoreEpisodes call
        /// fetches all of the feed's episodes rather than another page of this size.
        /// </summary>
        readonly int EPISODES_AT_FIRST = 10;

        /// <summary>
        /// Id of the feed on screen, taken from the navigation query. It starts at 0, so the first
        /// navigation with any other id runs a full Initialize, and navigating back with the same
        /// id only refreshes state.
        /// </summary>
        int _feedId;

        IMessageService _messageService;
        IFeedService _feedService;
        INavigationService _navigationService;
        IEpisodeDownloadService _episodeDownloadService;
        IFeedUpdateService _feedUpdateService;
        IAudioPlayerService _audioPlayerService;
        ISettingsService _settingsService;
        IPhoneInfoService _phoneInfoService;
        ITileService _tileService;

        /// <summary>
        /// Backing fields for the bound busy flags. Loading covers the feed and episode queries
        /// from Initialize through LoadMoreEpisodes. ExecutingAction covers a single play,
        /// download, playlist or mark action.
        /// </summary>
        bool _loading;
        bool _refreshingFeed;
        FeedDetailsViewModel _feedDetailsViewModel;
        bool _moreEpisodesAvail;
        bool _executingAction;

        #region commands

        /// <summary>
        /// Backing fields for the bound commands. They are created in OnNavigatedTo and set to null
        /// in OnRemovedFromJournal, so they are null before the first navigation.
        /// </summary>
        RelayCommand _refreshFeedCommand;
        RelayCommand _openFeedSettingsCommand;
        ICommand _episodeTapCommand;
        RelayCommand _loadMoreEpisodesCommand;
        RelayCommand<EpisodeDetailsViewModel> _downloadEpisodeCommand;
        RelayCommand<EpisodeDetailsViewModel> _playEpisodeCommand;
        RelayCommand _pinFeedToStartCommand;

        /// <summary>
        /// List box item commands receive the RadDataBoundListBoxItem and read the
        /// EpisodeDetailsViewModel from its Content, so any other content makes them do nothing.
        /// </summary>
        RelayCommand<RadDataBoundListBoxItem> _downloadOnForegroundListBoxItemCommand;
        RelayCommand<RadDataBoundListBoxItem> _addToPlaylistListBoxItemCommand;
        RelayCommand<RadDataBoundListBoxItem> _markAsNewListBoxItemCommand;
        RelayCommand<RadDataBoundListBoxItem> _markAsOldListBoxItemCommand;
        #endregion

        /// <summary>
        /// Only stores the services and creates the empty collection. No data is loaded and no
        /// commands or message handlers exist until OnNavigatedTo runs.
        /// </summary>
        public FeedViewModel(IMessageService messageService, 
            IFeedService feedService, 
            INavigationService navigationService,
            IEpisodeDownloadService episodeDownloadService,
            IFeedUpdateService feedUpdateService,
            IAudioPlayerService audioPlayerService,
            ISettingsService settingsService,
            IPhoneInfoService phoneInfoService,
            ITileService tileService)
        {
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            _episodeDownloadService = episodeDownloadService;
            _feedUpdateService = feedUpdateService;
            _audioPlayerService = audioPlayerService;
            _settingsService = settingsService;
            _phoneInfoService = phoneInfoService;
            _tileService = tileService;

            // The collection is created once and kept for the life of the view model. Later loads
            // clear and refill it, so the list binding never has to be reattached.
            Episodes = new ObservableCollection<EpisodeDetailsViewModel>();
        }

        /// <summary>
        /// We receive this message when a feed was modified in database,
        /// e.g. when feed settings where changed
        /// and we received this message from a different viewmodel.
        /// </summary>
        /// <param name="message"></param>
        public void HandleFeedChanged(FeedChangedMessage message)
        {
            // Ignored while a load is in progress, so a reload cannot start on top of a running
            // one, and for other feeds' ids. The reload is posted through SmartDispatcher so
            // Initialize, which clears the bound collection, runs through the dispatcher whatever
            // thread sent the message.
            if (!this.Loading && _feedId == message.Content)
            {
                SmartDispatcher.BeginInvoke(() => 
                {
                    // feed was changed outside (e.g. settingsViewModel), session is new
                    this.Initialize();
                });
            }
        }

        #region MyViewModelBase overrides

        /// <summary>
        /// Reads the feed id from the query, decides between full reload and state refresh, then
        /// registers the message handlers and builds all commands.
        /// </summary>
        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);

            String feedIdParam;
            // get parameters
            if (navigationArgs.TryGetValue(ViewUris.FEED_PARAM, out feedIdParam))
            {
                // Convert.ToInt32 throws on a non-numeric parameter. A valid id that differs from
                // the current one reloads everything, since the shown data belong to another feed.
                int feedId = Convert.ToInt32(feedIdParam);
                if (feedId != _feedId)
                {
                    _feedId = feedId;
                    this.Initialize();
                }
                else 
                {
                    // check feed refresh again
                    this.InitFeedRefresh();
                    // For the same feed the loaded episodes stay as they are; only their download
                    // and play flags are re-read, since these may have changed while another page
                    // was shown.
                    this.InitEpisodeDownloadAndPlayState();
                }
            }

            // Handlers are registered here, once however often the page is entered, and removed in
            // OnRemovedFromJournal.
            MessengerInstance.Unregister<EpisodeDownloadStateChangedMessage>(this);
            MessengerInstance.Unregister<FeedChangedMessage>(this);
            MessengerInstance.Unregister<AudioPlayerStateChangedMessage>(this);
            MessengerInstance.Register<EpisodeDownloadStateChangedMessage>(this, this.EpisodeDownloadStateChanged);
            MessengerInstance.Register<FeedChangedMessage>(this, this.HandleFeedChanged);
            MessengerInstance.Register<AudioPlayerStateChangedMessage>(this, this.HandleAudioPlayerStateChanged);

            // create commands
            this.RefreshFeedCommand = new RelayCommand(this.RefreshFeed, this.CanRefreshFeed);
            this.OpenFeedSettingsCommand = new RelayCommand(this.OpenFeedSettings, this.CanOpenFeedSettings);
            this.EpisodeTapCommand = new EpisodeTapCommand(_feedService, _navigationService, _messageService);
            // The command runs only once Initialize has set FeedDetailsViewModel; the id then
            // equals _feedId.
            this.LoadMoreEpisodesCommand = new RelayCommand(() => this.LoadMoreEpisodes(this.FeedDetailsViewModel.Id), () => this.FeedDetailsViewModel != null);
            this.DownloadEpisodeCommand = new RelayCommand<EpisodeDetailsViewModel>(this.DownloadEpisode, this.CanDownloadEpisode);
            this.PlayEpisodeCommand = new RelayCommand<EpisodeDetailsViewModel>(this.PlayEpisode, this.CanPlayEpisode);
            this.PinFeedToStartCommand = new RelayCommand(this.PinFeedToStart);

            // Each command is paired with its CanExecute check. Because the property setters
            // compare by reference, every new instance raises PropertyChanged and the view rebinds
            // to it.
            this.DownloadOnForegroundListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(
                this.DownloadForegroundListBoxItem, 
                this.CanDownloadForegroundListBoxItem);
            this.AddToPlaylistListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(
                this.AddToPlaylistListBoxItem,
                this.CanAddToPlaylistListBoxItem);
            this.MarkAsNewListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(
                this.MarkAsNewListBoxItem,
                this.CanMarkAsNewListBoxItem);
            this.MarkAsOldListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(
                this.MarkAsOldListBoxItem,
                this.CanMarkAsOldListBoxItem);
        }
        
        public override void OnNavigatedFrom()
        {
            base.OnNavigatedFrom();
        }

        /// <summary>
        /// Runs when the page leaves the back stack. Setting the commands to null also makes
        /// RaiseCommandCanExecuteChanged do nothing from then on, and unregistering stops the
        /// message handlers.
        /// </summary>
        public override void OnRemovedFromJournal()
        {
            base.OnRemovedFromJournal();
            // dispose commands
            this.RefreshFeedCommand = null;
            this.OpenFeedSettingsCommand = null;
            this.EpisodeTapCommand = null;
            this.LoadMoreEpisodesCommand = null;
            this.DownloadEpisodeCommand = null;
            this.PlayEpisodeCommand = null;
            this.PinFeedToStartCommand = null;
            this.DownloadOnForegroundListBoxItemCommand = null;
            // unregister events
            MessengerInstance.Unregister<EpisodeDownloadStateChangedMessage>(this);
            MessengerInstance.Unregister<FeedChangedMessage>(this);
            MessengerInstance.Unregister<AudioPlayerStateChangedMessage>(this);
        }

        #endregion

        #region data bindings

        /// <summary>
        /// Raised on every set, even when unchanged. Initialize sets it true, and it drops back
        /// only when LoadMoreEpisodes completes or either query fails.
        /// </summary>
        public bool Loading 
        { 
            get { return _loading; }
            set
            {
                _loading = value;
                this.RaisePropertyChanged(() => this.Loading);
            }
        }

        /// <summary>
        /// Read by CanRefreshFeed together with Loading.
        /// </summary>
        public bool RefreshingFeed 
        { 
            get { return _refreshingFeed; } 
            set
            {
                _refreshingFeed = value;
                this.RaisePropertyChanged(() => this.RefreshingFeed);
            }
        }

        /// <summary>
        /// Null until the feed query of Initialize returns. InitFeedRefresh,
        /// InitEpisodeDownloadAndPlayState and HandleAudioPlayerStateChanged test it to know the
        /// feed is loaded.
        /// </summary>
        public FeedDetailsViewModel FeedDetailsViewModel 
        { 
            get { return _feedDetailsViewModel; }
            set
            {
                _feedDetailsViewModel = value;
                this.RaisePropertyChanged(() => this.FeedDetailsViewModel);
                if (this.OpenFeedSettingsCommand != null)
                {
                    this.OpenFeedSettingsCommand.RaiseCanExecuteChanged();
                    this.LoadMoreEpisodesCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set from the episode counts before each episode query, so it already reflects what that
        /// query will return. The setter raises only on a real change.
        /// </summary>
        public bool MoreEpisodesAvail
        {
            get { return _moreEpisodesAvail; }
            set
            {
                if (_moreEpisodesAvail != value)
                {
                    _moreEpisodesAvail = value;
                    this.RaisePropertyChanged(() => this.MoreEpisodesAvail);
                }
            }
        }

        public ObservableCollection<EpisodeDetailsViewModel> Episodes { get; private set; }

        /// <summary>
        /// Busy flag for single actions. The setter raises only on a real change, so repeated
        /// clears cost nothing.
        /// </summary>
        public bool ExecutingAction
        {
            get { return _executingAction; }
            set
            {
                if (_executingAction != value)
                {
                    _executingAction = value;
                    this.RaisePropertyChanged(() => this.ExecutingAction);
                }
            }
        }

        /// <summary>
        /// Read straight from the settings service on each get. No change notification is raised
        /// here, so a binding sees a new value only when it reads the property again.
        /// </summary>
        public bool ShowStreamInEpisodeList
        {
            get { return _settingsService.ShowStreamInEpisodeList; }
        }

        #endregion

        /// <summary>
        /// Triggered when a episode state changed.
        /// </summary>
        /// <param name="message"></param>
        public void EpisodeDownloadStateChanged(EpisodeDownloadStateChangedMessage message)
        {
            // The message carries only the episode id. Episodes not in the shown list are ignored.
            int episodeId = message.Content;
            if (this.Episodes == null)
            {
                return;
            }
            EpisodeDetailsViewModel changedVM =
                this.Episodes.Where(vm => vm.Id == episodeId).FirstOrDefault();
            if (changedVM != null)
            {
                // A null state means the download service no longer tracks this episode. In that
                // case the stored record is reloaded to get its final state instead of applying a
                // download state.
                EpisodeDownloadState state = _episodeDownloadService.GetEpisodeDownloadState(episodeId);
                if (state == null)
                {
                    // load podcast episode from database
                    _feedService.GetEpisode(episodeId)
                        .SubscribeOn(Scheduler.Default)
                        .ObserveOnDispatcher()
                        .Subscribe(episode => 
                        {
                            EpisodeDetailsViewModel oldVM = 
                                this.Episodes.Where(vm => vm.Id == episodeId).FirstOrDefault();
                            if (oldVM != null)
                            {
                                // The episode is looked up again inside the callback, since the
                                // list may have changed meanwhile. The fresh view model is
                                // inserted at the old one's index before the old one is removed,
                                // so it keeps its place. For example, with the old one at index 3,
                                // Insert(3) moves the old one to 4, and Remove drops it, leaving
                                // the new one at 3.
                                int pos = this.Episodes.IndexOf(oldVM);
                                EpisodeDetailsViewModel newVM =
                                    new EpisodeDetailsViewModel(episode);
                                this.Episodes.Insert(pos, newVM);

                                // remove old
                                this.Episodes.Remove(oldVM);
                            }
                        }, ex => 
                        {
                            // do nothing
                        });

                    return;
                }
                // update state
                changedVM.RefreshFromEpisodeDownloadState(state);
            }
        }

        public void HandleAudioPlayerStateChanged(AudioPlayerStateChangedMessage message)
        {
            // Applied through SmartDispatcher because it updates bound flags. Every shown episode
            // is reset and then re-flagged from the player's play state, so an episode that left
            // the player loses both flags.
            SmartDispatcher.BeginInvoke(() =>
            {
                if (this.FeedDetailsViewModel != null)
                {
                    foreach (EpisodeDetailsViewModel vm in this.Episodes)
                    {
                        vm.Playing = false;
                        vm.InPlaylist = false;
                        EpisodePlayState state = _audioPlayerService.GetEpisodePlayState(vm.Id);
                        if (state != null)
                        {
                            if (state.NowPlaying)
                            {
                                vm.Playing = true;
                            }
                            if (state.InPlaylist)
                            {
                                vm.InPlaylist = true;
                            }
                        }
                    }
                    
                    // CanPlayEpisode depends on Playing and InPlaylist, so the play buttons are
                    // re-evaluated after the flags change.
                    this.PlayEpisodeCommand.RaiseCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// Initialize feed, update view and start background workers.
        /// </summary>
        public void Initialize()
        {
            // Clearing the list first makes the following LoadMoreEpisodes take the first-page
            // path of EPISODES_AT_FIRST.
            this.Loading = true;

            this.Episodes.Clear();
            this.MoreEpisodesAvail = true;

            // load data from database 
            _feedService.GetFeed(_feedId)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(feed =>
                {
                    // The refresh check and the episode load run only after the feed query
                    // completes, because both depend on FeedDetailsViewModel being set.
                    this.FeedDetailsViewModel = new FeedDetailsViewModel(feed);
                }, ex =>
                {
                    // On error the episodes are not loaded at all. The list stays empty, and
                    // Loading is cleared so the busy indicator stops.
                    this.Loading = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        // check feed refresh
                        this.InitFeedRefresh();

                        // load feed episodes 
                        this.LoadMoreEpisodes(_feedId);
                    });
                });
        }

        /// <summary>
        /// Shared by Initialize and the load-more command. It decides how many episodes to request
        /// from the feed's total and whether more remain, then appends only the ones not yet shown.
        /// </summary>
        private void LoadMoreEpisodes(int feedId)
        {
            this.Loading = true;
            int toBeLoaded = EPISODES_AT_FIRST;
            int feedEpisodesCount = _feedService.GetFeedEpisodesCount(feedId);
            // Any call after the first page asks for every episode, so a second call finishes the
            // list.
            if (this.Episodes.Count > 0)
            {
                toBeLoaded = _feedService.GetFeedEpisodesCount(feedId);
            }
            // For example, with 25 episodes in the feed and an empty list, 10 < 25 sets
            // MoreEpisodesAvail to true. On the next call 25 < 25 fails, so it becomes false. With
            // 7 episodes in the feed the first call already gives false.
            if (toBeLoaded < feedEpisodesCount)
            {
                this.MoreEpisodesAvail = true;
            }
            else
            {
                this.MoreEpisodesAvail = false;
            }
            // start execution
            _feedService.GetFeedEpisodes(feedId, toBeLoaded)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(episodes =>
                {
                    // add only not showed episodes
                    foreach (PodcastEpisode episode in episodes.Skip(this.Episodes.Count))
                    {
                        // The query returns episodes from the start of the feed, so skipping the
                        // current count adds only new ones. In the example, the second call gets
                        // 25 episodes, skips 10 and appends 15.
                        EpisodeDetailsViewModel vm =
                            new EpisodeDetailsViewModel(episode);
                        this.Episodes.Add(vm);
                    }

                }, ex =>
                {
                    this.Loading = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        // init episode download state
                        this.InitEpisodeDownloadAndPlayState();
                        // Download and play flags are read only once the new view models exist,
                        // and Loading is cleared after they are set.
                        this.Loading = false;
                    });
                });
        }

        /// <summary>
        /// Check whether the feed is in update queue.
        /// </summary>
        private void InitFeedRefresh()
        {
            if (this.FeedDetailsViewModel != null)
            {
                // Mirrors whether the update service currently has this feed queued or updating.
                this.FeedDetailsViewModel.Refreshing = _feedUpdateService.IsUpdating(_feedId);
            }
        }

        /// <summary>
        /// Check all showed episodes whether they are currently downloading or playing.
        /// </summary>
        private void InitEpisodeDownloadAndPlayState()
        {
            // Skipped until the feed is loaded.
            if (this.FeedDetailsViewModel != null)
            {
                foreach (EpisodeDetailsViewModel vm in this.Episodes)
                {
                    EpisodeDownloadState state = _episodeDownloadService.GetEpisodeDownloadState(vm.Id);
                    // A view model that still shows a download the service no longer knows of gets
                    // its stored record reloaded, which picks up the result of that download.
                    if (vm.Downloading && state == null)
                    {
                        _feedService.GetEpisode(vm.Id)
                            .Subscribe(episode =>
                            {
                                vm.RefreshEpisode(episode);
                            }, ex => { });
                    }
                    // The download state, possibly null, is applied in every case.
                    vm.RefreshFromEpisodeDownloadState(state);

                    // Play flags are reset and then rebuilt, the same way as in
                    // HandleAudioPlayerStateChanged.
                    vm.Playing = false;
                    vm.InPlaylist = false;
                    EpisodePlayState playState = _audioPlayerService.GetEpisodePlayState(vm.Id);
                    if (playState != null)
                    {
                        if (playState.NowPlaying)
                        {
                            vm.Playing = true;
                        }
                        if (playState.InPlaylist)
                        {
                            vm.InPlaylist = true;
                        }
                    }
                }

                
                // Command availability depends on these flags, so every command is re-evaluated.
                this.RaiseCommandCanExecuteChanged();
            }
        }

        #region commands

        public RelayCommand RefreshFeedCommand 
        { 
            get { return _refreshFeedCommand; }
            set
            {
                // Like the other command properties, this raises PropertyChanged only when a
                // different instance is assigned.
                if (_refreshFeedCommand != value)
                {
                    _refreshFeedCommand = value;
                    this.RaisePropertyChanged(() => this.RefreshFeedCommand);
                }
            }
        }

        /// <summary>
        /// Execute refresh.
        /// </summary>
        private void RefreshFeed()
        {
            // Only queues the feed with the update service; nothing here waits for the update.
            _feedUpdateService.AddToUpdateQueue(this.FeedDetailsViewModel);
        }

        /// <summary>
        /// True, unless loading and RefreshingFeed Property are both true.
        /// </summary>
        /// <returns></returns>
        private bool CanRefreshFeed()
        {
            return !this.Loading || !this.RefreshingFeed;
        }

        public RelayCommand OpenFeedSettingsCommand
        {
            get { return _openFeedSettingsCommand; }
            set
            {
                if (_openFeedSettingsCommand != value)
                {
                    _openFeedSettingsCommand = value;
                    this.RaisePropertyChanged(() => this.OpenFeedSettingsCommand);
                }
            }
        }

        /// <summary>
        /// Open feed settings.
        /// </summary>
        private void OpenFeedSettings()
        {
            // Builds a relative URI carrying the feed id under FEED_PARAM, in the same query form
            // that OnNavigatedTo reads.
            _navigationService.Navigate(new Uri(ViewUris.FEED_SETTINGS_PAGE
                + "?" 
                + ViewUris.FEED_PARAM + "=" + this.FeedDetailsViewModel.Id,
                UriKind.Relative));
        }

        /// <summary>
        /// Feed settings can be opened once the feed has loaded.
        /// </summary>
        /// <returns></returns>
        private bool CanOpenFeedSettings()
        {
            return this.FeedDetailsViewModel != null;
        }

        public ICommand EpisodeTapCommand
        {
            get { return _episodeTapCommand; }
            set
            {
                if (_episodeTapCommand != value)
                {
                    _episodeTapCommand = value;
                    this.RaisePropertyChanged(() => this.EpisodeTapCommand);
                }
            }
        }

        public RelayCommand LoadMoreEpisodesCommand
        {
            get { return _loadMoreEpisodesCommand; }
            set
            {
                if (_loadMoreEpisodesCommand != value)
                {
                    _loadMoreEpisodesCommand = value;
                    this.RaisePropertyChanged(() => this.LoadMoreEpisodesCommand);
                }
            }
        }

        /// <summary>
        /// Play the selected episode.
        /// </summary>
        /// <param name="vm"></param>
        private void PlayEpisode(EpisodeDetailsViewModel vm)
        {
            // mark as old episode
            MarkEpisodeAsOld(vm);

            // Marking as old runs first and independently, and its outcome does not stop playback.
            // An episode that is already playing only opens the player page with the play
            // parameter set.
            if (vm.Playing)
            {
                string playerUri = ViewUris.PLAYER_PAGE;
                playerUri += "?";
                playerUri += ViewUris.PLAYER_PLAY_PARAM + "=" + true;
                _navigationService.Navigate(new Uri(playerUri, UriKind.Relative));
                return;
            }
            
            // ExecutingAction is set here and again in the audio and video methods, which clear it
            // when their service call ends.
            this.ExecutingAction = true;

            switch (vm.EpisodeContentType)
            {
                case PodcastEpisode.EpisodeType.AUDIO:
                    this.PlayAudioEpisode(vm);
                    break;
                case PodcastEpisode.EpisodeType.VIDEO:
                    this.PlayVideoEpisode(vm);
                    break;
                case PodcastEpisode.EpisodeType.OTHER:
                    // Content types other than audio and video are reported as not playable.
                    _messageService.ShowErrorMessage(
                        Localization.Localization.ERROR_UNEXPECTED,
                        Localization.Localization.ERROR_NON_PLAYABLE_TYPE);
                    break;
            }
        }

        /// <summary>
        /// Check whether the selected episode can be played.
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        private bool CanPlayEpisode(EpisodeDetailsViewModel vm)
        {
            // False for null, for types other than audio and video, and for episodes already
            // playing or queued, so the play button is disabled for these.
            if (vm == null ||
                (vm.EpisodeContentType != PodcastEpisode.EpisodeType.AUDIO 
                 && vm.EpisodeContentType != PodcastEpisode.EpisodeType.VIDEO) 
                 || vm.Playing 
                 || vm.InPlaylist)
            {
                return false;
            }
            return true;
        }

        public RelayCommand<EpisodeDetailsViewModel> DownloadEpisodeCommand
        {
            get { return _downloadEpisodeCommand; }
            set
            {
                if (_downloadEpisodeCommand != value)
                {
                    _downloadEpisodeCommand = value;
                    this.RaisePropertyChanged(() => this.DownloadEpisodeCommand);
                }
            }
        }

        /// <summary>
        /// Schedule a episode for background downloading.
        /// </summary>
        /// <param name="vm"></param>
        private void DownloadEpisode(EpisodeDetailsViewModel vm)
        {
            // ExecutingAction covers only the scheduling call and is cleared on its completion or
            // error. Unlike the other calls there is no SubscribeOn or ObserveOnDispatcher, so the
            // callbacks run on whichever thread the observable signals on.
            this.ExecutingAction = true;

            _episodeDownloadService.DownloadEpisodeOnBackground(vm.Id)
                .Subscribe(unit => {
                    // do nothing
                }, ex => 
                {
                    this.ExecutingAction = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () => { 
                    this.ExecutingAction = false;
                });
        }

        private bool CanDownloadEpisode(EpisodeDetailsViewModel vm)
        {
            return true;
        }

        /// <summary>
        /// Set episode as old, only if it was new before.
        /// </summary>
        /// <param name="vm"></param>
        private void MarkEpisodeAsOld(EpisodeDetailsViewModel vm)
        {
            // Only new episodes go to the service. The returned record refreshes the view model,
            // and completion broadcasts the episode's feed id so receivers can update their
            // new-episode count. ExecutingAction is not touched here.
            if (vm.NewEpisode)
            {
                _feedService.MarkEpisodeAsOld(vm.Id)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(episode =>
                    {
                        vm.RefreshEpisode(episode);
                    }, ex =>
                    {
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    }, () => 
                    {
                        MessengerInstance.Send<FeedNewEpisodesCountChangedMessage>(
                            new FeedNewEpisodesCountChangedMessage(vm.FeedId));
                    });
            }
        }

        private void PlayAudioEpisode(EpisodeDetailsViewModel vm)
        {
            this.ExecutingAction = true;

            // Playing is set only on completion and cleared on error. On completion the play
            // command is re-evaluated so the button follows; the null check covers completion
            // after the commands were set to null.
            _audioPlayerService.PlayNow(vm.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(unit =>
                {
                    // do nothing
                }, ex =>
                {
                    this.ExecutingAction = false;
                    vm.Playing = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    this.ExecutingAction = false;
                    vm.Playing = true;
                    if (this.PlayEpisodeCommand != null)
                    {
                        this.PlayEpisodeCommand.RaiseCanExecuteChanged();
                    }
                });
        }

        private void PlayVideoEpisode(EpisodeDetailsViewModel vm)
        {
            this.ExecutingAction = true;

            // Audio is stopped first, and the video is launched only after that completes. The
            // downloaded file path is preferred, falling back to the remote URI when no path is
            // set.
            _audioPlayerService.Stop()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(unit =>
                {
                    // do nothing
                }, ex =>
                {
                    this.ExecutingAction = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    this.ExecutingAction = false;
                    string uri = String.IsNullOrEmpty(vm.EpisodeFilePath) ? vm.EpisodeUri : vm.EpisodeFilePath;
                    LauncherHelper.PlayVideo(uri);
                });
        }

        public RelayCommand<EpisodeDetailsViewModel> PlayEpisodeCommand
        {
            get { return _playEpisodeCommand; }
            set
            {
                if (_playEpisodeCommand != value)
                {
                    _playEpisodeCommand = value;
                    this.RaisePropertyChanged(() => this.PlayEpisodeCommand);
                }
            }
        }

        public RelayCommand PinFeedToStartCommand
        {
            get { return _pinFeedToStartCommand; }
            set
            {
                if (_pinFeedToStartCommand != value)
                {
                    _pinFeedToStartCommand = value;
                    this.RaisePropertyChanged(() => this.PinFeedToStartCommand);
                }
            }
        }

        private void PinFeedToStart()
        {
            try
            {
                // The tile is created synchronously, and any exception is shown as an error
                // instead of escaping the command.
                _tileService.CreateFeedTile(_feedId);
            }
            catch (Exception ex)
            {
                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
            }
        }

        public RelayCommand<RadDataBoundListBoxItem> DownloadOnForegroundListBoxItemCommand
        {
            get { return _downloadOnForegroundListBoxItemCommand; }
            set
            {
                if (_downloadOnForegroundListBoxItemCommand != value)
                {
                    _downloadOnForegroundListBoxItemCommand = value;
                    this.RaisePropertyChanged(() => this.DownloadOnForegroundListBoxItemCommand);
                }
            }
        }

        /// <summary>
        /// Can the episode be downloaded?
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool CanDownloadForegroundListBoxItem(RadDataBoundListBoxItem item)
        {
            // False for a missing item or for content that is not an episode view model; otherwise
            // the episode's Downloadable flag decides.
            if (item == null)
            {
                return false;
            }
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            if (vm == null)
            {
                return false;
            }
            return vm.Downloadable;
        }
        
        /// <summary>
        /// Download the episode in foreground.
        /// </summary>
        /// <param name="item"></param>
        private void DownloadForegroundListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel downloadVM = item.Content as EpisodeDetailsViewModel;
            if (downloadVM == null)
            {
                return;
            }

            #region allow running tasks on locked phone screen

            // If user didn't allow the app to run when phone is locked, ask him.
            if (!_settingsService.RunOnLockedScreen &&
                _messageService.ShowOkCancelMessage(Localization.Localization.MSG_ARE_YOU_SURE, Localization.Localization.MSG_ALLOW_LOCKED_SCREEN))
            {
                // Because of the short-circuit, the prompt appears only while the setting is off.
                // Confirming stores the setting for good; cancelling leaves it off.
                _settingsService.RunOnLockedScreen = true;
                _settingsService.SaveSettings();
            }
            // we only start the download, when the app is allowed to perform background tasks on locked phone screen
            if (_settingsService.RunOnLockedScreen)
            {
                // Without permission the method ends without starting anything or showing a
                // message. With permission, EnableRunOnLockedScreen is called before the download
                // starts.
                this.ExecutingAction = true;
                _phoneInfoService.EnableRunOnLockedScreen();

                _episodeDownloadService.DownloadEpisodeOnForeground(downloadVM.Id)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(unit =>
                    {
                        // download state is handled in EpisodeDownloadStateChangedMessage handler
                        if (this.ExecutingAction)
                        {
                            // The first progress value already clears the busy flag, so the user
                            // can act on other items while the download runs.
                            this.ExecutingAction = false;
                        }
                    }, ex =>
                    {
                        // A failure records the message on the view model and re-evaluates the
                        // commands so the item's menu reflects the failed state.
                        this.ExecutingAction = false;
                        downloadVM.Downloading = false;
                        downloadVM.DownloadFailed = true;
                        downloadVM.DownloadFailMessage = ex.Message;

                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        this.RaiseCommandCanExecuteChanged();
                    }, () =>
                    {
                        // Completion resets the failure fields and the Downloading flag, then
                        // re-evaluates the commands.
                        this.ExecutingAction = false;
                        downloadVM.Downloading = false;
                        downloadVM.DownloadFailed = false;
                        downloadVM.DownloadFailMessage = "";
                        this.RaiseCommandCanExecuteChanged();
                    });
            }

            #endregion
        }

        /// <summary>
        /// The episode can be add to play list only if it isn't playing or already in playlist.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool CanAddToPlaylistListBoxItem(RadDataBoundListBoxItem item)
        {
            if (item == null)
            {
                return false;
            }
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            if (vm == null || vm.Playing || vm.InPlaylist)
            {
                return false;
            }
            return true;
        }

        private void AddToPlaylistListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel playVM = item.Content as EpisodeDetailsViewModel;
            if (playVM == null)
            {
                return;
            }

            // mark episode as old first
            MarkEpisodeAsOld(playVM);

            // The episode is marked old before it is queued, as PlayEpisode does.
            this.ExecutingAction = true;

            _audioPlayerService.AddToPlaylist(playVM.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(unit => {}, 
                ex =>
                {
                    this.ExecutingAction = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    this.RaiseCommandCanExecuteChanged();
                }, () =>
                {
                    this.ExecutingAction = false;
                    // InPlaylist is set locally on success, so CanAddToPlaylistListBoxItem turns
                    // false without waiting for a player message.
                    playVM.InPlaylist = true;
                    this.RaiseCommandCanExecuteChanged();
                });
        }

        private bool CanMarkAsNewListBoxItem(RadDataBoundListBoxItem item)
        {
            if (item == null)
            {
                return false;
            }
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            // Mirror of CanMarkAsOldListBoxItem, so for an episode view model exactly one of the
            // two mark commands is available.
            if (vm == null || vm.NewEpisode)
            {
                return false;
            }
            return true;
        }

        private void MarkAsNewListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel markVM = item.Content as EpisodeDetailsViewModel;
            if (markVM == null)
            {
                return;
            }

            this.ExecutingAction = true;

            // Same flow as MarkEpisodeAsOld, but with the busy flag and a command re-check, since
            // NewEpisode decides which mark command is offered. The count message goes out on
            // Messenger.Default.
            _feedService.MarkEpisodeAsNew(markVM.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(episode =>
                {
                    markVM.RefreshEpisode(episode);
                }, ex =>
                    {
                        this.ExecutingAction = false;
                        _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                    }, () =>
                    {
                        this.ExecutingAction = false;
                        Messenger.Default.Send<FeedNewEpisodesCountChangedMessage>(
                            new FeedNewEpisodesCountChangedMessage(markVM.FeedId));
                        this.RaiseCommandCanExecuteChanged();
                    });
        }

        private bool CanMarkAsOldListBoxItem(RadDataBoundListBoxItem item)
        {
            if (item == null)
            {
                return false;
            }
            EpisodeDetailsViewModel vm = item.Content as EpisodeDetailsViewModel;
            if (vm == null || !vm.NewEpisode)
            {
                return false;
            }
            return true;
        }

        private void MarkAsOldListBoxItem(RadDataBoundListBoxItem item)
        {
            EpisodeDetailsViewModel markVM = item.Content as EpisodeDetailsViewModel;
            if (markVM == null)
            {
                return;
            }

            this.ExecutingAction = true;

            // Unlike MarkEpisodeAsOld, this always calls the service, because
            // CanMarkAsOldListBoxItem already limits it to new episodes.
            _feedService.MarkEpisodeAsOld(markVM.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(episode =>
                {
                    markVM.RefreshEpisode(episode);
                }, ex =>
                {
                    this.ExecutingAction = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    this.ExecutingAction = false;
                    Messenger.Default.Send<FeedNewEpisodesCountChangedMessage>(
                        new FeedNewEpisodesCountChangedMessage(markVM.FeedId));
                    this.RaiseCommandCanExecuteChanged();
                });
        }

        public RelayCommand<RadDataBoundListBoxItem> AddToPlaylistListBoxItemCommand
        {
            get { return _addToPlaylistListBoxItemCommand; }
            set
            {
                if (_addToPlaylistListBoxItemCommand != value)
                {
                    _addToPlaylistListBoxItemCommand = value;
                    this.RaisePropertyChanged(() => this.AddToPlaylistListBoxItemCommand);
                }
            }
        }

        public RelayCommand<RadDataBoundListBoxItem> MarkAsNewListBoxItemCommand
        {
            get { return _markAsNewListBoxItemCommand; }
            set
            {
                if (_markAsNewListBoxItemCommand != value)
                {
                    _markAsNewListBoxItemCommand = value;
                    this.RaisePropertyChanged(() => this.MarkAsNewListBoxItemCommand);
                }
            }
        }

        public RelayCommand<RadDataBoundListBoxItem> MarkAsOldListBoxItemCommand
        {
            get { return _markAsOldListBoxItemCommand; }
            set
            {
                if (_markAsOldListBoxItemCommand != value)
                {
                    _markAsOldListBoxItemCommand = value;
                    this.RaisePropertyChanged(() => this.MarkAsOldListBoxItemCommand);
                }
            }
        }

        #endregion

        private void RaiseCommandCanExecuteChanged()
        {
            // The null test on this one command stands for "commands exist": it is set in
            // OnNavigatedTo and cleared in OnRemovedFromJournal, so nothing is raised before the
            // first navigation or after the page leaves the back stack. The raises are posted
            // through SmartDispatcher so the view reads the commands on the UI thread.
            if (this.DownloadOnForegroundListBoxItemCommand != null)
            {
                SmartDispatcher.BeginInvoke(() =>
                {
                    PlayEpisodeCommand.RaiseCanExecuteChanged();
                    DownloadEpisodeCommand.RaiseCanExecuteChanged();
                    DownloadOnForegroundListBoxItemCommand.RaiseCanExecuteChanged();
                    AddToPlaylistListBoxItemCommand.RaiseCanExecuteChanged();
                    MarkAsNewListBoxItemCommand.RaiseCanExecuteChanged();
                    MarkAsOldListBoxItemCommand.RaiseCanExecuteChanged();
                });
            }
        }
    }
}

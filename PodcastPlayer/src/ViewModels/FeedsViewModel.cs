/*
 * Backs the main feed screen by loading every subscribed feed into one observable collection and
 * exposing three sorted, filtered views of it: audio, video, and feeds whose type is unknown or
 * still being detected. The constructor registers messenger handlers that keep the collection in
 * step when a feed is added or changed, when its new-episode count changes, or when the global
 * update state flips. Each of these fetches data on a background scheduler and applies it on the
 * dispatcher. The LoadingFeeds flag is held while the full list loads, and it gates most commands
 * through their can-execute checks. OnNavigatedTo does the full load once, then only resyncs
 * refresh flags on later visits and consumes deep-link parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Tasks;
using PodcastPlayer.Common;
using PodcastPlayer.Common.SmartDispatcher;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Telerik.Windows.Controls;

namespace PodcastPlayer.ViewModels
{
    /// <summary>
    /// Changes to Feeds are routed back to the dispatcher through ObserveOnDispatcher or
    /// SmartDispatcher, because the collection views bound to the UI observe that collection.
    /// </summary>
    public class FeedsViewModel : MyViewModelBase
    {
        /// <summary>
        /// Reused for every BuyCommand execution; Show opens the store detail page of the running
        /// app.
        /// </summary>
        private MarketplaceDetailTask _marketPlaceDetailTask = new MarketplaceDetailTask();
        /// <summary>
        /// Set on the first OnNavigatedTo so the full list loads only once per view model instance.
        /// </summary>
        private bool _initialLoadDone = false;
        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        private IPhoneInfoService _phoneInfoService;
        private IFeedUpdateService _feedUpdateService;
        private ITileService _tileService;
        private ISettingsService _settingsService;

        /// <summary>
        /// Order matters here. The commands must exist before anything sets LoadingFeeds, because
        /// its setter calls RaiseCanExecuteChanged on them. Feeds must exist before the views take
        /// it as their Source.
        /// </summary>
        public FeedsViewModel(IMessageService messageService, IFeedService feedService, INavigationService navigationService,IPhoneInfoService phoneInfoService, IFeedUpdateService feedUpdateService, ITileService tileService, ISettingsService settingsService)
        {
            _messageService = messageService;
            _feedService = feedService;
            this._navigationService = navigationService;
            this._phoneInfoService = phoneInfoService;
            this._feedUpdateService = feedUpdateService;
            this._tileService = tileService;
            this._settingsService = settingsService;

            #region messages
            // Handlers run synchronously on whichever thread sends the message, so those touching
            // the UI go through the dispatcher.
            MessengerInstance.Register<FeedAddedMessage>(this, HandleFeedAddedEvent);
            MessengerInstance.Register<FeedChangedMessage>(this, HandleFeedChangedEvent);
            MessengerInstance.Register<FeedNewEpisodesCountChangedMessage>(this, HandleFeedNewEpisodesCountChanged);
            MessengerInstance.Register<FeedUpdateStateChangedMessage>(this, HandleFeedUpdateStateChangedMessage);
            #endregion messages

            #region commands
            // Most predicates depend only on LoadingFeeds, and RaiseCommandsChanged re-queries
            // them whenever that flag is set.
            GetFeedsCommand = new RelayCommand(GetFeeds, () => !LoadingFeeds);
            AddFeedCommand = new RelayCommand(OpenAddFeedPage, () => !LoadingFeeds);
            // The list-item commands receive the container item; its Content is expected to be a
            // FeedDetailsViewModel.
            DeleteFeedListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(DeleteFeedListBoxItem, CanDeleteFeedListBoxItem);
            RefreshFeedsCommand = new RelayCommand(RefreshFeeds, CanRefreshFeeds);
            RefreshFeedListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(RefreshFeedListBoxItem, CanRefreshFeedListBoxItem);
            MarkAllOldFeedListBoxItemCommand = new RelayCommand<RadDataBoundListBoxItem>(MarkAllOldFeedListBoxItem, CanMarkAllOldFeedListBoxItem);
            ReorderFeedsCommand = new RelayCommand(OpenReorderFeedsPage, CanOpenReorderFeedsPage);
            // Commands created without a predicate can always execute, regardless of LoadingFeeds.
            ItemTapCommand = new RelayCommand<ListBoxItemTapEventArgs>(ItemTap);
            BuyCommand = new RelayCommand(BuyWPodder);
            DownloadsCommand = new RelayCommand(OpenDownloadsPage, CanOpenDownloadsPage);
            PlayerCommand = new RelayCommand(OpenPlayerPage, CanOpenPlayerPage);
            SettingsCommand = new RelayCommand(OpenSettingsPage, CanOpenSettingsPage);
            ImportExportCommand = new RelayCommand(OpenImportExport, CanOpenImportExport);
            PinToStartCommand = new RelayCommand(PinToStart);
            AboutCommand = new RelayCommand(OpenAbout);
            #endregion commands

            // One backing collection is shared by all three views, so an insert or remove here
            // updates every tab at once.
            Feeds = new System.Collections.ObjectModel.ObservableCollection<FeedDetailsViewModel>();
            // This class sets the trial flag only here; it is not re-read later.
            this.IsTrialVersion = _phoneInfoService.IsTrial();

            //sort Description definieren
            SortDescription sortByFavouriteIndex = new SortDescription("FavouriteIndex", ListSortDirection.Ascending);
            SortDescription sortByTitle = new SortDescription("Title", ListSortDirection.Ascending);

            //die CollectionView Source übergeben und die entsprechende Collection Source übergeben
            AudioFeedsView = new CollectionViewSource();
            // Setting Source creates View, so SortDescriptions and Filter can only be attached
            // after this line.
            AudioFeedsView.Source = Feeds;
            AudioFeedsView.View.SortDescriptions.Add(sortByFavouriteIndex);
            AudioFeedsView.View.SortDescriptions.Add(sortByTitle);
            // Only feeds whose FeedType is AUDIO pass the filter; items that aren't
            // FeedDetailsViewModel are dropped.
            AudioFeedsView.View.Filter = delegate(object item)
            {
                if (item == null || !(item is FeedDetailsViewModel)) { return false; }
                FeedDetailsViewModel feedItem = (FeedDetailsViewModel)item;
                if (feedItem.FeedType == PodcastFeed.PodcastFeedType.AUDIO)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            VideoFeedsView = new CollectionViewSource();
            VideoFeedsView.Source = Feeds;
            VideoFeedsView.View.SortDescriptions.Add(sortByFavouriteIndex);
            VideoFeedsView.View.SortDescriptions.Add(sortByTitle);
            // Same filter shape as the audio view, but only VIDEO passes.
            VideoFeedsView.View.Filter = delegate(object item)
            {
                if (item == null || !(item is FeedDetailsViewModel)) { return false; }
                FeedDetailsViewModel feedItem = (FeedDetailsViewModel)item;
                if (feedItem.FeedType == PodcastFeed.PodcastFeedType.VIDEO)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            OtherFeedsView = new CollectionViewSource();
            OtherFeedsView.Source = Feeds;
            OtherFeedsView.View.SortDescriptions.Add(sortByFavouriteIndex);
            OtherFeedsView.View.SortDescriptions.Add(sortByTitle);
            // OTHER and UNKNOWN pass, so a newly added feed whose type is still
            // being detected appears in this tab.
            OtherFeedsView.View.Filter = delegate(object item)
            {
                if (item == null || !(item is FeedDetailsViewModel)) { return true; }
                FeedDetailsViewModel feedItem = (FeedDetailsViewModel)item;
                if (feedItem.FeedType == PodcastFeed.PodcastFeedType.OTHER || feedItem.FeedType == PodcastFeed.PodcastFeedType.UNKNOWN)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };


        }


        /// <summary>
        /// Later visits only resync each item's Refreshing flag, because updates may have started
        /// or finished while another page was shown.
        /// </summary>
        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);

            if (!_initialLoadDone)
            {
                _initialLoadDone = true;
                GetFeeds();
            }
            else
            {
                //refresh state of feeds
                InitFeedsRefresh();
            }

            string feedIdParam;
            if (navigationArgs.TryGetValue(ViewUris.FEED_PARAM, out feedIdParam))
            {
                // The key is removed so this dictionary no longer carries the parameter when it is
                // read again.
                navigationArgs.Remove(ViewUris.FEED_PARAM);

                // Convert.ToInt32 throws FormatException on non-numeric text and yields 0 for
                // null.
                int feedId = Convert.ToInt32(feedIdParam);
                OpenFeedPage(feedId);
            }

            string episodeIdParam;
            // If a now-playing episode parameter is present, the player page opens once the key
            // has been removed.
            if (navigationArgs.TryGetValue(ViewUris.NOW_PLAYING_EPISODE_PARAM, out episodeIdParam))
            {
                navigationArgs.Remove(ViewUris.NOW_PLAYING_EPISODE_PARAM);

                int episodeId = Convert.ToInt32(episodeIdParam);

                OpenPlayerPage();
            }
        }


        /// <summary>
        /// The new feed is fetched by id off the UI thread, inserted at index 0 on the dispatcher,
        /// and queued for update. Its list position is irrelevant for display because every view
        /// sorts it.
        /// </summary>
        public void HandleFeedAddedEvent(FeedAddedMessage message)
        {
            int newFeedId = message.Content;
            _feedService.GetFeed(newFeedId)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(feed =>
                    {
                        //add feed to top of the feeds list
                        FeedDetailsViewModel detailsViewModel = new FeedDetailsViewModel(feed);
                        Feeds.Insert(0, detailsViewModel);
                        //refresh the new Feed (no matter if it was added by user or import)
                        _feedUpdateService.AddToUpdateQueue(detailsViewModel);
                    },
                        ex => { _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message); });
        }

        /// <summary>
        /// A Content of 0 means the whole list changed, for example after an import, so everything
        /// is reloaded instead of fetching a single feed.
        /// </summary>
        public void HandleFeedChangedEvent(FeedChangedMessage message)
        {
            int feedId = message.Content;

            if (feedId == 0)
            {
                //we have to refresh the total feeds list (result of import)
                GetFeeds();
                return;
            }

            // The existing item is replaced rather than mutated: a fresh FeedDetailsViewModel gets
            // its count and refreshing state looked up separately, as in GetFeeds. The replacement
            // makes the views filter and sort it anew, for example when its FeedType or
            // FavouriteIndex changed. Ids not present in Feeds are ignored.
            _feedService.GetFeed(feedId)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(feed =>
                    {
                        //get the feedDetailsViewModel
                        FeedDetailsViewModel detailsViewModel = Feeds.Where(feedVM => feedVM.Id == feedId).FirstOrDefault();
                        if (detailsViewModel != null)
                        {
                            //remove the old one and add it again
                            int listIndex = Feeds.IndexOf(detailsViewModel);
                            FeedDetailsViewModel newDetailsViewModel = new FeedDetailsViewModel(feed);
                            newDetailsViewModel.NewEpisodeCount = _feedService.GetFeedNewEpisodesCount(feedId);
                            newDetailsViewModel.Refreshing = _feedUpdateService.IsUpdating(feedId);
                            // Inserting before removing keeps listIndex valid. If the old item is
                            // at 3, the new one goes to 3, the old one shifts to 4 and is then
                            // removed by reference.
                            Feeds.Insert(listIndex, newDetailsViewModel);
                            Feeds.Remove(detailsViewModel);
                        }
                    },
                        ex => { _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message); });
        }

        /// <summary>
        /// The count is re-read from the service, then both the feed's own tile and the main tile
        /// are updated to match.
        /// </summary>
        public void HandleFeedNewEpisodesCountChanged(FeedNewEpisodesCountChangedMessage message)
        {
            int feedId = message.Content;

            SmartDispatcher.BeginInvoke(() =>
            {
                // A feed not listed, as while the list reloads, gets its count from the reload.
                FeedDetailsViewModel detailsViewModel = Feeds.Where(feedVM => feedVM.Id == feedId).FirstOrDefault();
                if (detailsViewModel != null)
                    detailsViewModel.NewEpisodeCount = _feedService.GetFeedNewEpisodesCount(feedId);
            });

            _tileService.UpdateFeedTileNewCount(feedId);
            _tileService.UpdateMainTileNewCount();
        }


        /// <summary>
        /// RefreshRunning is set through SmartDispatcher so its PropertyChanged is raised on the UI
        /// thread whichever thread sent the message.
        /// </summary>
        public void HandleFeedUpdateStateChangedMessage(FeedUpdateStateChangedMessage message)
        {
            bool refreshState = message.Content;

            SmartDispatcher.BeginInvoke(() =>
                {
                    RefreshRunning = refreshState;
                });
        }


        private bool _loadingFeeds;
        /// <summary>
        /// The setter raises the change even when the value is the same, and it re-queries every
        /// listed command, so it must not run before the constructor creates them.
        /// </summary>
        public bool LoadingFeeds
        {
            get { return _loadingFeeds; }
            set
            {
                _loadingFeeds = value;
                RaisePropertyChanged(() => LoadingFeeds);
                RaiseCommandsChanged();
            }
        }

        private bool _isTrialVersion;
        public bool IsTrialVersion
        {
            get { return _isTrialVersion; }
            set
            {
                _isTrialVersion = value;
                RaisePropertyChanged(() => IsTrialVersion);
            }
        }

        private bool _refreshRunning = false;
        /// <summary>
        /// The change is raised only on a real transition, so repeated identical update-state
        /// messages cause no UI work.
        /// </summary>
        public bool RefreshRunning
        {
            get
            {
                return _refreshRunning;
            }
            set
            {
                if (_refreshRunning != value)
                {
                    _refreshRunning = value;
                    RaisePropertyChanged(() => RefreshRunning);
                }
            }
        }

        /// <summary>
        /// The collection instance is fixed after construction; the views hold it as their Source,
        /// so it must be cleared rather than replaced.
        /// </summary>
        public ObservableCollection<FeedDetailsViewModel> Feeds
        {
            get;
            private set;
        }

        public CollectionViewSource AudioFeedsView
        {
            get;
            private set;
        }

        public CollectionViewSource VideoFeedsView
        {
            get;
            private set;
        }

        public CollectionViewSource OtherFeedsView
        {
            get;
            private set;
        }

        /// <summary>
        /// Raises a change on every set, even when the index is the same.
        /// </summary>
        private int _selectedPivotIndex;
        public int SelectedPivotIndex
        {
            get { return _selectedPivotIndex; }
            set
            {
                _selectedPivotIndex = value;
                RaisePropertyChanged(() => SelectedPivotIndex);
            }
        }
        
        /// <summary>
        /// The list is cleared synchronously, then all feeds are fetched off the UI thread. Each
        /// batch is prepended item by item, so A, B, C are stored as C, B, A, which doesn't matter
        /// because the views sort. Both the error path and completion clear LoadingFeeds through
        /// SmartDispatcher.
        /// </summary>
        private void GetFeeds()
        {
            LoadingFeeds = true;
            Feeds.Clear();
            _feedService.GetFeeds()
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(feedList =>
                    {
                        List<FeedDetailsViewModel> loadedFeeds = feedList.Select(feed => new FeedDetailsViewModel(feed)).ToList();
                        
                        foreach (FeedDetailsViewModel vm in loadedFeeds)
                        {
                            // Refreshing and NewEpisodeCount come from the services, so reloaded
                            // items reflect updates already in progress.
                            vm.Refreshing = _feedUpdateService.IsUpdating(vm.Id);
                            vm.NewEpisodeCount = _feedService.GetFeedNewEpisodesCount(vm.Id);
                            Feeds.Insert(0, vm);
                        }
                    },
                        ex =>
                        {
                            SmartDispatcher.BeginInvoke(() =>
                            {
                                LoadingFeeds = false;
                                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                            });
                            
                        },
                        () =>
                        {
                            SmartDispatcher.BeginInvoke(() =>
                            {
                                LoadingFeeds = false;
                            });

                            //Show Messagebox to refresh all Feeds upon program update
                            if (!App.WPODDER_VERSION.Equals(_settingsService.LastRunVersion))
                            {
                                _settingsService.LastRunVersion = App.WPODDER_VERSION;
                                _settingsService.SaveSettings();

                                // Count is checked first, so with no feeds nothing is asked.
                                // Confirming queues every loaded feed for update.
                                if (this.Feeds.Count > 0 && _messageService.ShowOkCancelMessage(Localization.Localization.TXT_NEW_VERSION, Localization.Localization.MSG_NEW_VERSION_REFRESH))
                                {
                                    foreach (FeedDetailsViewModel vm in this.Feeds)
                                    {
                                        _feedUpdateService.AddToUpdateQueue(vm);
                                    }
                                }
                            }

                    });


        }

        /// <summary>
        /// Only the Refreshing flags are synced here; titles, counts and membership come from the
        /// messenger handlers.
        /// </summary>
        private void InitFeedsRefresh()
        {
            //get right refreshing state for all feeds
            foreach (FeedDetailsViewModel vm in this.Feeds)
            {
                vm.Refreshing = _feedUpdateService.IsUpdating(vm.Id);
            }
        }

        /// <summary>
        /// Navigation happens only when App.CheckTrial() returns true. The feed, reorder,
        /// downloads, player and settings pages share this gate; import/export and about do not.
        /// </summary>
        private void OpenAddFeedPage()
        {
            if (App.CheckTrial())
            {
                this._navigationService.Navigate(new Uri(ViewUris.ADD_FEED_PAGE, UriKind.Relative));
            }
        }

        private void OpenFeedPage(int feedId)
        {
            if (App.CheckTrial())
            {
                // For feed id 42 this builds FEED_PAGE + "?" + FEED_PARAM + "=42", using the same
                // parameter name that OnNavigatedTo reads.
                this._navigationService.Navigate(new Uri(ViewUris.FEED_PAGE + "?" + ViewUris.FEED_PARAM + "=" + feedId, UriKind.Relative));
            }
        }
        
        /// <summary>
        /// Like the other page commands, this is blocked only while the full list is loading.
        /// </summary>
        private bool CanOpenReorderFeedsPage()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void OpenReorderFeedsPage()
        {
            if (App.CheckTrial())
            {
                this._navigationService.Navigate(new Uri(ViewUris.FEEDS_REORDER_PAGE, UriKind.Relative));
            }
        }

        private bool CanOpenDownloadsPage()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void OpenDownloadsPage()
        {
            if (App.CheckTrial())
            {
                this._navigationService.Navigate(new Uri(ViewUris.DOWNLOADS_PAGE, UriKind.Relative));
            }
        }

        private bool CanOpenPlayerPage()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void OpenPlayerPage()
        {
            if (App.CheckTrial())
            {
                this._navigationService.Navigate(new Uri(ViewUris.PLAYER_PAGE, UriKind.Relative));
            }
        }

        private bool CanOpenSettingsPage()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void OpenSettingsPage()
        {
            if (App.CheckTrial())
            {
                this._navigationService.Navigate(new Uri(ViewUris.SETTINGS_PAGE, UriKind.Relative));
            }
        }

        private bool CanOpenImportExport()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Import/export has no trial gate, only the LoadingFeeds check in its predicate.
        /// </summary>
        private void OpenImportExport()
        {
            this._navigationService.Navigate(new Uri(ViewUris.IMPORT_EXPORT_PAGE, UriKind.Relative)); 
        }

        private void OpenAbout()
        {
            this._navigationService.Navigate(new Uri(ViewUris.ABOUT_PAGE, UriKind.Relative));
        }

        /// <summary>
        /// Bulk refresh is blocked while the list is loading, since Feeds is incomplete then.
        /// </summary>
        private bool CanRefreshFeeds()
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void RefreshFeeds()
        {
            // Only feeds not already refreshing are queued, so a second tap during updates does
            // not queue them twice.
            foreach (FeedDetailsViewModel vm in Feeds.Where(vm => vm.Refreshing == false))
            {
                _feedUpdateService.AddToUpdateQueue(vm);
            }
        }



        #region RadDataBoundListBoxItem Commands

        /// <summary>
        /// A null parameter disables the command. Otherwise the result depends on the item's own
        /// Refreshing flag, not on LoadingFeeds.
        /// </summary>
        private bool CanRefreshFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            if (item == null) { return false; }

        	   var refreshVM = item.Content as FeedDetailsViewModel;

            return CanRefreshFeed(refreshVM);
        }

        private void RefreshFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            var refreshVM = item.Content as FeedDetailsViewModel;

            RefreshFeed(refreshVM);
        }

        private bool CanRefreshFeed(FeedDetailsViewModel refreshVM)
        {
            return (refreshVM.Refreshing == false);
        }

        private void RefreshFeed(FeedDetailsViewModel refreshVM)
        {
            // Refreshing is rechecked because Execute can be called without CanExecute being
            // consulted first.
            if (refreshVM.Refreshing) { return; }

            _feedUpdateService.AddToUpdateQueue(refreshVM);

        }

        /// <summary>
        /// The item is ignored; only LoadingFeeds decides.
        /// </summary>
        private bool CanDeleteFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void DeleteFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            var deleteVM = item.Content as FeedDetailsViewModel;

            DeleteFeed(deleteVM); 
        }

        /// <summary>
        /// The user confirms with the feed title as the caption. Deleting stays true while the
        /// removal runs off the UI thread and is reset on the dispatcher in both outcomes. The item
        /// leaves Feeds only if the service reports true; otherwise a delete error is shown and the
        /// item stays.
        /// </summary>
        private void DeleteFeed(FeedDetailsViewModel deleteVM)
        {
            if (_messageService.ShowOkCancelMessage(deleteVM.Title, Localization.Localization.MSG_DELETE_FEED))
            {
                deleteVM.Deleting = true;

                _feedService.RemoveFeed(deleteVM.Id)
                        .SubscribeOn(Scheduler.Default)
                        .ObserveOnDispatcher()
                        .Subscribe(deleteResult =>
                                   {
                                       if (deleteResult)
                                       {
                                           Feeds.Remove(deleteVM);
                                           deleteVM.Deleting = false;
                                       }
                                       else
                                       {
                                           _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED,
                                                                            Localization.Localization.ERROR_DELETE);
                                           deleteVM.Deleting = false;
                                       }

                                   },
                                   ex =>
                                   {
                                       _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                                       deleteVM.Deleting = false;
                                   });
            }

        }


        #endregion

        //ItemTap == click
        private void ItemTap(ListBoxItemTapEventArgs e)
        {
            // The tapped container's DataContext is used, and taps on anything that isn't a
            // FeedDetailsViewModel are ignored.
            var feedItem = e.Item.DataContext as FeedDetailsViewModel;

            if (feedItem != null)
            {
                this.OpenFeedPage(feedItem.Id);
            }
        }


        #region Feed Details Commands

        /// <summary>
        /// The item is ignored; marking is blocked only while the list loads.
        /// </summary>
        private bool CanMarkAllOldFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            if (LoadingFeeds)
            {
                return false;
            }

            return true;
        }

        private void MarkAllOldFeedListBoxItem(RadDataBoundListBoxItem item)
        {
            var feedVM = item.Content as FeedDetailsViewModel;

            MarkAllEpisodesOld(feedVM);
        }

        /// <summary>
        /// The count is re-read from the service after each emitted value. On completion a
        /// FeedNewEpisodesCountChangedMessage goes to the default messenger, so any page listening
        /// for that feed, such as an episode list, can update its own count.
        /// </summary>
        private void MarkAllEpisodesOld(FeedDetailsViewModel feedVM)
        {
            _feedService.MarkAllFeedEpisodesOld(feedVM.Id)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(feed =>
                               {
                                   feedVM.NewEpisodeCount = _feedService.GetFeedNewEpisodesCount(feedVM.Id);
                               },
                        ex => { _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message); },
                        () =>
                        {
                            //send new value to the feeds page
                            Messenger.Default.Send<FeedNewEpisodesCountChangedMessage>(new FeedNewEpisodesCountChangedMessage(feedVM.Id));
                        });
        }

        /// <summary>
        /// The task instance in _marketPlaceDetailTask is shared across calls.
        /// </summary>
        private void BuyWPodder()
        {
            _marketPlaceDetailTask.Show();
        }

        /// <summary>
        /// add a SecondTile to this application
        /// </summary>
        private void PinToStart()
        {
            // Tile creation errors are shown as an error message instead of escaping the command.
            try
            {
                _tileService.CreateMainTile();
            }
            catch (Exception ex)
            {
                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Called from the LoadingFeeds setter so bound controls re-query CanExecute for the
        /// commands listed here.
        /// </summary>
        private void RaiseCommandsChanged()
        {
            GetFeedsCommand.RaiseCanExecuteChanged();
            AddFeedCommand.RaiseCanExecuteChanged();
            RefreshFeedsCommand.RaiseCanExecuteChanged();
            ReorderFeedsCommand.RaiseCanExecuteChanged();
            RefreshFeedListBoxItemCommand.RaiseCanExecuteChanged();
            DeleteFeedListBoxItemCommand.RaiseCanExecuteChanged();
            MarkAllOldFeedListBoxItemCommand.RaiseCanExecuteChanged();
            BuyCommand.RaiseCanExecuteChanged();
            DownloadsCommand.RaiseCanExecuteChanged();
            SettingsCommand.RaiseCanExecuteChanged();
            ImportExportCommand.RaiseCanExecuteChanged();
            PlayerCommand.RaiseCanExecuteChanged();
            PinToStartCommand.RaiseCanExecuteChanged();
        }


        #region Feeds Commands


        /// <summary>
        /// These command properties have public setters, but this class assigns them only in the
        /// constructor.
        /// </summary>
        public RelayCommand GetFeedsCommand 
        { get; set; }
        public RelayCommand AddFeedCommand 
        { get; set; }
        public RelayCommand RefreshFeedsCommand 
        { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> DeleteFeedListBoxItemCommand
        { get; set; }
        public RelayCommand ReorderFeedsCommand 
        { get; set; }

        public RelayCommand<ListBoxItemTapEventArgs> ItemTapCommand
        { get; set; }

        #endregion

        #region Feed Details Commands
        /// <summary>
        /// Both detail commands take the list box item as their parameter, and both are re-queried
        /// by RaiseCommandsChanged.
        /// </summary>
        public RelayCommand<RadDataBoundListBoxItem> RefreshFeedListBoxItemCommand
        { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> MarkAllOldFeedListBoxItemCommand
        { get; set; }
        #endregion

        #region HamburgerMenu Commands
        /// <summary>
        /// Together with the other menu commands, this is bound from the page; all except Buy,
        /// PinToStart and About are blocked while loading.
        /// </summary>
        public RelayCommand BuyCommand
        { get; set; }
        public RelayCommand DownloadsCommand
        { get; set; }
        public RelayCommand SettingsCommand
        { get; set; }
        public RelayCommand ImportExportCommand
        { get; set; }
        public RelayCommand PlayerCommand
        { get; set; }
        public RelayCommand PinToStartCommand
        { get; set; }
        public RelayCommand AboutCommand
        { get; set; }


        #endregion
    }
}

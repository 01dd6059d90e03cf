/*
 * Turns the user's search text into either a direct subscription or a directory search. When
 * SearchCommand runs, text that parses as an absolute URI goes straight to the feed service as a
 * new feed, and the page navigates back once that add completes. Any other text goes to the
 * gPodder search, whose results are wrapped in view models, marked when a feed with that URL is
 * already stored, and placed in SearchResults. Picking a result that is not yet subscribed asks
 * for confirmation and then adds it. Each call subscribes on a background scheduler and observes
 * on the dispatcher, so bound properties change on the UI thread, and FeedAddedMessage announces
 * every new feed id.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;

namespace PodcastPlayer.ViewModels
{
    public class SearchFeedsViewModel : MyViewModelBase   
    {
        #region Private fields

        private GPodderService _gpodderService;
        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        /// <summary>
        /// True while a directory search runs; CanDoSearch reads it to keep SearchCommand disabled
        /// until the search ends.
        /// </summary>
        private bool _searchingFeeds;
        private string _searchText;
        private GPodderFeedDetailsViewModel _selectedSearchResult;
        private bool _noResults;
        /// <summary>
        /// True from the start of an add until that add completes or fails.
        /// </summary>
        private bool _addingFeed;

        #endregion

        #region Constructor

        public SearchFeedsViewModel(GPodderService gpodderService, IMessageService messageService, IFeedService feedService, INavigationService navigationService) 
        {
            _gpodderService = gpodderService;
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            SearchResults = new ObservableCollection<GPodderFeedDetailsViewModel>();
            SearchCommand = new RelayCommand(DoSearch, CanDoSearch);
        }

        #endregion

        #region Public properties

        public bool SearchingFeeds
        { 
            get
            {
                return _searchingFeeds;
            }
            set
            {
                _searchingFeeds = value;
                RaisePropertyChanged(() => SearchingFeeds);
                // Re-queries CanDoSearch so the command is disabled while a search runs and
                // enabled again when it ends.
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                _searchText = value;
                RaisePropertyChanged(() => SearchText);
                // A change can turn empty text into usable text or back, so the command's enabled
                // state is re-evaluated.
                SearchCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<GPodderFeedDetailsViewModel> SearchResults { get; private set; } 

        public GPodderFeedDetailsViewModel SelectedSearchResult
        {
            get { return _selectedSearchResult; }
            set
            {
                _selectedSearchResult = value;
                RaisePropertyChanged(() => SelectedSearchResult);
                // Selecting an entry acts as an add request; entries already marked InMyFeeds stay
                // selected and nothing else happens.
                if (_selectedSearchResult != null && !SelectedSearchResult.InMyFeeds)
                {
                    AddFeed(SelectedSearchResult);
                    // Clearing the selection re-enters this setter with null, which only raises
                    // the change, so the same entry can be picked again later.
                    SelectedSearchResult = null;
                }
            }
        }

        public bool NoResults
        {
            get { return _noResults; }
            set
            {
                _noResults = value;
                RaisePropertyChanged(() => NoResults);
            }
        }

        public bool AddingFeed
        {
            get { return _addingFeed; }
            set
            {
                _addingFeed = value;
                RaisePropertyChanged(() => AddingFeed);
            }
        }

        #endregion

        #region Private methods

        private void DoSearch()
        {
            Uri resultAsUri;

            // Text with a scheme and host parses as absolute and is added directly, using the text
            // as both URL and title with an empty image URL; a plain word such as "science" fails
            // to parse and falls through to the directory search.
            if (Uri.TryCreate(SearchText, UriKind.Absolute, out resultAsUri))
            {
                AddingFeed = true;
                bool added = false;
                _feedService.AddFeed(SearchText, SearchText, "")
                            .SubscribeOn(Scheduler.Default)
                            .ObserveOnDispatcher()
                            .Subscribe(addResult =>
                            {
                                if (addResult != null)
                                {
                                    // Other view models learn of the new feed through the
                                    // messenger; leaving the page is left to the completion
                                    // handler.
                                    MessengerInstance.Send(new FeedAddedMessage(addResult.Id));
                                    added = true;
                                    return;
                                }
                                
                                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, Localization.Localization.MSG_ADD_FAILED);
                            }, 
                            ex =>
                                {
                                    AddingFeed = false;
                                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                                }, 
                            () =>
                                {
                                    AddingFeed = false;
                                    // Navigation back happens only in the completion handler, so
                                    // it runs only after the feed was added without an error.
                                    if (added)
                                        _navigationService.GoBack();
                                });
                return;
            }

            // Disables SearchCommand until the search completes or fails.
            SearchingFeeds = true;
            _gpodderService.SearchFeeds(SearchText).SubscribeOn(Scheduler.Default)
                         .ObserveOnDispatcher()
                         .Subscribe(allResults =>
                            { 
                                // Each result batch replaces the previous list rather than
                                // appending to it.
                                NoResults = false;
                                SearchResults.Clear();
                                foreach (var gPodderFeed in allResults)
                                {
                                    var vm = new GPodderFeedDetailsViewModel(gPodderFeed);
                                    // A URL that is already stored marks the entry as subscribed,
                                    // so selecting it will not add the feed a second time.
                                    if (_feedService.FeedWithUriExists(gPodderFeed.Url))
                                    {
                                        vm.InMyFeeds = true;
                                    }
                                    SearchResults.Add(vm);
                                }
                                // An empty result set raises NoResults, flagging the empty state
                                // instead of leaving only an empty list.
                                if (SearchResults.Count == 0)
                                {
                                    NoResults = true;
                                }
                            }, 
                            ex => 
                                {
                                    // On failure the earlier results stay in the list, but
                                    // NoResults is set and searching ends, which re-enables the
                                    // command.
                                    _messageService.ShowErrorMessage(Localization.Localization.TXT_QUERY_FAILED, ex.Message);
                                    SearchingFeeds = false;
                                    NoResults = true;
                                }, 
                            () => { SearchingFeeds = false; });
        }

        private bool CanDoSearch()
        {
            // Null or empty text, or a search already running, keeps the command disabled.
            return !SearchingFeeds && (SearchText != null && SearchText.Length > 0);
        }

        private void AddFeed(GPodderFeedDetailsViewModel feedToAdd)
        {
            // MessageBox.Show blocks until the user answers; Cancel leaves the feed unadded.
            var response = MessageBox.Show(feedToAdd.Title, Localization.Localization.MSG_ADD_TO_FEEDS, MessageBoxButton.OKCancel);
            if (response == MessageBoxResult.OK)
            {
                AddingFeed = true;
                _feedService.AddFeed(feedToAdd.Url, feedToAdd.Title, feedToAdd.ImageUrl)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(addResult =>
                {
                    if (addResult != null)
                    {
                        // Marking the entry as subscribed makes the SelectedSearchResult setter
                        // ignore any later selection of it.
                        feedToAdd.InMyFeeds = true;
                        MessengerInstance.Send(new FeedAddedMessage(addResult.Id));
                        return;
                    }

                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, Localization.Localization.MSG_ADD_FAILED);
                },
                ex =>
                {
                    AddingFeed = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () => AddingFeed = false);
            }
        }

        #endregion

        #region Commands

        public RelayCommand SearchCommand { get; set; }

        #endregion
    }
}

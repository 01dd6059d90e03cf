/*
 * Loads the directory's most popular feeds in pages of ten, up to a hundred, and lets the user add
 * one by selecting it. The constructor builds GetMoreCommand and runs it at once. Each run
 * requests a longer top list, appends only the entries not yet shown, and marks those already
 * among the user's feeds. Selecting an entry not yet added asks for confirmation and adds it
 * through the feed service on a background scheduler. On success it flags the entry and broadcasts
 * FeedAddedMessage. GettingTopFeeds and AddingFeed are busy flags, set before work starts and
 * cleared in the error or completion callbacks.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Service;
using PodcastPlayer.Messages;
using System.Linq;
using System.Linq.Expressions;

namespace PodcastPlayer.ViewModels
{
    public class TopFeedsViewModel : MyViewModelBase
    {
        /// <summary>
        /// The step and the cap together fix the request sizes at 10, 20, 30 and so on, up to 100.
        /// </summary>
        private static readonly int FEEDS_PER_FETCH = 10;

        private static readonly int FEEDS_MAX_COUNT = 100;

        private GPodderService _gpodderService;

        private IMessageService _messageService;

        private IFeedService _feedService;

        private INavigationService _navigationService;

        public TopFeedsViewModel(GPodderService gpodderService, IMessageService messageService, IFeedService feedService, INavigationService navigationService)
        {
            _gpodderService = gpodderService;
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            TopFeedResults = new ObservableCollection<GPodderFeedDetailsViewModel>();
            // The command must exist before GettingTopFeeds is first set, because that setter
            // calls RaiseCanExecuteChanged on it. It can run only while no fetch is in progress
            // and fewer than 100 entries are shown.
            GetMoreCommand = new RelayCommand(GetMoreTopFeeds, () => !GettingTopFeeds && TopFeedResults.Count < FEEDS_MAX_COUNT);
            GetMoreCommand.Execute(null);
        }

        public ObservableCollection<GPodderFeedDetailsViewModel> TopFeedResults { get; private set; }

        private bool _gettingTopFeeds;
        /// <summary>
        /// Re-evaluates GetMoreCommand whenever this flag changes, so the command is disabled while
        /// a fetch runs.
        /// </summary>
        public bool GettingTopFeeds
        {
            get
            {
                return _gettingTopFeeds;
            }
            set
            {
                _gettingTopFeeds = value;
                RaisePropertyChanged(() => GettingTopFeeds);
                GetMoreCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Starts true and is set false only once 100 entries are shown. It is never set back to
        /// true.
        /// </summary>
        private bool _moreTopFeedsAvailable = true;
        public bool MoreTopFeedsAvailable
        {
            get
            {
                return _moreTopFeedsAvailable;
            }
            set
            {
                _moreTopFeedsAvailable = value;
                RaisePropertyChanged(() => MoreTopFeedsAvailable);
            }
        }

        private GPodderFeedDetailsViewModel _selectedTopFeed;
        public GPodderFeedDetailsViewModel SelectedTopFeed
        {
            get
            {
                return _selectedTopFeed;
            }
            // Selecting an entry not yet in the user's feeds starts the add prompt. The property
            // is then reset to null, which re-enters this setter harmlessly and clears the list's
            // selection. Entries already added stay selected and do nothing.
            set
            {
                _selectedTopFeed = value;
                RaisePropertyChanged(() => SelectedTopFeed);
                if (_selectedTopFeed != null && !_selectedTopFeed.InMyFeeds)
                {
                    AddFeed(_selectedTopFeed);
                    SelectedTopFeed = null;
                }
            }
        }

        private bool _addingFeed;
        public bool AddingFeed
        {
            get
            {
                return _addingFeed;
            }
            set
            {
                _addingFeed = value;
                RaisePropertyChanged(() => AddingFeed);
            }
        }

        /// <summary>
        /// MessageBox.Show blocks until the user answers. Cancel leaves everything unchanged.
        /// </summary>
        private void AddFeed(GPodderFeedDetailsViewModel feedToAdd)
        {
            MessageBoxResult result = MessageBox.Show(feedToAdd.Title, Localization.Localization.MSG_ADD_TO_FEEDS, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                AddingFeed = true;

                // The subscription runs on a background scheduler. Callbacks return to the
                // dispatcher because they touch bound properties and show messages.
                _feedService.AddFeed(feedToAdd.Url, feedToAdd.Title, feedToAdd.ImageUrl)
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                        addResult =>
                        {
                            // A null result counts as a failed add. The entry stays unflagged and
                            // only an error message is shown.
                            if (addResult != null)
                            {
                                feedToAdd.InMyFeeds = true;
                                MessengerInstance.Send<FeedAddedMessage>(new FeedAddedMessage(addResult.Id));
                            }
                            else
                            {
                                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, Localization.Localization.MSG_ADD_FAILED);
                            }
                        },
                        (ex) =>
                        {
                            // Clears the busy flag here as well, because an errored sequence never
                            // reaches the completion callback.
                            AddingFeed = false;
                            _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        },
                        () =>
                        {
                            AddingFeed = false;
                        });
            }
        }

        private void GetMoreTopFeeds()
        {
            // With 30 entries shown this requests 40. From 95 it requests min(105, 100) = 100.
            int count = Math.Min(TopFeedResults.Count + FEEDS_PER_FETCH, FEEDS_MAX_COUNT);
            try
            {
                GettingTopFeeds = true;
                _gpodderService
                    .TopFeeds(count)
                    .ObserveOnDispatcher()
                .Subscribe(
                        (allResults) =>
                        {
                            // The results are read as a list starting from the top. The entries
                            // already shown are skipped, so with 30 shown and 40 returned only
                            // entries 31 to 40 are appended.
                            foreach (var feed in allResults.Skip(TopFeedResults.Count))
                            {
                                var feedDetail = new GPodderFeedDetailsViewModel(feed);
                                if (_feedService.FeedWithUriExists(feed.Url))
                                {
                                    feedDetail.InMyFeeds = true;
                                }
                                TopFeedResults.Add(feedDetail);
                            }
                            if (TopFeedResults.Count >= FEEDS_MAX_COUNT)
                            {
                                MoreTopFeedsAvailable = false;
                            }
                        },
                        (ex) =>
                        {
                            // A failed fetch only clears the busy flag, so the command can be run
                            // again.
                            GettingTopFeeds = false;
                        },
                        () =>
                        {
                            GettingTopFeeds = false;
                        }
                        );
            }
            catch (ArgumentException)
            {
                // An ArgumentException thrown while the request starts is caught here, so the busy
                // flag doesn't stay set.
                GettingTopFeeds = false;
            }
        }

        #region Commands

        public RelayCommand GetMoreCommand { get; set; }
        #endregion
    }
}

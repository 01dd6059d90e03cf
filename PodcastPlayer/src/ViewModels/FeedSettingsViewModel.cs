/*
 * Loads one stored feed by the id passed in navigation, wraps it in a FeedDetailsViewModel for
 * editing, and writes the edits back when SaveFeedSettingsCommand runs. OnNavigatedTo reads the id
 * and starts Initialize, which fetches the feed in the background and observes it on the
 * dispatcher. On completion, Initialize reads how many feeds already show their logo. That count
 * drives the ShowFeedLogoValue setter, which refuses to switch the logo on once ten feeds have it.
 * FeedTypeSelections lists the four feed types with localized labels.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Common;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;

namespace PodcastPlayer.ViewModels
{
    public class FeedSettingsViewModel : MyViewModelBase
    {
        #region Private fields

        private IMessageService _messageService;
        private IPhoneInfoService _phoneInfoService;
        private IFeedService _feedService;
        private ISettingsService _settingsService;
        /// <summary>
        /// Count of feeds showing their logo, read each time a feed finishes loading; this class
        /// does not update it when the flag changes.
        /// </summary>
        private int _feedWithShowLogoCount;
        private bool _loadingFeed;
        private FeedDetailsViewModel _feedDetailsViewModel;

        #endregion

        #region Constructor

        public FeedSettingsViewModel(IMessageService messageService, IPhoneInfoService phoneInfoService, IFeedService feedService, ISettingsService settingsService)
        {
            _messageService = messageService;
            _phoneInfoService = phoneInfoService;
            _feedService = feedService;
            _settingsService = settingsService;
            // The order here is the order of the choices; each item pairs a localized label with
            // the enum value stored on the feed.
            FeedTypeSelections = new List<FeedTypeItem>
                                     {
                                         new FeedTypeItem{ DisplayValue = Localization.Localization.TXT_UNKNOWN, Value = PodcastFeed.PodcastFeedType.UNKNOWN },
                                         new FeedTypeItem{ DisplayValue = Localization.Localization.TXT_AUDIO , Value = PodcastFeed.PodcastFeedType.AUDIO },
                                         new FeedTypeItem{ DisplayValue = Localization.Localization.TXT_VIDEO , Value = PodcastFeed.PodcastFeedType.VIDEO },
                                         new FeedTypeItem{ DisplayValue = Localization.Localization.TXT_OTHER , Value = PodcastFeed.PodcastFeedType.OTHER },
                                     };
            SaveFeedSettingsCommand = new RelayCommand(SaveFeedSettings, () => FeedDetailsViewModel != null);
        }

        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);
            string feedIdParam;
            // Without the feed parameter nothing is loaded and FeedDetailsViewModel keeps its
            // current value.
            if (navigationArgs.TryGetValue(ViewUris.FEED_PARAM, out feedIdParam))
            {
                // Convert.ToInt32 throws FormatException when the parameter is not a number.
                var feedId = Convert.ToInt32(feedIdParam);
                Initialize(feedId);
            }
        }

        #endregion

        #region Public properties

        public bool IsLowMemoryDevice
        {
            get
            {
                return _phoneInfoService.IsLowMemoryDevice();
            }
        }

        public bool IsBackgroundDisabled
        {
            get
            {
                return !_settingsService.AllowBackgroundTasks;
            }
        }

        public bool IsAutomaticUpdateEnabled
        {
            get
            {
                // Automatic updates count as available only on devices that are not low-memory,
                // and only when settings allow background tasks.
                if (_phoneInfoService.IsLowMemoryDevice() || !_settingsService.AllowBackgroundTasks)
                {
                    return false;
                }
                return true;
            }
        }

        public bool? ShowFeedLogoValue
        {
            get
            {
                // Null is returned before any feed has loaded.
                if (this.FeedDetailsViewModel != null)
                {
                    return this.FeedDetailsViewModel.ShowFeedLogo;
                }

                return null;
            }
            set
            {
                // The limit applies only when switching a feed from false or null to true.
                // Example: with ten feeds counted, turning the logo on for a feed whose flag is
                // false shows the limit message and keeps false, while a feed already true can be
                // set to true again and any feed can be set to false.
                if (value != null && value == true &&
                    (this.FeedDetailsViewModel.ShowFeedLogo == null ||
                     this.FeedDetailsViewModel.ShowFeedLogo == false) &&
                    _feedWithShowLogoCount >= 10)
                {
                    _messageService.ShowErrorMessage(Localization.Localization.MSG_LIMIT_REACHED, Localization.Localization.MSG_10_FEEDS_WITH_LOGO);
                }
                else
                {
                    this.FeedDetailsViewModel.ShowFeedLogo = value;
                }
                // Raised in both branches, so after a rejected change a binding reads the
                // unchanged value back.
                RaisePropertyChanged(() => ShowFeedLogoValue);
            }
        }

        public IList<FeedTypeItem> FeedTypeSelections { get; private set; } 

        public FeedDetailsViewModel FeedDetailsViewModel
        {
            get { return _feedDetailsViewModel; }
            set
            {
                _feedDetailsViewModel = value;
                RaisePropertyChanged(() => FeedDetailsViewModel);
                SaveFeedSettingsCommand.RaiseCanExecuteChanged();
            }
        }

        public bool LoadingFeed
        {
            get { return _loadingFeed; }
            set
            {
                _loadingFeed = value;
                RaisePropertyChanged(() => LoadingFeed);
            }
        }

        #endregion

        #region Initialization

        public void Initialize(int feedId)
        {
            LoadingFeed = true;
            _feedService.GetFeed(feedId)
                         .SubscribeOn(Scheduler.Default)
                         .ObserveOnDispatcher()
                         .Subscribe(
                             feed =>
                             {
                                 // Each loaded feed replaces the current details view model, which
                                 // raises its change for bindings.
                                 FeedDetailsViewModel = new FeedDetailsViewModel(feed);
                             },
                             ex =>
                             {
                                 LoadingFeed = false;
                                 _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                             },
                             () =>
                             {
                                 // The count is read only after the feed has loaded, so the logo
                                 // limit uses the stored state at load time.
                                 _feedWithShowLogoCount = _feedService.GetFeedWithShowLogoCount();
                                 Common.SmartDispatcher.SmartDispatcher.BeginInvoke(() =>
                                 {
                                     LoadingFeed = false;
                                     // ShowFeedLogoValue reads through FeedDetailsViewModel, so
                                     // its change is raised here once the new feed is in place.
                                     RaisePropertyChanged(() => ShowFeedLogoValue);
                                 });
                             });
        }

        #endregion

        public void SaveFeedSettings()
        {
            // Persists every pending change held by the feed service, then sends the feed id so
            // other view models can refresh.
            _feedService.SaveChanges();
            MessengerInstance.Send(new FeedChangedMessage(this.FeedDetailsViewModel.Id));
        }

        #region Commands

        public RelayCommand SaveFeedSettingsCommand { get; set; }

        #endregion
    }

    /// <summary>
    /// Pairs a display label with the feed type it selects.
    /// </summary>
    public class FeedTypeItem
    {
        public string DisplayValue { get; set; }
        public PodcastFeed.PodcastFeedType Value { get; set;}
    }
}

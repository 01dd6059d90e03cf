/*
 * Loads the subscribed feeds, splits them into audio, video and other lists for the reorder
 * screen, and writes the user's chosen order back as favourite positions. Each navigation to the
 * page starts an asynchronous load whose results are assigned on the UI thread, and LoadingFeeds
 * tracks that load. Saving numbers the three lists as one continuous sequence, persists through
 * the feed service and then broadcasts a reorder message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.Common.SmartDispatcher;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;

namespace PodcastPlayer.ViewModels
{
	public class FeedsReorderViewModel : MyViewModelBase
	{
		private IMessageService _messageService;
		private IFeedService _feedService;
		private INavigationService _navigationService;

		/// <summary>
		/// Set when a load starts and cleared by either the error or the completion callback.
		/// </summary>
		private bool _loadingFeeds;
        private List<FeedDetailsViewModel> _audioFeeds;
        private List<FeedDetailsViewModel> _videoFeeds;
        private List<FeedDetailsViewModel> _otherFeeds;

		public FeedsReorderViewModel(
				IMessageService messageService,
				IFeedService feedService,
				INavigationService navigationService)
		{
			_messageService = messageService;
			_feedService = feedService;
			_navigationService = navigationService;

			SaveReorderCommand = new RelayCommand(SaveReorder, () => !LoadingFeeds && AudioFeeds != null);
		}


		public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
		{
			base.OnNavigatedTo(navigationArgs);

			// Reloads on every navigation, replacing any lists built earlier.
			GetFeeds();
		}

		public bool LoadingFeeds
		{
			get
			{
				return _loadingFeeds;
			}

			set
			{
				_loadingFeeds = value;
				RaisePropertyChanged(() => LoadingFeeds);
				// Also prompts bound controls to re-query whether the save command can run.
				SaveReorderCommand.RaiseCanExecuteChanged();
			}
		}

		public List<FeedDetailsViewModel> AudioFeeds
		{
			get
			{
				return _audioFeeds;
			}

			set
			{
				_audioFeeds = value;
				RaisePropertyChanged(() => AudioFeeds);
			}
		}

		public List<FeedDetailsViewModel> VideoFeeds
		{
			get
			{
				return _videoFeeds;
			}

			set
			{
				_videoFeeds = value;
				RaisePropertyChanged(() => VideoFeeds);
			}
		}

		public List<FeedDetailsViewModel> OtherFeeds
		{
			get
			{
				return _otherFeeds;
			}

			set
			{
				_otherFeeds = value;
				RaisePropertyChanged(() => OtherFeeds);
			}
		}


		private void GetFeeds()
		{
			LoadingFeeds = true;

			// The service call runs on a background scheduler, and results come back on the
			// dispatcher because the list setters raise change notifications for bound UI.
			_feedService
				.GetFeeds()
				.SubscribeOn(Scheduler.Default)
				.ObserveOnDispatcher()
				.Subscribe(
					feedList =>
					{
						// Each group is sorted by stored favourite position, with title breaking
						// ties, so the lists open in the last saved order.
						AudioFeeds = (from feed in feedList
						              where feed.FeedType == PodcastFeed.PodcastFeedType.AUDIO
						              orderby feed.FavouriteIndex, feed.Title
						              select new FeedDetailsViewModel(feed)).ToList();

						VideoFeeds = (from feed in feedList
						              where feed.FeedType == PodcastFeed.PodcastFeedType.VIDEO
						              orderby feed.FavouriteIndex, feed.Title
						              select new FeedDetailsViewModel(feed)).ToList();

						// Article and undefined feed types share the third group.
						OtherFeeds = (from feed in feedList
						              where feed.FeedType == PodcastFeed.PodcastFeedType.OTHER ||
						                    feed.FeedType == PodcastFeed.PodcastFeedType.UNKNOWN
						              orderby feed.FavouriteIndex, feed.Title
						              select new FeedDetailsViewModel(feed)).ToList();
					},
					ex =>
					{
						LoadingFeeds = false;
						_messageService.ShowErrorMessage(PodcastPlayer.Localization.Localization.ERROR_UNEXPECTED, ex.Message);
					},
					() => { SmartDispatcher.BeginInvoke(() => { LoadingFeeds = false; }); }
				);
		}

		private void SaveReorder()
		{
			// Positions continue across the groups rather than restarting: two audio, one video
			// and one other feed get 1, 2, 3 and 4.
			int favouriteIndex = 1;
			foreach (var feed in AudioFeeds)
			{
				// Only feeds whose position is unset or different are assigned a new one.
				if (feed.FavouriteIndex == null || feed.FavouriteIndex != favouriteIndex)
				{
					feed.FavouriteIndex = favouriteIndex;
				}
				favouriteIndex++;
			}
			foreach (var feed in VideoFeeds)
			{
				if (feed.FavouriteIndex == null || feed.FavouriteIndex != favouriteIndex)
				{
					feed.FavouriteIndex = favouriteIndex;
				}
				favouriteIndex++;
			}
			foreach (var feed in OtherFeeds)
			{
				if (feed.FavouriteIndex == null || feed.FavouriteIndex != favouriteIndex)
				{
					feed.FavouriteIndex = favouriteIndex;
				}
				favouriteIndex++;
			}

			_feedService.SaveChanges();

			// The message is sent only after the changes are saved.
			MessengerInstance.Send(new FeedChangedMessage(FeedChangedMessage.ChangedOperation.ReorderFeeds));
		}


		public RelayCommand SaveReorderCommand { get; set; }

	}
}

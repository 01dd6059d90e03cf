/*
 * Wraps one PodcastFeed so a screen can bind to it and edit it. Most properties pass straight
 * through to the wrapped feed and raise a change notification after each write, so the feed object
 * holds the real state. Refreshing, Deleting and NewEpisodeCount are kept only in this view model.
 * FeedType refuses a value that is not a PodcastFeedType member. The two refresh-failure
 * properties are read-only views of the feed.
 */
using System;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.ViewModels
{
    public class FeedDetailsViewModel : MyViewModelBase
    {
        /// <summary>
        /// Set once by the constructor. Every pass-through property reads it, so a null feed makes
        /// any of them throw NullReferenceException.
        /// </summary>
        public PodcastFeed Feed { get; private set; }

        public FeedDetailsViewModel(PodcastFeed feed)
        {
            Feed = feed;
        }

        public int Id
        {
            get { return Feed.Id; }
            // The notification fires on every assignment, even when the value is unchanged,
            // because no setter here compares old and new values.
            set { Feed.Id = value; RaisePropertyChanged(() => Id); }
        }

        public string Title
        {
            get { return Feed.Title; }
            set { Feed.Title = value; RaisePropertyChanged(() => Title); }
        }

        public string DescriptionFilePath
        {
            get { return Feed.DescriptionFilePath; }
            set { Feed.DescriptionFilePath = value; RaisePropertyChanged(() => DescriptionFilePath); }
        }

        public string Uri
        {
            get { return Feed.Uri; }
            set { Feed.Uri = value; RaisePropertyChanged(() => Uri); }
        }

        public string LogoUri
        {
            get { return Feed.LogoUri; }
            set { Feed.LogoUri = value; RaisePropertyChanged(() => LogoUri); }
        }

        public string LogoPath
        {
            get { return Feed.LogoPath; }
            set { Feed.LogoPath = value; RaisePropertyChanged(() => LogoPath); }
        }

        public bool? ShowFeedLogo
        {
            get { return Feed.ShowFeedLogo; }
            set { Feed.ShowFeedLogo = value; RaisePropertyChanged(() => ShowFeedLogo); }
        }

        public string Link
        {
            get { return Feed.Link; }
            set { Feed.Link = value; RaisePropertyChanged(() => Link); }
        }

        public DateTime LastUpdate
        {
            get { return Feed.LastUpdate; }
            set { Feed.LastUpdate = value; RaisePropertyChanged(() => LastUpdate); }
        }

        public bool AutomaticUpdate
        {
            get { return Feed.AutomaticUpdate; }
            set { Feed.AutomaticUpdate = value; RaisePropertyChanged(() => AutomaticUpdate); }
        }

        public int? FavouriteIndex
        {
            get { return Feed.FavouriteIndex; }
            set { Feed.FavouriteIndex = value; RaisePropertyChanged(() => FavouriteIndex); }
        }

        public string Username
        {
            get { return Feed.Username; }
            set { Feed.Username = value; RaisePropertyChanged(() => Username); }
        }

        public string Password
        {
            get { return Feed.Password; }
            set { Feed.Password = value; RaisePropertyChanged(() => Password); }
        }

        public bool FoolWpCache
        {
            // A stored null and a stored false both read as false. The setter always stores true
            // or false, never null.
            get { return Feed.FoolWpCache == true; }
            set { Feed.FoolWpCache = value; RaisePropertyChanged(() => FoolWpCache); }
        }

        public int? EpisodesToKeep
        {
            get { return Feed.EpisodesToKeep; }
            set { Feed.EpisodesToKeep = value; RaisePropertyChanged(() => EpisodesToKeep); }
        }

        /// <summary>
        /// This state is not copied to the wrapped feed, so a new view model built for the same
        /// feed starts with it false.
        /// </summary>
        private bool _refreshing;
        public bool Refreshing
        {
            get { return _refreshing; }
            set { _refreshing = value; RaisePropertyChanged(() => Refreshing); }
        }

        private bool _deleting;
        public bool Deleting
        {
            get { return _deleting; }
            set { _deleting = value; RaisePropertyChanged(() => Deleting); }
        }

        /// <summary>
        /// Held here rather than on the feed, so the count starts at zero for each new view model.
        /// </summary>
        private int _newEpisodeCount;
        public int NewEpisodeCount
        {
            get { return _newEpisodeCount; }
            set { _newEpisodeCount = value; RaisePropertyChanged(() => NewEpisodeCount); }
        }

        public PodcastFeed.PodcastFeedType FeedType
        {
            get { return Feed.FeedType; }
            set
            {
                // When the value is not a member, the stored type stays as it was and no notification
                // is raised, so nothing tells a bound view that its choice was dropped.
                if (Enum.IsDefined(typeof(PodcastFeed.PodcastFeedType), value))
                {
                    Feed.FeedType = value;
                    RaisePropertyChanged(() => FeedType);
                }
            }
        }

        public bool LastRefreshFailed
        {
            get
            {
                // A stored null reads as not failed. With no setter, this property raises no
                // change notification of its own.
                return Feed.LastRefreshFailed == true;
            }
        }

        public string LastRefreshFailedErrorText
        {
            get { return Feed.LastRefreshFailedErrorText; }
        }
    }
}

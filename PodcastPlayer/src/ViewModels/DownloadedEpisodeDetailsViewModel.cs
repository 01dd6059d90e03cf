/*
 * Wraps one downloaded PodcastEpisode for the downloads list: its read-only properties pass
 * straight through to the episode and its feed. Its only state of its own is the trash checkbox
 * flag. DownloadsViewModel reads that flag to decide which episodes to trash and rebuilds these
 * wrappers on every reload, so selections do not outlive a refresh.
 */
using System;
using Microsoft.Phone.Tasks;
using PodcastPlayer.Localization;
using Microsoft.Xna.Framework.Media;
using System.Windows;
using PodcastPlayer.Messages;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.ViewModels
{
    public class DownloadedEpisodeDetailsViewModel : MyViewModelBase
    {
        public PodcastEpisode Episode;

        private bool _checkedForTrash;

        public DownloadedEpisodeDetailsViewModel(PodcastEpisode episode)
        {
            this.Episode = episode;
        }

        public int EpisodeID
        {
            get { return Episode.Id; }
        }

        /// <summary>
        /// Episode.PodcastFeed must be set, or reading either logo property throws.
        /// </summary>
        public string FeedLogoUri
        {
            get { return Episode.PodcastFeed.LogoUri; }
        }

        public string FeedLogoPath
        {
            get { return Episode.PodcastFeed.LogoPath; }
        }

        public string Title
        {
            get { return Episode.Title; }
        }

        public Int64 EpisodeSizeBytes
        {
            get { return Episode.EpisodeSizeBytes; }
        }

        public DateTime EpisodeDate
        {
            get { return Episode.EpisodeDate; }
        }

        public DateTime? EpisodeDownloaded
        {
            get { return Episode.EpisodeDownloaded; }
        }

        /// <summary>
        /// Change is raised only when the value really differs; DownloadsViewModel learns of
        /// changes through its CheckedChangedCommand rather than this event.
        /// </summary>
        public bool CheckedForTrash
        {
            get { return _checkedForTrash; }
            set
            {
                if (_checkedForTrash != value)
                {
                    _checkedForTrash = value;
                    RaisePropertyChanged(() => CheckedForTrash);
                }
            }
        }
    }
}

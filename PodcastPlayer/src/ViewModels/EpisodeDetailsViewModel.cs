/*
 * Wraps one PodcastEpisode so bound screens can read and edit its fields as properties that raise
 * change notifications. The proxy setters write through to the wrapped episode and notify. A
 * second group of properties keeps download, waiting, failure, playback and playlist state in
 * private fields that are never written to the episode. RefreshFromEpisodeDownloadState pushes a
 * download snapshot into that second group through SmartDispatcher. RefreshEpisode swaps in a new
 * episode and announces that every property changed. Downloadable and Downloaded are computed from
 * the content type, Downloading and EpisodeFilePath, so the setters of those two inputs also raise
 * notifications for both.
 */
using System;
using System.Linq;

using GalaSoft.MvvmLight;
using PodcastPlayer.Common.SmartDispatcher;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Service;
using PodcastPlayer.Localization;

namespace PodcastPlayer.ViewModels
{
    /// <summary>
    /// Feed-level values (FeedId, FeedLogoUri, FeedLogoPath, FeedTitle) are read through
    /// Episode.PodcastFeed each time, so they follow whichever episode is currently wrapped.
    /// </summary>
    public class EpisodeDetailsViewModel : MyViewModelBase
    {
        #region Private Members

        /// <summary>
        /// The transient fields start as idle, not failed, not waiting, not playing and not in the
        /// playlist; only the property setters and RefreshFromEpisodeDownloadState change them.
        /// </summary>
        private bool _downloading = false;
        private long _downloadBytesReceived = 0;
        private long _downloadTotalBytesToReceive = 0; // Wrapped by DownloadTotalBytesToReceive, which never returns zero, as it is a denominator
        private bool _downloadFailed = false;
        private string _downloadFailMessage = null;
        private bool _downloadWaiting = false;
        private string _downloadWaitingMessage = null;
        private bool _playing = false;
        private bool _inPlaylist = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the episode as given. Every proxy getter reads through it, and FeedId and the
        /// feed properties also read its PodcastFeed.
        /// </summary>
        public EpisodeDetailsViewModel(PodcastEpisode episode)
        {
            Episode = episode;
        }

        #endregion

        #region Episode-proxy properties

        /// <summary>
        /// The private setter means only the constructor and RefreshEpisode can replace the wrapped
        /// episode.
        /// </summary>
        public PodcastEpisode Episode { get; private set; }

        public int Id
        {
            get { return Episode.Id; }
            set { Episode.Id = value; RaisePropertyChanged(() => this.Id); }
        }

        public int FeedId
        {
            // Read-only with no notification of its own, so a changed feed id reaches the screens
            // only through the blanket notification in RefreshEpisode.
            get { return Episode.PodcastFeed.Id; }
        }

        public string Title
        {
            get { return Episode.Title; }
            set { Episode.Title = value; RaisePropertyChanged(() => this.Title); }            
        }

        public string EpisodeUri
        {
            get { return Episode.EpisodeUri; }
            set { Episode.EpisodeUri = value; RaisePropertyChanged(() => this.EpisodeUri); }
        }

        public string EpisodeDataType
        {
            get { return Episode.EpisodeDataType; }
            set { Episode.EpisodeDataType = value; RaisePropertyChanged(() => this.EpisodeDataType); }
        }

        public long EpisodeSizeBytes
        {
            get { return Episode.EpisodeSizeBytes; }
            set { Episode.EpisodeSizeBytes = value; RaisePropertyChanged(() => this.EpisodeSizeBytes); }
        }

        public DateTime EpisodeDate
        {
            get { return Episode.EpisodeDate; }
            set { Episode.EpisodeDate = value; RaisePropertyChanged(() => this.EpisodeDate); }
        }

        public string DescriptionFilePath
        {
            get { return Episode.DescriptionFilePath; }
            set { Episode.DescriptionFilePath = value; RaisePropertyChanged(() => this.DescriptionFilePath); }
        }

        public string EpisodeFilePath
        {
            get { return Episode.EpisodeFilePath; }
            set 
            { 
                // Downloadable and Downloaded both depend on whether this path is empty, so they
                // are re-announced here as well.
                Episode.EpisodeFilePath = value; 
                RaisePropertyChanged(() => this.EpisodeFilePath);
                RaisePropertyChanged(() => this.Downloadable);
                RaisePropertyChanged(() => this.Downloaded);
            }
        }

        public DateTime? EpisodeDownloaded
        {
            get { return Episode.EpisodeDownloaded; }
            set { Episode.EpisodeDownloaded = value; RaisePropertyChanged(() => this.EpisodeDownloaded); }
        }

        public string Link
        {
            get { return Episode.Link; }
            set { Episode.Link = value; RaisePropertyChanged(() => this.Link); }
        }

        public string DurationString
        {
            get { return Episode.DurationString; }
            set { Episode.DurationString = value; RaisePropertyChanged(() => this.DurationString); }
        }

        public PodcastEpisode.PodcastEpisodePlayerState PlayerState
        {
            get { return Episode.PlayerState; }
            set { Episode.PlayerState = value; RaisePropertyChanged(() => this.PlayerState); }
        }

        public DateTime EpisodeLastPlayed
        {
            get { return Episode.EpisodeLastPlayed; }
            set { Episode.EpisodeLastPlayed = value; RaisePropertyChanged(() => this.EpisodeLastPlayed); }
        }

        public int PlayerPositionSeconds
        {
            get { return Episode.PlayerPositionSeconds; }
            set { Episode.PlayerPositionSeconds = value; RaisePropertyChanged(() => this.PlayerPositionSeconds); }
        }

        public int EpisodeDurationSeconds
        {
            get { return Episode.EpisodeDurationSeconds; }
            set { Episode.EpisodeDurationSeconds = value; RaisePropertyChanged(() => this.EpisodeDurationSeconds); }
        }

        public bool NewEpisode
        {
            get { return Episode.NewEpisode; }
            set { Episode.NewEpisode = value; RaisePropertyChanged(() => this.NewEpisode); }
        }

        public bool AutomaticallyDownloaded
        {
            get { return Episode.AutomaticallyDownloaded; }
            set { Episode.AutomaticallyDownloaded = value; RaisePropertyChanged(() => this.AutomaticallyDownloaded); }
        }

        public PodcastEpisode.EpisodeType EpisodeContentType
        {
            // Read-only; it decides whether Downloadable and Downloaded can ever be true.
            get { return Episode.EpisodeContentType; }
        }

        /// <summary>
        /// Returns true if the episode is not currently being downloaded
        /// and has no cached episode local file path
        /// </summary>
        public bool Downloadable
        {
            get
            {
                // Only audio and video episodes can be Downloadable. Any other content type
                // returns false here and from Downloaded.
                if (Episode.EpisodeContentType == PodcastEpisode.EpisodeType.AUDIO
                    || Episode.EpisodeContentType == PodcastEpisode.EpisodeType.VIDEO)
                {
                    // Example: an audio episode that is not downloading and has a null path is
                    // Downloadable and not Downloaded. Once Downloading becomes true, both
                    // properties are false until it ends.
                    if (Downloading == false && String.IsNullOrEmpty(EpisodeFilePath))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true if the episode is not currently being downloaded
        /// and has a cached episode local file path
        /// </summary>
        public bool Downloaded
        {
            get
            {
                if (Episode.EpisodeContentType == PodcastEpisode.EpisodeType.AUDIO
                    || Episode.EpisodeContentType == PodcastEpisode.EpisodeType.VIDEO)
                {
                    // Mirrors Downloadable except for the path test, so for audio or video outside
                    // a download exactly one of the two is true.
                    if (Downloading == false && (!String.IsNullOrEmpty(EpisodeFilePath)))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        #region Additional TransientPodcastEpisode properties

        public bool Downloading
        {
            get
            {
                return _downloading;
            }
            set
            {
                // This influences the properties Downloadable/Downloaded in the UI
                if (_downloading != value)
                {
                    // Setting the same value raises nothing, which avoids redundant UI updates on
                    // repeated download-state refreshes.
                    _downloading = value;
                    RaisePropertyChanged(() => this.Downloading);
                    RaisePropertyChanged(() => this.Downloadable);
                    RaisePropertyChanged(() => this.Downloaded);
                }
            }
        }

        public long DownloadBytesReceived
        {
            get
            {
                // Clamps the raw count into 0..DownloadTotalBytesToReceive so a progress ratio
                // stays within 0..1. Example: raw 1200 with total 1000 gives 1000; raw -3 gives 0;
                // with a raw total of 0 the total reads 1, so raw 500 gives 1.
                return Math.Min(DownloadTotalBytesToReceive, Math.Max(0, _downloadBytesReceived));
            }
            set
            {
                // The change test uses the raw field, not the clamped value, so a new raw value
                // raises a notification even when the clamped result is the same.
                if (_downloadBytesReceived != value)
                {
                    _downloadBytesReceived = value;
                    RaisePropertyChanged(() => this.DownloadBytesReceived);
                }
            }
        }

        public long DownloadTotalBytesToReceive
        {
            get
            {
                // A raw total of 0 or any negative number is reported as 1.
                return Math.Max(1, _downloadTotalBytesToReceive);
            }
            set
            {
                if (_downloadTotalBytesToReceive != value)
                {
                    _downloadTotalBytesToReceive = value;
                    RaisePropertyChanged(() => this.DownloadTotalBytesToReceive);
                }
            }
        }

        public bool DownloadFailed
        {
            get
            {
                return _downloadFailed;
            }
            set
            {
                if (_downloadFailed != value)
                {
                    _downloadFailed = value;
                    RaisePropertyChanged(() => this.DownloadFailed);
                }
            }
        }

        public string DownloadFailMessage
        {
            get
            {
                return _downloadFailMessage;
            }
            set
            {
                // C# string inequality compares contents, but null and empty differ, so going from
                // null to "" still raises a notification.
                if (_downloadFailMessage != value)
                {
                    _downloadFailMessage = value;
                    RaisePropertyChanged(() => this.DownloadFailMessage);
                }
            }
        }

        public bool DownloadWaiting
        {
            get
            {
                return _downloadWaiting;
            }
            set
            {
                if (_downloadWaiting != value)
                {
                    _downloadWaiting = value;
                    RaisePropertyChanged(() => this.DownloadWaiting);
                }
            }
        }

        public string DownloadWaitingMessage
        {
            get
            {
                return _downloadWaitingMessage;
            }
            set
            {
                if (_downloadWaitingMessage != value)
                {
                    _downloadWaitingMessage = value;
                    RaisePropertyChanged(() => this.DownloadWaitingMessage);
                }
            }
        }

        public bool Playing
        {
            get
            {
                return _playing;
            }
            set
            {
                if (_playing != value)
                {
                    _playing = value;
                    RaisePropertyChanged(() => this.Playing);
                }
            }
        }

        public bool InPlaylist
        {
            get
            {
                return _inPlaylist;
            }
            set
            {
                if (_inPlaylist != value)
                {
                    _inPlaylist = value;
                    RaisePropertyChanged(() => this.InPlaylist);
                }
            }
        }

        #endregion

        #region Access to feed data

        /// <summary>
        /// The feed properties have no setters or notifications of their own and reflect the feed
        /// of the current episode.
        /// </summary>
        public string FeedLogoUri
        {
            get { return Episode.PodcastFeed.LogoUri; }
        }

        public string FeedLogoPath
        {
            get { return Episode.PodcastFeed.LogoPath; }
        }

        public string FeedTitle
        {
            get { return Episode.PodcastFeed.Title; }
        }

        #endregion

        #region Updating

        /// <summary>
        /// An empty property name tells INotifyPropertyChanged listeners that all properties
        /// changed, which covers the proxies, the derived flags and the feed values after the swap.
        /// Download, playback and playlist state is not reset, and the notification is raised
        /// directly rather than through SmartDispatcher.
        /// </summary>
        public void RefreshEpisode(PodcastEpisode episode)
        {
            Episode = episode;            
            RaisePropertyChanged("");
        }

        public void RefreshFromEpisodeDownloadState(EpisodeDownloadState episodeDownloadState)
        {
            // The null check and every assignment run inside the delegate handed to
            // SmartDispatcher.BeginInvoke, so the snapshot is applied as one batch when the
            // delegate runs, not at the moment of the call.
            SmartDispatcher.BeginInvoke(() =>
            {
                // A null state only clears Downloading. Byte counts, waiting and failure values
                // keep their last values.
                if (episodeDownloadState == null)
                {
                    Downloading = false;
                }
                else
                {
                    // Setting Downloading to true also makes Downloadable and Downloaded report
                    // false through its setter.
                    Downloading = true;

                    // The total is assigned before the received count, so the notification for
                    // DownloadBytesReceived is read against the new total.
                    DownloadTotalBytesToReceive = episodeDownloadState.TotalBytesToReceive;
                    DownloadBytesReceived = episodeDownloadState.BytesReceived;

                    // Each known waiting state sets both the flag and a localized message. A
                    // WaitingState not listed here leaves the previous waiting values unchanged.
                    switch (episodeDownloadState.WaitingState)
                    {
                        case EpisodeDownloadWaitingState.NOTHING:
                        {
                            DownloadWaiting = false;
                            // An empty string rather than null, so a later null-to-empty
                            // comparison does not fire again on each refresh.
                            DownloadWaitingMessage = String.Empty;                            
                            break;
                        }
                        case EpisodeDownloadWaitingState.EXTERNAL_POWER:
                        {
                            DownloadWaiting = true;
                            DownloadWaitingMessage = Localization.Localization.MSG_DOWNLOAD_WAIT_EXTERNAL;                            
                            break;
                        }
                        case EpisodeDownloadWaitingState.EXTERNAL_POWER_DUE_TO_BATTERY_SAVER_MODE:
                        {
                            DownloadWaiting = true;
                            DownloadWaitingMessage = Localization.Localization.MSG_DOWNLOAD_WAIT_SAVER;
                            break;
                        }
                        case EpisodeDownloadWaitingState.NON_VOICE_BLOCKING_NETWORK:
                        {
                            DownloadWaiting = true;
                            DownloadWaitingMessage = Localization.Localization.MSG_DOWNLOAD_WAIT_NONVOICE;
                            break;
                        }
                        case EpisodeDownloadWaitingState.WIFI:
                        {
                            DownloadWaiting = true;
                            DownloadWaitingMessage = Localization.Localization.MSG_DOWNLOAD_WAIT_WIFI;
                            break;
                        }
                    }

                    // Failure values are overwritten on every update, so a later snapshot without
                    // a failure clears an earlier failure and its message.
                    if (episodeDownloadState.DownloadFailed)
                    {
                        DownloadFailed = true;
                        DownloadFailMessage = episodeDownloadState.DownloadFailedMessage;
                    }
                    else
                    {
                        DownloadFailed = false;
                        // Set to an empty string, matching the waiting message, rather than back
                        // to the initial null.
                        DownloadFailMessage = "";
                    }
                }
            });
        }

        #endregion
    }
}

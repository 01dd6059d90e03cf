/*
 * Wraps one directory feed record for display in a list. It passes the title, URL and image
 * through, caps the description's length, and holds a bindable flag that says whether the feed is
 * already among the user's feeds.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Service;
using PodcastPlayer.Messages;

namespace PodcastPlayer.ViewModels
{
    public class GPodderFeedDetailsViewModel : MyViewModelBase
    {
        private GPodderFeed _gpodderFeed;
        private bool _inMyFeeds;

        public GPodderFeedDetailsViewModel(GPodderFeed gpodderFeed)
        {
            _gpodderFeed = gpodderFeed;
        }

        public string Title
        {
            get
            {
                return _gpodderFeed.Title;
            }
        }

        public string Url
        {
            get
            {
                return _gpodderFeed.Url;
            }
        }

        public string ImageUrl
        {
            get
            {
                return _gpodderFeed.ImageUrl;
            }
        }

        /// <summary>
        /// Null and short descriptions come back unchanged. A 1500-character description is trimmed
        /// and then cut to its first 1000 characters.
        /// </summary>
        public string Description
        {
            get
            {
                // description can get long so limit to max 1000 chars
                if (_gpodderFeed.Description != null && _gpodderFeed.Description.Length > 1000)
                {
                    string description = _gpodderFeed.Description.Trim();
                    return description.Length > 1000 ? description.Substring(0, 1000) : description;
                }
                else return _gpodderFeed.Description;
            }
        }

        /// <summary>
        /// TopFeedsViewModel sets this when the feed service already has the URL, or after a
        /// successful add. The change notification lets the row update in place.
        /// </summary>
        public bool InMyFeeds
        {
            get
            {
                return _inMyFeeds;
            }
            set
            {
                _inMyFeeds = value;
                RaisePropertyChanged(() => InMyFeeds);
            }
        }
    }
}

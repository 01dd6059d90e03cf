/*
 * Exposes the podcast database and the web refresh of feeds as Reactive Extensions sequences over
 * one shared PodcastRepository. Almost every method wraps a repository call in Observable.Create,
 * so nothing runs until a caller subscribes, the work runs on the subscribing thread, and it runs
 * again for every new subscription. Query methods emit one value and complete, and lookups of an
 * unknown id end with ArgumentException. The mark methods change entities loaded from the
 * repository and then persist them through SaveChanges. RefreshFeed downloads the RSS document,
 * hands it to the repository and then, on that same background path, blocks while
 * CheckFeedLogoDownload fetches a changed logo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Microsoft.Phone.Scheduler;
using PodcastPlayer.Common;
using PodcastPlayer.Common.Client;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.Common.RssReader;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.Service
{
    /// <summary>
    /// Holds no state besides its two injected collaborators, so all feed and episode data lives in
    /// the repository it is given.
    /// </summary>
    public class FeedService : IFeedService
    {

        #region fields
        /// <summary>
        /// Shared by every method here: all reads and writes, including SaveChanges, go through
        /// this one instance, so entity changes made by the mark methods are saved by it.
        /// </summary>
        private PodcastRepository _podcastRepository;
        /// <summary>
        /// Only consulted by AddFeed, to choose whether a new feed shows its logo.
        /// </summary>
        private IPhoneInfoService _phoneInfoService;
        #endregion
        #region ctors

        public FeedService(PodcastRepository podcastRepository, IPhoneInfoService phoneInfoService)
        {
            _podcastRepository = podcastRepository;
            _phoneInfoService = phoneInfoService;
        }

        #endregion

        #region IFeedService Members

        /// <summary>
        /// Builds a new feed entity from the caller's values and stores it. The observer receives
        /// the entity returned by the repository rather than the local one. No duplicate check is
        /// made here; FeedWithUriExists is the separate lookup for that.
        /// </summary>
        public IObservable<PodcastFeed> AddFeed(string uri, string title, string logoUri)
        {
            return Observable.Create<PodcastFeed>(observer =>
            {
                int feedsCount = _podcastRepository.GetFeedCount();

                PodcastFeed feed = new PodcastFeed();
                feed.Uri = uri;
                feed.LogoUri = logoUri;
                feed.Title = title;
                // Every new feed starts with EpisodesToKeep set to 2, since the caller cannot pass
                // a value.
                feed.EpisodesToKeep = 2;

                // Logos default to off on low-memory devices and to on everywhere else;
                // GetFeedWithShowLogoCount later counts the feeds with this flag set.
                if (_phoneInfoService.IsLowMemoryDevice())
                    feed.ShowFeedLogo = false;
                else
                    feed.ShowFeedLogo = true;

                // Add the feed to the database
                PodcastFeed addedFeed = _podcastRepository.AddFeed(feed);

                // Notify observers that the feed was added
                observer.OnNext(addedFeed);
                observer.OnCompleted();

                // No explicit cancellation
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Deletes the feed's stored files through FeedPersistanceUtils and then its database row;
        /// true is emitted only after the file deletion has returned. An unknown id is not an
        /// error: the sequence yields false and completes.
        /// </summary>
        public IObservable<bool> RemoveFeed(int feedId)
        {
            return Observable.Create<bool>(observer =>
                                               {
                                                   // Find the associated data
                                                   PodcastFeed feed = _podcastRepository.GetFeed(feedId);
                                                   if (null == feed)
                                                   {
                                                       // ignore missing feeds
                                                       observer.OnNext(false);
                                                   }
                                                   else
                                                   {
                                                       bool deleteResult = false;
                                                       try
                                                       {
                                                           // The files are addressed by the feed's Title here,
                                                           // not by its id.
                                                           FeedPersistanceUtils.deleteFeed(feed.Title);
                                                           deleteResult = true;
                                                       }
                                                       catch (Exception exc)
                                                       {
                                                           observer.OnError(exc);
                                                       }
                                                       // deleteResult is false only when deleteFeed threw,
                                                       // and in that case DeleteFeed is never called, so
                                                       // the database row stays.
                                                       if (deleteResult)
                                                       {
                                                           // Delete the feed from the local database
                                                           try
                                                           {
                                                               _podcastRepository.DeleteFeed(feedId);
                                                               observer.OnNext(true);
                                                           }
                                                           catch (Exception exc)
                                                           {
                                                               observer.OnError(exc);
                                                           }
                                                       }
                                                       else
                                                       {
                                                           observer.OnNext(false);
                                                       }
                                                   }

                                                   // Signal sequence completion
                                                   observer.OnCompleted();

                                                   // No cancelation for an atomic action
                                                   return () => { };
                                               });
        }

        /// <summary>
        /// Synchronous pass-through to the repository, unlike the observable methods; it runs at
        /// once on the calling thread.
        /// </summary>
        public bool FeedWithUriExists(string uri)
        {
            return _podcastRepository.FeedWithUriExists(uri);
        }

        /// <summary>
        /// Emits the whole feed list as one value; a repository exception is caught and passed to
        /// OnError.
        /// </summary>
        public IObservable<IList<PodcastFeed>> GetFeeds()
        {
            return Observable.Create<IList<PodcastFeed>>(observer =>
                                                              {
                                                                  try
                                                                  {
                                                                      // Request the persisted list of feed
                                                                      IList<PodcastFeed> feedData = _podcastRepository.GetAllFeeds();

                                                                      // Notify observers we have our results
                                                                      observer.OnNext(feedData);
                                                                      observer.OnCompleted();
                                                                  }
                                                                  catch (Exception exc)
                                                                  {
                                                                      observer.OnError(exc);
                                                                  }

                                                                  // No explicit cancellation provided
                                                                  return () => { };
                                                              });
        }

        /// <summary>
        /// Fetches the feed's RSS over HTTP and hands it to the repository. The sequence emits the
        /// feed entity loaded before the request and completes once the HTTP sequence ends, whether
        /// it succeeded or failed. Download and parse failures are recorded with
        /// PodcastFeedRefreshFailed rather than raised, so OnError only signals an unknown id or an
        /// exception thrown while starting the request. FeedUpdateService subscribes on
        /// Scheduler.Default, which puts the blocking logo download below on a background thread.
        /// </summary>
        public IObservable<PodcastFeed> RefreshFeed(int feedId)
        {
            return Observable.Create<PodcastFeed>(observer =>
                                                {
                                                    try
                                                    {
                                                        // Retrieve the current version of the feed
                                                        PodcastFeed feed = _podcastRepository.GetFeed(feedId);
                                                        // A missing feed ends the sequence with
                                                        // ArgumentException and no request is made.
                                                        if (null == feed)
                                                        {
                                                            observer.OnError(new ArgumentException("feedId"));
                                                        }
                                                        else
                                                        {
                                                            // Asynchronously request the feed describing xml document
                                                            bool foolWpCache = feed.FoolWpCache.HasValue && ((bool)feed.FoolWpCache);

                                                            // FoolWpCache is nullable, and null counts as false,
                                                            // so the last argument is true only when the flag is
                                                            // explicitly true.
                                                            HttpClient.GetRssFeed(feed.Uri, feed.Username, feed.Password, foolWpCache).
                                                                Subscribe(rssfeed =>
                                                                            {
                                                                                // Runs for each RSS document emitted. A failure
                                                                                // while storing it or fetching the logo is recorded
                                                                                // on the feed instead of ending the outer sequence,
                                                                                // which still completes when the HTTP sequence does.
                                                                                try
                                                                                {
                                                                                    // Refresh the feed with the retrieved RSS document
                                                                                    _podcastRepository.RefreshPodcastFeedFromRss(feedId, rssfeed);
                                                                                    // Reached only after the repository accepted the
                                                                                    // RSS, so a refresh that throws never starts a logo
                                                                                    // download.
                                                                                    CheckFeedLogoDownload(feed, rssfeed.LogoUri);
                                                                                }
                                                                                catch (Exception exc)
                                                                                {
                                                                                    _podcastRepository.PodcastFeedRefreshFailed(feedId, exc.Message);
                                                                                }
                                                                            },
                                                                            exc =>
                                                                            {
                                                                                string message = exc.Message;
                                                                                // A WebException gets its Status into the stored
                                                                                // text: a ProtocolError status yields "HTTP
                                                                                // status:ProtocolError message:" followed by the
                                                                                // exception message. Any other exception stores just
                                                                                // its Message.
                                                                                if (exc is System.Net.WebException)
                                                                                {
                                                                                    System.Net.WebException webExc = exc as System.Net.WebException;
                                                                                    message = "HTTP status:" + webExc.Status + " message:" + webExc.Message;
                                                                                }
                                                                                _podcastRepository.PodcastFeedRefreshFailed(feedId, message);
                                                                                // Even after a failure the observer receives the
                                                                                // feed and then completion, so FeedUpdateService's
                                                                                // completion handler frees the slot and clears the
                                                                                // refreshing state.
                                                                                observer.OnNext(feed);
                                                                                observer.OnCompleted();
                                                                            },
                                                                            () =>
                                                                            {
                                                                                observer.OnNext(feed);
                                                                                observer.OnCompleted();
                                                                            });
                                                        }
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        observer.OnError(exc);
                                                    }

                                                    // No explicit cancellation provided
                                                    return Disposable.Empty;
                                                });
        }

        /// <summary>
        /// Looks up a single feed; an unknown id ends with ArgumentException instead of emitting
        /// null.
        /// </summary>
        public IObservable<PodcastFeed> GetFeed(int feedId)
        {
            return Observable.Create<PodcastFeed>(observer =>
            {
                try
                {
                    PodcastFeed feed = _podcastRepository.GetFeed(feedId);
                    if (null == feed)
                        observer.OnError(new ArgumentException("feedId"));
                    else
                    {
                        observer.OnNext(feed);
                        observer.OnCompleted();
                    }
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        /// <summary>
        /// Same pattern as GetFeed, for episodes: one value and completion, or ArgumentException
        /// for an unknown id.
        /// </summary>
        public IObservable<PodcastEpisode> GetEpisode(int episodeId)
        {
            return Observable.Create<PodcastEpisode>(observer =>
            {
                try
                {
                    PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                    if (null == episode)
                        observer.OnError(new ArgumentException("episodeId"));
                    else
                    {
                        observer.OnNext(episode);
                        observer.OnCompleted();
                    }
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        /// <summary>
        /// limitCount defaults to 0 and is passed to the repository unchanged; its meaning,
        /// including what 0 selects, is decided there.
        /// </summary>
        public IObservable<IList<PodcastEpisode>> GetFeedEpisodes(int feedId, int limitCount=0)
        {
            return Observable.Create<IList<PodcastEpisode>>(observer =>
            {
                try
                {
                    IList<PodcastEpisode> episodes = _podcastRepository.GetFeedEpisodes(feedId,limitCount);

                    observer.OnNext(episodes);
                    observer.OnCompleted();
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        /// <summary>
        /// Like the other list queries, this emits the repository's list as one value; an empty
        /// list is still emitted and completes, not turned into an error.
        /// </summary>
        public IObservable<IList<PodcastEpisode>> GetAllNewEpisodes()
        {
            return Observable.Create<IList<PodcastEpisode>>(observer =>
            {
                try
                {
                    IList<PodcastEpisode> episodes = _podcastRepository.GetAllNewEpisodes();

                    observer.OnNext(episodes);
                    observer.OnCompleted();
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return Disposable.Empty;
            });
        }

        public IObservable<IList<PodcastEpisode>> GetFeedNewEpisodes(int feedId)
        {
            return Observable.Create<IList<PodcastEpisode>>(observer =>
            {
                try
                {
                    IList<PodcastEpisode> episodes = _podcastRepository.GetFeedNewEpisodes(feedId);

                    observer.OnNext(episodes);
                    observer.OnCompleted();
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Synchronous count outside the observable pattern; like GetFeedNewEpisodesCount and
        /// GetTotalNewEpisodesCount, it runs at once on the caller's thread.
        /// </summary>
        public int GetFeedEpisodesCount(int feedId)
        {
            return _podcastRepository.GetFeedEpisodesCount(feedId);
        }

        /// <summary>
        /// Clears the new flag on one episode, saves, and emits the changed entity itself.
        /// </summary>
        public IObservable<PodcastEpisode> MarkEpisodeAsOld(int episodeId)
        {
            return Observable.Create<PodcastEpisode>(observer =>
            {
                try
                {
                    PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                    if (null == episode)
                        observer.OnError(new ArgumentException("episodeId"));
                    else
                    {
                        episode.NewEpisode = false;
                        // The save goes through the same repository instance that loaded the
                        // episode.
                        SaveChanges();

                        observer.OnNext(episode);
                        observer.OnCompleted();
                    }
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        /// <summary>
        /// Mirror of MarkEpisodeAsOld that sets the flag back to true.
        /// </summary>
        public IObservable<PodcastEpisode> MarkEpisodeAsNew(int episodeId)
        {
            return Observable.Create<PodcastEpisode>(observer =>
            {
                try
                {
                    PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                    if (null == episode)
                        observer.OnError(new ArgumentException("episodeId"));
                    else
                    {
                        episode.NewEpisode = true;
                        SaveChanges();

                        observer.OnNext(episode);
                        observer.OnCompleted();
                    }
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        /// <summary>
        /// Clears the new flag on every episode of the feed with one save. A feed with no new
        /// episodes still saves and still emits the feed.
        /// </summary>
        public IObservable<PodcastFeed> MarkAllFeedEpisodesOld(int feedId)
        {
            return Observable.Create<PodcastFeed>(observer =>
            {
                try
                {
                    PodcastFeed feed = _podcastRepository.GetFeed(feedId);
                    if (null == feed)
                        observer.OnError(new ArgumentException("feedId"));
                    else
                    {
                        // Where is lazy and is evaluated during the foreach. Only a property
                        // changes, never the Episodes collection, so the enumeration is not
                        // disturbed.
                        var newEpisodes = feed.Episodes.Where(e => e.NewEpisode);
                        foreach (PodcastEpisode episode in newEpisodes)
                            episode.NewEpisode = false;

                        SaveChanges();

                        observer.OnNext(feed);
                        observer.OnCompleted();
                    }
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        public IObservable<IList<PodcastEpisode>> GetDownloadedEpisodes(int limitCount=0 )
        {
            return Observable.Create<IList<PodcastEpisode>>(observer =>
            {
                try
                {
                    IList<PodcastEpisode> episodes = _podcastRepository.GetDownloadedEpisodes(limitCount);

                    observer.OnNext(episodes);
                    observer.OnCompleted();
                }
                catch (Exception exc)
                {
                    observer.OnError(exc);
                }

                // No explicit cancellation provided
                return () => { };
            });
        }

        public int GetFeedNewEpisodesCount(int feedId)
        {
            return _podcastRepository.GetFeedNewEpisodesCount(feedId);
        }

        public int GetTotalNewEpisodesCount()
        {
            return _podcastRepository.GetTotalNewEpisodesCount();
        }

        public int GetFeedWithShowLogoCount()
        {
            return _podcastRepository.GetShowLogoFeedCount();
        }

        /// <summary>
        /// Also used by the mark methods above to persist their changes.
        /// </summary>
        public void SaveChanges()
        {
            _podcastRepository.SaveChanges();
        }
        #endregion

        #region private methods

        /// <summary>
        /// Downloads the logo named in the latest RSS when the feed has no stored logo file, or
        /// when the RSS gives a logo URI different from the one stored on the feed. It blocks the
        /// calling thread until the download ends, so it must run off the UI thread, as it does
        /// inside RefreshFeed. Failures are silent: the stored path changes only when the download
        /// completes.
        /// </summary>
        private void CheckFeedLogoDownload(PodcastFeed feed, string logoUriPath)
        {
            if (string.IsNullOrEmpty(feed.LogoPath) || feed.LogoUri != logoUriPath)
            {
                Uri logoUri;
                // A null, empty or relative logo URI fails TryCreate, so no download is attempted
                // and the feed keeps its current logo.
                if (Uri.TryCreate(logoUriPath, UriKind.Absolute, out logoUri))
                {

                    // The file name comes from the URI path only, so any query string is dropped;
                    // a path ending in a slash gives an empty name.
                    string imageName = System.IO.Path.GetFileName(logoUri.LocalPath);
                    string folderPath = FeedPersistanceUtils.GetFeedLogoFolderPath();
                    // The download is skipped when GetFeedLogoFolderPath returns null or empty.
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        // Prefixing the feed id keeps apart logos of different feeds that share a
                        // file name. For example, feed 7 with a logo path ending in /img/logo.png
                        // is stored as the folder path plus "/7_logo.png".
                        string path = folderPath + "/" + feed.Id + "_" + imageName;

                        // Block waiting for the logo image download, since we are on a background thread at this point
                        using (AutoResetEvent imageDownloadEvt = new AutoResetEvent(false))
                        {
                            // The error and completion handlers both set the event, so the wait
                            // below returns in either case; only completion records the new path
                            // in the repository.
                            HttpClient.DownloadImage(logoUri, path, 202,
                                feed.Username, feed.Password)
                                .Subscribe(_ => { },
                                    ex => imageDownloadEvt.Set(),
                                    () =>
                                    {
                                        _podcastRepository.PodcastFeedLogoDownloaded(feed.Id, path);
                                        imageDownloadEvt.Set();
                                    });
                            // Blocks until one of those handlers has run. The using block disposes
                            // the event only after the wait, by which time a handler has already
                            // set it.
                            imageDownloadEvt.WaitOne();
                        }
                    }
                }
            }
        }

        #endregion
    }
}

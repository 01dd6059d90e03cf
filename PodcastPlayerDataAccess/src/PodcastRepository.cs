/*
 * Wraps a single LINQ to SQL data context, obtained from a factory, to query and update podcast
 * feeds and their episodes. Every public method locks on the factory object, so calls through any
 * code locking that same instance are serialized, and methods can call each other inside the lock
 * because monitor locks are reentrant. SaveChanges submits whatever the context is tracking; on
 * failure it replaces the context with a fresh one and rethrows. A feed refresh either goes
 * through RefreshPodcastFeedFromRss, which merges RSS items as new episodes and clears the failure
 * flag, or through PodcastFeedRefreshFailed, which records the error. Automatic updating pairs
 * GetFirstAutomaticUpdateFeed, which picks the longest-waiting feed, with
 * PodcastFeedAutomaticallyUpdated, which stamps it.
 */
using PodcastPlayer.DataAccess.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PodcastPlayer.DataAccess
{
    public class PodcastRepository : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so the context is disposed once and later calls do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Serves both as the source of new contexts and as the lock object for every operation.
        /// </summary>
        private PodcastPlayerDataContextFactory _contextFactory;
        /// <summary>
        /// Replaced whenever ResetContext runs, so entities read from an earlier context are no
        /// longer tracked by this one.
        /// </summary>
        private PodcastPlayerDataContext _dbContext;

        #region Life cycle

        // Constructor
        public PodcastRepository(PodcastPlayerDataContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
            // The first ResetContext call finds _dbContext null, so it only creates the context.
            ResetContext();
        }

        #endregion

        #region Public methods

        public IList<PodcastFeed> GetAllFeeds() 
        {
            lock(_contextFactory)
            return _dbContext.Feeds.ToList();
        }

        public PodcastFeed GetFeed(int feedId)
        {
            lock(_contextFactory)
            {
                // Runs the lookup in the database; the context may hand back its cached instance
                // for that id.
                var feed = _dbContext.Feeds.Where(f => f.Id == feedId).FirstOrDefault();
                if (feed != null)
                {
                    // Reloads the row and overwrites the cached entity's values, so changes made
                    // to the database through another context become visible here.
                    _dbContext.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, feed);
                }

                return feed;
            }
        }

        public bool FeedWithUriExists(string feedUri)
        {
            lock(_contextFactory)
            return _dbContext.Feeds.Any(f => f.Uri == feedUri);
        }

        public int GetFeedCount()
        {
            lock(_contextFactory)
            return _dbContext.Feeds.Count();
        }

        public int GetShowLogoFeedCount()
        {
            lock(_contextFactory)
            return _dbContext.Feeds.Where(f => f.LogoPath != "").Where(f => (f.ShowFeedLogo.HasValue) && (f.ShowFeedLogo.Value)).Count();
        }

        public PodcastEpisode GetEpisode(int episodeId)
        {
            lock(_contextFactory)
            {
                var episode = _dbContext.Episodes.Where(e => e.Id == episodeId).FirstOrDefault();
                if (episode != null)
                {
                    _dbContext.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, episode);

                    // accessing episode.PodcastFeed means reading feedid from database 
                    // so it is really necessary for caller code (xaml) to read the feedId of the episode in order to GetFeedId

                    var feed = episode.PodcastFeed;
                }

                return episode;
            }
        }

        public PodcastEpisode GetFeedEpisodeWithTitle(int feedId, string title)
        {
            lock(_contextFactory)
            {
                // There is no ordering, so if a feed has several episodes with the same title,
                // which one is returned is up to the database.
                var episode = _dbContext.Episodes.Where(
                                   e => e.PodcastFeed != null && e.PodcastFeed.Id == feedId).Where(e => e.Title != null && e.Title.Equals(title)
                                   ).FirstOrDefault();

                if (episode != null)
                {
                    // Same association load as in GetEpisode, but the episode itself is not
                    // refreshed from the database.
                    var feed = episode.PodcastFeed; // read feedId from episodes feedId
                }

                return episode;
            }
        }

        public IList<PodcastEpisode> GetFeedEpisodes(int feedID, int limitCount = 0)
        {
            lock(_contextFactory)
            {
                // Newest first by EpisodeDate; a limitCount of 0 means no limit, while 5 returns
                // the five most recent episodes.
                IQueryable<PodcastEpisode> q = _dbContext.Episodes.Where(
                    e => e.PodcastFeed != null && e.PodcastFeed.Id == feedID).OrderByDescending(e => e.EpisodeDate).AsQueryable();

                if (limitCount != 0)
                {
                    q = q.Take(limitCount);
                }

                // by calling GetFeed, we read feed Episodes Types from database
                GetFeed(feedID);
            
                // The query is deferred and only runs here, after GetFeed has refreshed the feed
                // row.
                return q.ToList();
            }			
        }

        /// <returns>Null if no episodes or no cleanup preference</returns>
        public IList<PodcastEpisode> GetFeedAutoCleanupEpisodes(int feedID)
        {
            lock(_contextFactory)
            {
                // GetFeed refreshes the feed so the EpisodesToKeep value used below is current.
                var feed = GetFeed(feedID);
                // A null or zero EpisodesToKeep means the feed has no cleanup preference, which
                // returns null.
                if (feed != null && feed.EpisodesToKeep != null && feed.EpisodesToKeep > 0)
                {
                    // Downloaded episodes are ordered by download time, newest first, then the
                    // kept ones are skipped in memory; with EpisodesToKeep 3 and five downloaded
                    // episodes, the two downloaded earliest are returned.
                    var episodesToCleanUp = _dbContext.Episodes.Where(
                                e => e.PodcastFeed != null && e.PodcastFeed.Id == feedID && e.EpisodeFilePath != "").OrderByDescending(e => e.EpisodeDownloaded).ToList().Skip(feed.EpisodesToKeep.Value);
                
                    // An empty result becomes null rather than an empty list, so callers must
                    // check for null.
                    if (episodesToCleanUp.Count() == 0)
                        return null;
                    else
                        return episodesToCleanUp.ToList();
                }
                return null;
            }
            
        }

        public int GetFeedEpisodesCount(int feedID)
        {
            lock(_contextFactory)
            {
                // The count is computed by the database, without loading the episodes.
                return (_dbContext.Episodes.Where(e => e.PodcastFeed != null && e.PodcastFeed.Id == feedID).Count());
            }
        }

        public int GetFeedNewEpisodesCount(int feedID)
        {
            lock(_contextFactory)
            {
                return (_dbContext.Episodes.Where(e => e.PodcastFeed != null && e.PodcastFeed.Id == feedID && e.NewEpisode == true).Count());
            }
        }

        public int GetTotalNewEpisodesCount()
        {
            lock(_contextFactory)
            {
                // Counts new episodes across all feeds, unlike GetFeedNewEpisodesCount.
                return (_dbContext.Episodes.Where(e => e.NewEpisode == true).Count());
            }
        }

        public IList<PodcastEpisode> GetAllNewEpisodes()
        {
            lock(_contextFactory)
            {
                return _dbContext.Episodes.Where(e => e.NewEpisode == true).ToList();
            }
        }

        public IList<PodcastEpisode> GetFeedNewEpisodes(int feedID)
        {
            lock(_contextFactory)
            {
                return _dbContext.Episodes.Where(e => e.PodcastFeed != null && e.PodcastFeed.Id == feedID && e.NewEpisode == true).ToList();
            }
        }

        public IList<PodcastEpisode> GetDownloadedEpisodes(int limitCount = 0)
        {
            lock(_contextFactory)
            {
                // Downloaded means a non-null, non-empty file path; limitCount works as in
                // GetFeedEpisodes.
                IQueryable<PodcastEpisode> q = _dbContext.Episodes.Where(
                             e => e.EpisodeFilePath != null && e.EpisodeFilePath != "").OrderByDescending(e => e.EpisodeDate).AsQueryable();

                if (limitCount != 0)
                {
                    q = q.Take(limitCount);
                }

                var episodes = q.ToList();

                // Each episode's PodcastFeed is touched so the association is loaded before the
                // list leaves the lock.
                foreach(var e in episodes)
                    {
                        // by calling GetFeedId, we read feedId from episodes EpisodesType
                        var feed = e.PodcastFeed;
                    }

                return episodes;
            }
        }

        public int GetDownloadedEpisodesCount()
        {
            lock(_contextFactory)
            {
                // Uses the same condition as GetDownloadedEpisodes, so it matches that method's
                // unlimited list length.
                return (_dbContext.Episodes.Where(e => e.EpisodeFilePath != null && e.EpisodeFilePath != "").Count());
            }
        }

        public PodcastFeed AddFeed(PodcastFeed newFeed)
        {
            lock(_contextFactory)
            if (newFeed != null && !string.IsNullOrEmpty(newFeed.Uri))
                {
                    // A null feed, an empty Uri or a Uri that is already stored all lead to the
                    // null return below, with nothing inserted.
                    if (!FeedWithUriExists(newFeed.Uri))
                    {
                        _dbContext.Feeds.InsertOnSubmit(newFeed);
                        // If the save fails, the context is reset and the exception propagates, so
                        // nothing is returned.
                        SaveChanges();

                        // Reads the stored feed back by Uri, so the caller gets the entity the
                        // context tracks, with its database-assigned values.
                        var acceptedFeed = _dbContext.Feeds.Where(f => f.Uri.Equals(newFeed.Uri)).FirstOrDefault();
                        return acceptedFeed;
                    }
                }
            return null;
        }

        public void DeleteFeed(int feedId)
        {
            lock(_contextFactory)
            {
                var feedToDelete = _dbContext.Feeds.Where(f => f.Id == feedId).FirstOrDefault();
                if (feedToDelete != null)
                {
                    // The deletion is only queued; SaveChanges sends it.
                    _dbContext.Feeds.DeleteOnSubmit(feedToDelete);
                    SaveChanges();
                }
            }
        }

        public void RefreshPodcastFeedFromRss(int feedId, PodcastPlayer.Common.RssReader.RssFeed rssfeed)
        {
            lock(_contextFactory)
            {
                // A missing feed throws ArgumentNullException carrying the id in its message.
                var feed = GetFeed(feedId);

                if (feed == null)
                    throw new ArgumentNullException("feedId " + feedId);

                // The title is checked before any field is changed, so a rejected response leaves
                // the feed untouched and nothing is saved.
                if (string.IsNullOrEmpty(rssfeed.Title))
                    throw new ArgumentNullException("Rss answer doesnt have title!");

                feed.Title = rssfeed.Title;
                feed.Link = rssfeed.Link;
                feed.LogoUri = rssfeed.LogoUri;

                feed.DescriptionFilePath = PodcastPlayer.Common.IsolatedStorage.FeedPersistanceUtils.saveFeedDescriptionToFileIfNotExists(rssfeed.Title, rssfeed.Description);
                
                // Must be read before LastUpdate is overwritten below: a LastUpdate still equal to
                // the context's default value marks this as the feed's first successful refresh.
                var firstRefreshSuccess = feed.LastUpdate == PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE;
                feed.LastUpdate = DateTime.Now;
                
                foreach(var item in rssfeed.items)
                {
                    bool alreadyExists;
                    // Items are matched by GUID when they have one, otherwise by title; because
                    // new episodes are added to feed.Episodes inside this loop, an item repeated
                    // in the same response is added once.
                    if(!string.IsNullOrEmpty(item.GUID))
                    {
                        alreadyExists = feed.Episodes.Where(e => e.GUID == item.GUID).Any();
                    } else {
                        alreadyExists = feed.Episodes.Where(e => e.Title == item.Title).Any();
                    }

                    if (!alreadyExists)
                    {
                        var episode = new PodcastEpisode();
                        episode.GUID = item.GUID;
                        episode.Title = item.Title;
                        episode.EpisodeUri = item.EnclosureUri;
                        episode.EpisodeDataType = item.EnclosureType;
                        episode.EpisodeSizeBytes = item.EnclosureLength;
                        episode.Link = item.Link;
                        episode.EpisodeDate = item.PublishDateTime;
                        
                        episode.DescriptionFilePath = PodcastPlayer.Common.IsolatedStorage.FeedPersistanceUtils.saveEpisodeDescriptionToFileIfNotExists(feed.Title, episode.Title, item.Description);
                        
                        episode.DurationString = item.DurationString;
                        episode.NewEpisode = true;

                         // On the first refresh every episode is marked as not new, so a feed's
                         // whole back catalogue is not flagged as new.
                         if (firstRefreshSuccess)
                        {
                            // feed updated first time, mark that there are no new episodes
                            episode.NewEpisode = false;
                        }

                        feed.Episodes.Add(episode);
                        // The episode is attached to the feed and queued for insertion; both are
                        // written by the SaveChanges at the end.
                        _dbContext.Episodes.InsertOnSubmit(episode);
                    }
                }
                
                // The feed type is inferred only while it is UNKNOWN, from the episode with the
                // latest EpisodeDate, including episodes just added; a feed with no episodes stays
                // UNKNOWN.
                if (feed.FeedType == PodcastFeed.PodcastFeedType.UNKNOWN) 
                {
                    var lastEpisode = feed.Episodes.OrderByDescending(e => e.EpisodeDate).FirstOrDefault();
                    if( lastEpisode != null)
                    {
                        // try figure out feedtype from last episode episodetype

                        switch (lastEpisode.EpisodeContentType) 
                        {
                            case PodcastEpisode.EpisodeType.AUDIO :
                                feed.FeedType = PodcastFeed.PodcastFeedType.AUDIO;
                                break;
                            case PodcastEpisode.EpisodeType.VIDEO:
                                feed.FeedType = PodcastFeed.PodcastFeedType.VIDEO;
                                break;
                            // Any content type other than audio or video makes the feed OTHER, so
                            // it is no longer UNKNOWN and is not inferred again.
                            default:
                                feed.FeedType = PodcastFeed.PodcastFeedType.OTHER;
                                break;
                        }
                    }
                }
                
                // A successful refresh clears any failure recorded earlier by
                // PodcastFeedRefreshFailed.
                feed.LastRefreshFailed = false;
            	feed.LastRefreshFailedErrorText = string.Empty;

                SaveChanges();
            }
        }

        public void PodcastFeedRefreshFailed(int feedId, string failedMessage)
        {
            lock(_contextFactory)
            {
                var feed = GetFeed(feedId);
                if (feed == null)
                    throw new ArgumentNullException("feedId " + feedId);

                // Only the failure flag and message change; LastUpdate and the episodes stay as
                // they were.
                feed.LastRefreshFailed = true;
                feed.LastRefreshFailedErrorText = failedMessage;
                SaveChanges();
            }
        }

        public PodcastFeed GetFirstAutomaticUpdateFeed()
        {
            lock(_contextFactory)
            {
                // At 18:00 the cutoff is 12:00: feeds never updated automatically, or last updated
                // before 12:00, qualify.
                var timelimit = DateTime.Now.Subtract(TimeSpan.FromHours(6));
                // Picks the enabled feed whose LastAutomaticUpdateDate is oldest, or null when
                // none is due.
                var firstFeed = _dbContext.Feeds.Where(feed => feed.AutomaticUpdate)
                        .Where(feed => (feed.LastAutomaticUpdateDate == null || feed.LastAutomaticUpdateDate < timelimit))
                        .OrderBy(feed => feed.LastAutomaticUpdateDate).FirstOrDefault();
                return firstFeed;
            }
        }
        
        public void PodcastFeedAutomaticallyUpdated(int feedId)
        {
            lock(_contextFactory)
            {
                var feed = GetFeed(feedId);
                if (feed == null)
                    throw new ArgumentNullException("feedId " + feedId);
                // Stamping the current time keeps this feed out of GetFirstAutomaticUpdateFeed for
                // the next six hours.
                feed.LastAutomaticUpdateDate = DateTime.Now;
                SaveChanges();
            }
        }

        public void PodcastFeedLogoDownloaded(int feedId, string logoPath)
        {
            lock(_contextFactory)
            {
                var feed = GetFeed(feedId);
                if (feed == null)
                    throw new ArgumentNullException("feedId " + feedId);

                feed.LogoPath = logoPath;
                // Setting ShowFeedLogo makes the feed count in GetShowLogoFeedCount as long as
                // logoPath is not empty.
                feed.ShowFeedLogo = true;
                SaveChanges();
            }
        }

        /// <summary>
        /// Saves the changes to Database 
        /// </summary>
        /// <exception cref="System.Exception">Rethrows all exceptions from the DatabaseContext and rollbacks all changes from LinQ Database Context</exception>
        public void SaveChanges()
        {
            lock(_contextFactory)            
            {
                try
                {
	                // Submits every pending insert, delete and update the context tracks,
	                // including changes made by other methods of this repository.
	                _dbContext.SubmitChanges();
                }
                catch(Exception e)
                {
                    // Resetting drops all unsubmitted changes and tracked entities, so after a
                    // failure the repository starts from a fresh context.
                    ResetContext();
                    throw e;
                }
            }
        }


        public void Dispose()
        {
            lock(_contextFactory)
            Dispose(true);
        }
        
        #endregion
        
        /// <summary>
        /// Disposes the current context before creating the next one.
        /// </summary>
        public void ResetContext()
        {
            lock(_contextFactory)
            {
                if (_dbContext != null)
                {
                    _dbContext.Dispose();
                }
                _dbContext = _contextFactory.Create();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The context is disposed only when disposing is true.
                if (disposing)
                {
                    if (_dbContext != null)
                    {
                        _dbContext.Dispose();
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Wraps text in an html element with a UTF-8 content-type meta tag; null or empty text
        /// gives the bare shell.
        /// </summary>
        private static String MakeStringHtml(String text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "<html><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" /></html>";
            }

            // The prefix is checked before trimming, so text with leading whitespace in front of
            // "<html>" is wrapped again instead of returned as is.
            if (text.StartsWith("<html>"))
            {

                return text.Trim();

            }
            else
            {
                return "<html><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />" + text.Trim() + "</html>";
            }


        }

    }
}

/*
 * Creates PodcastPlayerDataContext instances and, on construction, makes sure the local database
 * exists and its schema matches the current version. A missing database is created and stamped
 * with CURRENT_DB_VERSION. An existing one goes through the version steps in ascending order, each
 * checking the stored version, applying its changes, stamping the new version and executing before
 * the next step reads the version again. Create is used by both steps and by callers; the internal
 * steps dispose their contexts with using.
 */
using PodcastPlayer.DataAccess.Model;
using Microsoft.Phone.Data.Linq;

namespace PodcastPlayer.DataAccess
{
    // http://stackoverflow.com/questions/8624161/wp7-linq-to-sql-database-update-without-deletion
    public class PodcastPlayerDataContextFactory
    {
        public PodcastPlayerDataContextFactory()
        {
            // Order matters: a fresh database is stamped with CURRENT_DB_VERSION here, so every
            // check in UpdateDbVersionIfNeeded then fails and no column or index is added a second
            // time.
            CreateDbIfNotExists();
            UpdateDbVersionIfNeeded();
        }

        public PodcastPlayerDataContext Create()
        {
            return new PodcastPlayerDataContext();
        }

        private void CreateDbIfNotExists()
        {
            using (var ctx = Create())
            {
                if(!ctx.DatabaseExists())
                {
                    ctx.CreateDatabase();
                    ctx.SubmitChanges();

                    // A newly created database already has every mapped column and index, so it is
                    // only stamped with the latest version rather than upgraded step by step.
                    var updater = ctx.CreateDatabaseSchemaUpdater();
                    updater.DatabaseSchemaVersion = CURRENT_DB_VERSION;
                    updater.Execute();
                }
            }
        }

        static int V2_DB_VERSION = 2;
        static int V3_DB_VERSION = 3;
        static int V4_DB_VERSION = 4;
        static int V5_DB_VERSION = 5;
        static int V6_DB_VERSION = 6;
        /// <summary>
        /// When a model gains a column, add a step with a higher version at the end of
        /// UpdateDbVersionIfNeeded and point this at it, so new and upgraded databases end with the
        /// same schema.
        /// </summary>
        static int CURRENT_DB_VERSION = V6_DB_VERSION;

        private void UpdateDbVersionIfNeeded()
        {
            using (var ctx = Create())
            {
                var updater = ctx.CreateDatabaseSchemaUpdater();
                if (updater.DatabaseSchemaVersion < V2_DB_VERSION)
                {
                    updater.AddColumn<PodcastFeed>("LastAutomaticUpdateDateString");
                    updater.AddColumn<PodcastFeed>("EpisodeGUIDadded");
                    updater.AddColumn<PodcastEpisode>("DurationString");
                    updater.AddColumn<PodcastEpisode>("GUID");
                    // PodcastFeed modified also so update is necessary
                    updater.DatabaseSchemaVersion = V2_DB_VERSION;
                    updater.Execute();
                }

                // A new updater is created before each check so the version it reads includes the
                // previous step's Execute.
                updater = ctx.CreateDatabaseSchemaUpdater();
                if (updater.DatabaseSchemaVersion < V3_DB_VERSION)
                {
                    updater.AddColumn<PodcastFeed>("FavouriteIndex");
                    updater.AddColumn<PodcastFeed>("LastRefreshFailed");
                    updater.AddColumn<PodcastFeed>("LastRefreshFailedErrorText");
                    updater.AddColumn<PodcastFeed>("FeedType");
                    updater.AddColumn<PodcastFeed>("Username");
                    updater.AddColumn<PodcastFeed>("Password");
                    updater.AddIndex<PodcastEpisode>("episodedate_value");
                    updater.AddColumn<PodcastFeed>("ShowFeedLogo");
                    updater.AddColumn<PodcastEpisode>("EpisodeDownloaded");
                    updater.AddColumn<PodcastFeed>("EpisodesToKeep");
                    updater.AddColumn<PodcastFeed>("LastAutomaticUpdateDate");
                    // LogoPath must be added to PodcastFeed
                    updater.AddColumn<PodcastFeed>("LogoPath");
                    // PodcastEpisode also modified (episode downloaded)
                    updater.DatabaseSchemaVersion = V3_DB_VERSION;
                    updater.Execute();
                    // Set a few values
                    // First 10 have feed logo
                    // The rest do not
                    int i = 0;
                    // Runs only after Execute has added the columns. Example with 12 feeds: the
                    // first 10 enumerated get ShowFeedLogo true and the last 2 false; all 12 get
                    // EpisodesToKeep 2 and FavouriteIndex 1.
                    foreach (PodcastFeed feed in ctx.Feeds)
                    {
                        feed.ShowFeedLogo = (i < 10 ? true : false);
                        feed.EpisodesToKeep = 2;
                        feed.FavouriteIndex = 1;
                        i++;
                    }
                    ctx.SubmitChanges();
                }

                 updater = ctx.CreateDatabaseSchemaUpdater();
                 if (updater.DatabaseSchemaVersion < V4_DB_VERSION)
                 {
                    // This step changes no schema; it only stamps version 4 and sets every feed's
                    // LogoPath to an empty string.
                    updater.DatabaseSchemaVersion = V4_DB_VERSION;
                    updater.Execute();

                    foreach(PodcastFeed feed in ctx.Feeds)
                    {
                        feed.LogoPath = "";
                    }
                    ctx.SubmitChanges();
                 }

                 updater = ctx.CreateDatabaseSchemaUpdater();
                 if (updater.DatabaseSchemaVersion < V5_DB_VERSION)
                 {
                     // The index name matches the Index attribute declared on PodcastEpisode.
                     updater.AddIndex<PodcastEpisode>("newepisode_value");
                     updater.DatabaseSchemaVersion = V5_DB_VERSION;
                     updater.Execute();
                 }

                   updater = ctx.CreateDatabaseSchemaUpdater();
                 if (updater.DatabaseSchemaVersion < V6_DB_VERSION)
                 {
                     updater.AddColumn<PodcastFeed>("FoolWpCache");
                     updater.DatabaseSchemaVersion = V6_DB_VERSION;
                     updater.Execute();
                 }
            }
        }
    }
}

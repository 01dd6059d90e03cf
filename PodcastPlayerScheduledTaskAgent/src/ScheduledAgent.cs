/*
 * Runs as a periodic background task that refreshes one podcast feed per run and updates live tile
 * counts. OnInvoke asks the repository for the first feed due for automatic update and marks it.
 * It then downloads that feed's RSS through an observable with three handlers. The next-value
 * handler stores the feed, the error handler records the failure, and the completion handler reads
 * new-episode counts and updates the tiles on the dispatcher. Each handler opens its own
 * repository from one shared context factory, and the error and completion paths call
 * NotifyComplete.
 */
using System;
using System.Diagnostics;
using Microsoft.Phone.Scheduler;
using System.Windows;
using Telerik.Windows.Controls;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using PodcastPlayer.Common.Client;

namespace PodcastPlayerScheduledTaskAgent
{
    public class ScheduledAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Static, so the unhandled-exception handler is attached at most once per process even
        /// when several agent instances are created.
        /// </summary>
        private static volatile bool _classInitialized;

        public ScheduledAgent()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // Attaching to Application.Current is marshalled onto the dispatcher thread rather
                // than done in the constructor's thread.
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                });
            }
        }

        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Only breaks into an attached debugger; e.Handled is never set, so the exception
            // otherwise proceeds as unhandled.
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        protected override void OnInvoke(ScheduledTask task)
        {
            var periodicTask = task as PeriodicTask;

            // Only periodic tasks do work; any other task type ends the run at once.
            if (periodicTask == null)
            {
                NotifyComplete();
                return;
            }

            var contextFactory = new PodcastPlayerDataContextFactory();
            PodcastFeed feedToUpdate;

            using (var repository = new PodcastRepository(contextFactory))
            {
                feedToUpdate = repository.GetFirstAutomaticUpdateFeed();

                if (feedToUpdate != null)
                {
                    // The feed is marked in the same repository scope that selected it, before any
                    // network request starts.
                    repository.PodcastFeedAutomaticallyUpdated(feedToUpdate.Id);
                }
            }

            if (feedToUpdate == null)
            {
                NotifyComplete();
                return;
            }

            var feedUri = feedToUpdate.Uri;
            // A null FoolWpCache is treated as false.
            var foolWpCache = feedToUpdate.FoolWpCache.HasValue &&
                feedToUpdate.FoolWpCache.Value ? true : false;

            HttpClient.GetRssFeed(feedUri, feedToUpdate.Username, feedToUpdate.Password, foolWpCache)
            .Subscribe(rssfeed =>
                {
                    // The first repository was disposed when its using block ended, so every
                    // callback creates a fresh one from the same factory.
                    using (var repository = new PodcastRepository(contextFactory))
                    {
                        try
                        {
                            repository.RefreshPodcastFeedFromRss(feedToUpdate.Id, rssfeed);

                            //Situation where huge amounts of episodes exist for some rss feeds causing
                            //out of memory like situations.
                            //Release the feed as soon as possible after updating.
                            rssfeed = null;
                        }
                        catch(Exception ex)
                        {
                            // A failure while storing the parsed feed is recorded against the feed
                            // instead of escaping the callback.
                            repository.PodcastFeedRefreshFailed(feedToUpdate.Id, ex.Message);
                        }
                    }
                },
                ex =>
                {
                    //Error may be WebException containing HTTP status code.
                    string exceptionMessage = ex.Message;
                    if(ex is System.Net.WebException)
                    {
                        var webException = ex as System.Net.WebException;
                        // For example, a protocol failure produces "HTTP status:ProtocolError
                        // message:" followed by the exception text.
                        exceptionMessage = "HTTP status:" + webException.Status + " message:"
                            + webException.Message;
                    }

                    using (var repository = new PodcastRepository(contextFactory))
                    {
                        //If recording the failure fails, record that exception's message instead.
                        try
                        {
                            repository.PodcastFeedRefreshFailed(feedToUpdate.Id, exceptionMessage);
                        }
                        catch(Exception exx)
                        {
                            // If this second attempt also throws, the exception leaves the handler
                            // and NotifyComplete below is not reached.
                            repository.PodcastFeedRefreshFailed(feedToUpdate.Id, exx.Message);
                        }
                    }
                    NotifyComplete();
                },
                () =>
                {
                    // Both counts stay 0 unless both repository reads succeed, and on failure the
                    // tiles are not touched.
                    int newEpisodesCountTotal = 0, feedNewEpisodesCount = 0;

                    using (var repository = new PodcastRepository(contextFactory))
                    {
                        try
                        {
                            newEpisodesCountTotal = repository.GetTotalNewEpisodesCount();
                            feedNewEpisodesCount = repository.GetFeedNewEpisodesCount(feedToUpdate.Id);
                        }
                        catch(Exception ex)
                        {
                            repository.PodcastFeedRefreshFailed(feedToUpdate.Id, ex.Message);
                            NotifyComplete();
                            return;
                        }
                    }
                    
                    // Tile updates run on the dispatcher, and NotifyComplete is called only after
                    // both tiles have been written.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        UpdateTotalTileCount(newEpisodesCountTotal);
                        UpdateFeedTileCount(feedToUpdate.Id, feedNewEpisodesCount);
                        //NotifyComplete tells the system that the agent is done working.
                        NotifyComplete();
                    });

                    
                });
        }

        private static void UpdateTotalTileCount(int count)
        {
            // The main tile is looked up by the feeds page URI; if it isn't pinned, there is
            // nothing to update.
            var tile = LiveTileHelper.GetTile(new Uri(PodcastPlayer.Common.ViewUris.FEEDS_PAGE, UriKind.Relative));

            if (tile == null)
            {
                return;
            }

            // Iconic tile data is used where the newer tile templates are supported, extended data
            // otherwise.
            if (LiveTileHelper.AreNewTilesSupported)
            {
                var tileData = new RadIconicTileData
                {
                    Count = count
                };

                LiveTileHelper.UpdateTile(tile, tileData);
            }
            else
            {
                var tileData = new RadExtendedTileData
                {
                    Count = count
                };

                LiveTileHelper.UpdateTile(tile, tileData);
            }
        }

        private static void UpdateFeedTileCount(int feedId, int count)
        {
            // A per-feed tile is found by its query string; for feedId 7 the URI is FEEDS_PAGE +
            // "?" + FEED_PARAM + "=7".
            var tile = LiveTileHelper.GetTile(new Uri(PodcastPlayer.Common.ViewUris.FEEDS_PAGE +
                "?" + PodcastPlayer.Common.ViewUris.FEED_PARAM + "=" + feedId, UriKind.Relative));

            if (tile == null)
            {
                return;
            }

            // Per-feed tiles use extended data even when newer templates are supported.
            var tileData = new RadExtendedTileData
            {
                Count = count
            };

            LiveTileHelper.UpdateTile(tile, tileData);
        }
    }
}

/*
 * Creates and refreshes start-screen tiles: one main tile for the feeds page, and one for each
 * pinned podcast. Each tile shows a count of new episodes taken from the feed service. Tiles are
 * found only by their navigation URI: the feeds page alone for the main tile, and the same page
 * with a feed-id query for a podcast. The private helpers build and parse these URIs. Creating a
 * tile first deletes any tile with the same URI, count updates do nothing when no tile is pinned,
 * and UpdateTile routes any tile to the right update by its URI.
 */
using System;
using Microsoft.Phone.Shell;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Common;
using Telerik.Windows.Controls;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.Service;

namespace PodcastPlayer.Service
{
    public class TileService : ITileService
    {
        /// <summary>
        /// Source of the new-episode counts and the feed details used to fill the tiles.
        /// </summary>
        private IFeedService _feedService;
        public TileService(IFeedService feedService)
        {
            _feedService = feedService;
        }

        public void CreateMainTile()
        {
            ShellTile mainTile = GetMainTile();
            Uri uri = GetMainTileUri();

            // An existing main tile is deleted and recreated instead of updated, so its whole look
            // is rebuilt, not just the count.
            if (mainTile != null)
            {
                mainTile.Delete();
            }

            int totalEpisodesCnt = _feedService.GetTotalNewEpisodesCount();

            // When the helper reports that newer tile types are available, an iconic tile with
            // large and small icons is built; otherwise an extended tile with a single background
            // image.
            if (LiveTileHelper.AreNewTilesSupported)
            {
                RadIconicTileData tileData = new RadIconicTileData()
                {
                    Count = totalEpisodesCnt,
                    Title = Localization.Localization.TXT_WPODDER,
                    IconImage = new Uri("/Images/podcastplayer_valk_202x202.png", UriKind.Relative),
                    SmallIconImage = new Uri("/Images/podcastplayer_valk_110x110.png", UriKind.Relative),
                };
                LiveTileHelper.CreateTile(tileData, uri, false);
            }
            else
            {
                RadExtendedTileData tileData = new RadExtendedTileData()
                {
                    Count = totalEpisodesCnt,
                    Title = Localization.Localization.TXT_WPODDER,
                    BackgroundImage = new Uri("/Images/podcastplayer_valk_173x173.png", UriKind.Relative),                                     
                    IsTransparencySupported = true
                };
                LiveTileHelper.CreateTile(tileData, uri, false);
            }
        }

        public void CreateFeedTile(int feedId)
        {
            ShellTile feedTile = GetFeedTile(feedId);
            if (feedTile != null)
            {
                // The old tile is deleted at once, but the new one is created only when GetFeed
                // emits, and each emitted feed calls CreateTile.
                feedTile.Delete();
            }

            _feedService.GetFeed(feedId)
                .Subscribe(feed =>
                {
                    int newEpisodesCnt = _feedService.GetFeedNewEpisodesCount(feedId);

                    RadExtendedTileData tileData;

                    // Without a logo, the podcast title is shown over the default logo. With a
                    // logo, the title is empty and transparency is off, so the logo alone fills
                    // the tile. Both images are read from isolated storage through isostore: URIs.
                    if (string.IsNullOrEmpty(feed.LogoPath))
                    {
                        //if tile has a text title use the default logo
                        tileData = new RadExtendedTileData()
                        {
                            Title = feed.Title,
                            Count = newEpisodesCnt,
                            BackgroundImage = new Uri("isostore:/" + FeedPersistanceUtils.DEFAULT_LOGO_ISOLATED_PATH,
                                UriKind.Absolute),
                            IsTransparencySupported = true
                        };                        
                    }
                    else
                    {
                        tileData = new RadExtendedTileData()
                        {
                            Title = "",
                            Count = newEpisodesCnt,
                            BackgroundImage = new Uri("isostore:/" + feed.LogoPath,
                                UriKind.Absolute),
                            IsTransparencySupported = false
                        };  
                    }                   

                    LiveTileHelper.CreateTile(tileData, GetFeedTileUri(feedId), false);
                });

        }

        public void UpdateMainTileNewCount()
        {
            var mainTile = GetMainTile();
            // Nothing is pinned, so there is nothing to update; this method never creates a tile.
            if (mainTile == null)
            {
                return;
            }

            int totalEpisodesCnt = _feedService.GetTotalNewEpisodesCount();
            // Uses the same check as CreateMainTile, so the update builds the same tile type that
            // creation chose.
            if (LiveTileHelper.AreNewTilesSupported)
            {
                RadIconicTileData tileData = new RadIconicTileData()
                {
                    Count = totalEpisodesCnt
                };
                LiveTileHelper.UpdateTile(mainTile, tileData);
            }
            else
            {
                RadExtendedTileData tileData = new RadExtendedTileData()
                {
                    Count = totalEpisodesCnt
                };
                LiveTileHelper.UpdateTile(mainTile, tileData);
            }
        }

        public void UpdateFeedTileNewCount(int feedId)
        {
            ShellTile feedTile = GetFeedTile(feedId);
            if (feedTile == null)
            {
                return;
            }

            int newEpisodesCnt = _feedService.GetFeedNewEpisodesCount(feedId);
            RadExtendedTileData tileData = new RadExtendedTileData()
            {
                Count = newEpisodesCnt
            };
            LiveTileHelper.UpdateTile(feedTile, tileData, true);
        }

        public void ResetFeedTileNewCount(int feedId)
        {
            ShellTile feedTile = GetFeedTile(feedId);
            if (feedTile == null)
            {
                return;
            }

            // The count is set straight to zero instead of being asked from the feed service.
            RadExtendedTileData tileData = new RadExtendedTileData()
            {
                Count = 0
            };
            LiveTileHelper.UpdateTile(feedTile, tileData, true);
        }

        public void UpdateTile(ShellTile tileToUpdate)
        {
            string uri = tileToUpdate.NavigationUri.ToString();
            // The main tile's URI is the feeds page with no query, so an exact match picks it; any
            // other URI is treated as a possible feed tile.
            if (uri.Equals(ViewUris.FEEDS_PAGE))
            {
                UpdateMainTileNewCount();
            }
            else
            {
                int feedId = GetFeedIdFromUri(uri);
                // A URI without a parsable feed id gives 0, and such tiles are left unchanged.
                if (feedId > 0)
                {
                    UpdateFeedTileNewCount(feedId);
                }
            }
        }

        #region Private methods

        private ShellTile GetFeedTile(int feedId)
        {
            Uri uri = GetFeedTileUri(feedId);
            return LiveTileHelper.GetTile(uri);
        }

        private ShellTile GetMainTile()
        {
            Uri uri = GetMainTileUri();
            return LiveTileHelper.GetTile(uri);
        }

        private Uri GetMainTileUri()
        {
            return new Uri(ViewUris.FEEDS_PAGE, UriKind.Relative);
        }

        private Uri GetFeedTileUri(int feedId)
        {
            // For feed 12 this gives the feeds page, then "?", the feed parameter name, "=" and
            // 12; GetFeedIdFromUri reverses it.
            return new Uri(ViewUris.FEEDS_PAGE + "?" + ViewUris.FEED_PARAM + "=" + feedId, UriKind.Relative);
        }

        private int GetFeedIdFromUri(string uriString)
        {
            int feedId = 0;
            // Scans the query's key=value pairs for the feed parameter, so a query of the form
            // param=12&x=1 yields 12. It returns 0 when there is no query, no such key, or a value
            // that is not an integer. It stops at the first matching key even if that value fails
            // to parse.
            var parts = uriString.Split('?');
            if (parts.Length > 1)
            {
                var args = parts[1].Split('&');
                foreach (var arg in args)
                {
                    var keyVal = arg.Split('=');
                    if (keyVal.Length > 1
                        && keyVal[0] == ViewUris.FEED_PARAM)
                    {
                        int feedIdValue;
                        bool parsed = int.TryParse(keyVal[1], out feedIdValue);
                        if (!parsed)
                        {
                            break;
                        }

                        feedId = feedIdValue;
                        break;
                    }
                }
            }

            return feedId;
        }
        #endregion
    }
}

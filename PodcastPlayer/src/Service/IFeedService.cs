/*
 * Contract for feed subscriptions and their episodes: adding, removing and refreshing feeds,
 * reading episode lists, and toggling an episode's new or old flag. Lookups and changes return
 * observables, while the counts and FeedWithUriExists answer synchronously. SaveChanges is a
 * separate call with no result.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using PodcastPlayer.Common.OPML;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.Service
{
	public interface IFeedService
	{
		IObservable<PodcastFeed> AddFeed(string uri, string title, string logoUri);

		IObservable<bool> RemoveFeed(int feedId);

		/// <summary>
		/// Answers synchronously, so a caller can check for an existing subscription before calling
		/// AddFeed.
		/// </summary>
		bool FeedWithUriExists(string uri);

		IObservable<IList<PodcastFeed>> GetFeeds();

		IObservable<PodcastFeed> RefreshFeed(int feedId);

		IObservable<PodcastFeed> GetFeed(int feedId);

		IObservable<PodcastEpisode> GetEpisode(int episodeId);

		IObservable<IList<PodcastEpisode>> GetFeedEpisodes(int feedId, int limitCount = 0);

		IObservable<IList<PodcastEpisode>> GetAllNewEpisodes();

		IObservable<IList<PodcastEpisode>> GetFeedNewEpisodes(int feedId);

		int GetFeedEpisodesCount(int feedId);

		IObservable<PodcastEpisode> MarkEpisodeAsOld(int episodeId);

		IObservable<PodcastEpisode> MarkEpisodeAsNew(int episodeId);

		IObservable<PodcastFeed> MarkAllFeedEpisodesOld(int feedId);

		IObservable<IList<PodcastEpisode>> GetDownloadedEpisodes(int limitCount = 0);

		int GetFeedNewEpisodesCount(int feedId);

		int GetTotalNewEpisodesCount();

		int GetFeedWithShowLogoCount();

		void SaveChanges();
	}
}

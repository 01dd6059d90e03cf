/*
 * Contract for starting background or foreground episode downloads, querying and cancelling them,
 * and trashing an episode. TrashEpisode yields the affected PodcastEpisode rather than Unit.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.Service
{
	public interface IEpisodeDownloadService
	{
		IObservable<Unit> DownloadEpisodeOnBackground(int episodeId);

		IObservable<Unit> DownloadEpisodeOnForeground(int episodeId);

		EpisodeDownloadState GetEpisodeDownloadState(int episodeId);

		IObservable<EpisodeDownloadState> GetAllEpisodeDownloadStates();

		IObservable<Unit> CancelEpisodeDownload(int episodeId);

		IObservable<PodcastEpisode> TrashEpisode(int episodeId);
	}
}

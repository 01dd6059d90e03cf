/*
 * Contract for playlist editing and playback control. Episodes are addressed by integer id, and
 * most actions return IObservable<Unit>, which signals completion rather than carrying a value.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.DataAccess.Model;

namespace PodcastPlayer.Service
{
	public interface IAudioPlayerService
	{
		#region Playlist Management

		IObservable<Unit> PlayNow(int episodeId);

		IObservable<Unit> AddToPlaylist(int episodeId);

		IObservable<Unit> RemoveFromPlaylist(int episodeId);

		IObservable<Unit> MoveInPlaylist(int episodeId, int newIndex);

		/// <summary>
		/// Returns one episode's state directly, unlike the observable form on the next member.
		/// </summary>
		EpisodePlayState GetEpisodePlayState(int episodeId);

		IObservable<EpisodePlayState> GetAllEpisodePlayStates();

		#endregion

		#region PlaybackControls

		void UVCModeChanged();

		void Init();

		/// <summary>
		/// Position can be both read and assigned here, while MaxPosition can only be read.
		/// </summary>
		TimeSpan CurrentPosition
		{
			get;
			set;
		}

		TimeSpan MaxPosition
		{
			get;
		}

		bool Playing
		{
			get;
		}
		bool Buffering
		{
			get;
		}

		IObservable<Unit> Play();

		IObservable<Unit> Pause();

		IObservable<Unit> Stop();

		IObservable<Unit> StopAndReset();

		IObservable<Unit> SkipNext();

		#endregion
	}
}

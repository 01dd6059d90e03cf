/*
 * Contract for user settings covering lock-screen running, background tasks, stream display, UVC
 * mode and the last run version. Changes are written out through SaveSettings.
 */
using PodcastPlayer.Common.Audio;

namespace PodcastPlayer.Service
{
	public interface ISettingsService
	{
		bool RunOnLockedScreen
		{
			get;
			set;
		}

		bool AllowBackgroundTasks
		{
			get;
			set;
		}

		bool ShowStreamInEpisodeList
		{
			get;
			set;
		}

		UVCMode UVCMode
		{
			get;
			set;
		}

		string LastRunVersion
		{
			get;
			set;
		}

		void SaveSettings();
	}
}

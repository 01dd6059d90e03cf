/*
 * Lists the condition a queued episode download is waiting on, with NOTHING meaning no condition.
 */
namespace PodcastPlayer.Service
{
	public enum EpisodeDownloadWaitingState
	{
		NOTHING,
		EXTERNAL_POWER,
		EXTERNAL_POWER_DUE_TO_BATTERY_SAVER_MODE,
		NON_VOICE_BLOCKING_NETWORK,
		WIFI
	}
}

/*
 * Contract for checking trial status and low-memory devices, and for enabling the app to run under
 * the lock screen.
 */
namespace PodcastPlayer.Service
{
	public interface IPhoneInfoService
	{
		bool IsTrial();

		bool IsLowMemoryDevice();

		void EnableRunOnLockedScreen();
	}
}

/*
 * Contract for showing error, info and OK/Cancel messages; the last returns the user's choice as a
 * bool.
 */
namespace PodcastPlayer.Service
{
	public interface IMessageService
	{
		void ShowErrorMessage(string caption, string message);

		void ShowInfoMessage(string caption, string message);

		bool ShowOkCancelMessage(string caption, string message);
	}
}

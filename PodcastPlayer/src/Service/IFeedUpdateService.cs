/*
 * Contract for queueing feed view models for update and for checking, by feed id, whether a feed
 * is currently updating.
 */
using PodcastPlayer.ViewModels;

namespace PodcastPlayer.Service
{
	public interface IFeedUpdateService
	{
		void AddToUpdateQueue(FeedDetailsViewModel vm);

		bool IsUpdating(int feedId);
	}
}

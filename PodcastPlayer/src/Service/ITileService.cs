/*
 * Contract for creating the main and per-feed live tiles, updating or resetting their new-episode
 * counts, and refreshing a given ShellTile.
 */
using Microsoft.Phone.Shell;

namespace PodcastPlayer.Service
{
	public interface ITileService
	{
		void CreateMainTile();

		void CreateFeedTile(int feedId);

		void UpdateMainTileNewCount();

		void UpdateFeedTileNewCount(int feedId);

		void ResetFeedTileNewCount(int feedId);

		void UpdateTile(ShellTile tileToUpdate);
	}
}

/*
 * Contract with two calls: EnsureTasks to set up scheduled tasks and ClearTasks to remove them.
 */
namespace PodcastPlayer.Service
{
	public interface IScheduledTasksService
	{
		void EnsureTasks();
		void ClearTasks();
	}
}

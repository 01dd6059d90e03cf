/*
 * Registers and removes the app's two background agents with the phone's ScheduledActionService: a
 * resource-intensive task and a periodic task, each identified by a fixed name. EnsureTasks adds
 * both only when the settings allow background tasks, and ClearTasks removes whichever of them
 * exists. Add failures are swallowed, so neither public method reports whether registration
 * worked.
 */
using PodcastPlayer.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Resources;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Info;
using Microsoft.Phone.Scheduler;

namespace PodcastPlayer.Service
{
    public class ScheduledTasksService : IScheduledTasksService
    {
        #region fields

        private IPhoneInfoService _trialService;
        private ISettingsService _settingsService;
        /// <summary>
        /// The scheduler identifies tasks by these names; Find and Remove use them to reach the
        /// tasks that Add registered, including ones registered during an earlier run.
        /// </summary>
        private static readonly string resourceIntensiveTaskName = "wpodderupdate";
        private static readonly string periodicTaskName = "wpodderperiodic";

        #endregion

        #region ctors

        public ScheduledTasksService(IPhoneInfoService trialService, ISettingsService settingsService)
        {
            _trialService = trialService;
            _settingsService = settingsService;
        }

        #endregion

        #region private methods

        private void RemoveResourceIntensiveTask()
        {
            // Remove is called only after Find returns a task of the expected type, so clearing
            // does nothing when no task is registered.
            ResourceIntensiveTask resourceTask = ScheduledActionService.Find(resourceIntensiveTaskName) as ResourceIntensiveTask;
            if (null != resourceTask)
            {
                ScheduledActionService.Remove(resourceIntensiveTaskName);
            }
        }

        private void RemovePeriodicTask()
        {
            PeriodicTask periodicTask = ScheduledActionService.Find(periodicTaskName) as PeriodicTask;
            if (null != periodicTask)
            {
                ScheduledActionService.Remove(periodicTaskName);
            }
        }

        private void AddResourceIntensiveTask()
        {
            // Create a scheduled resource
            ResourceIntensiveTask resourceTask = new ResourceIntensiveTask(resourceIntensiveTaskName);
            resourceTask.Description = "WPodder feed updater";

            // Add our resource intensive task
            try
            {
                // Any exception from Add is caught, first by the specific handler and then by the
                // general one, so EnsureTasks still goes on to the periodic task if this one
                // fails.
                ScheduledActionService.Add(resourceTask);
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message.Contains("BNS Error: The action is disabled"))
                {
                }
            }
            catch (Exception)
            {
            }
        }

        private void AddPeriodicTask()
        {
            PeriodicTask periodicTask = new PeriodicTask(periodicTaskName);
            periodicTask.Description = "WPodder tile updater";
            try
            {
                ScheduledActionService.Add(periodicTask);
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message.Contains("BNS Error: The action is disabled"))
                {
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region IScheduledTasksService Members

        public void EnsureTasks()
        {
            // With background tasks disallowed this does nothing and leaves any existing tasks in
            // place; ClearTasks is what removes them.
            if (_settingsService.AllowBackgroundTasks)
            {
                AddResourceIntensiveTask();
                AddPeriodicTask();
            }
        }

        public void ClearTasks()
        {
            RemoveResourceIntensiveTask();
            RemovePeriodicTask();
        }

        #endregion
    }
}

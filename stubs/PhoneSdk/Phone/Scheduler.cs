// Stand-in for Microsoft.Phone.Scheduler: the scheduled tasks the app registers (kept while the program runs)
// and the scheduled task agent, which LaunchForTest runs as the phone does: the agent type named in
// WMAppManifest.xml, invoked on a background thread after the delay.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name)
            : base(name)
        {
        }

        public string Description { get; set; }
    }

    public sealed class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name)
            : base(name)
        {
        }
    }

    public sealed class ResourceIntensiveTask : ScheduledTask
    {
        public ResourceIntensiveTask(string name)
            : base(name)
        {
        }
    }

    public static class ScheduledActionService
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, ScheduledAction> actions = new Dictionary<string, ScheduledAction>();
        private static TaskCompletionSource<bool> agentRun;

        public static void Add(ScheduledAction action)
        {
            lock (sync)
            {
                if (actions.ContainsKey(action.Name))
                    throw new InvalidOperationException("BNS Error: The action with the name '" + action.Name + "' already exists.");
                // This Add accepts a task without a Description, which the phone requires of a
                // periodic agent's task.
                actions.Add(action.Name, action);
            }
        }

        public static ScheduledAction Find(string name)
        {
            lock (sync)
            {
                ScheduledAction action;
                return actions.TryGetValue(name, out action) ? action : null;
            }
        }

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (sync)
                return actions.Values.OfType<T>().ToList();
        }

        public static void Remove(string name)
        {
            lock (sync)
            {
                if (!actions.Remove(name))
                    throw new InvalidOperationException("BNS Error: No action with the name '" + name + "' exists.");
            }
        }

        /// <summary>Runs the app's scheduled task agent for the named task after the delay.</summary>
        public static void LaunchForTest(string name, TimeSpan delay)
        {
            var task = Find(name) as ScheduledTask;
            if (task == null)
                throw new InvalidOperationException("BNS Error: No scheduled task with the name '" + name + "' exists.");
            var run = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
                agentRun = run;
            var thread = new Thread(() =>
            {
                Thread.Sleep(delay);
                try
                {
                    var agent = (ScheduledTaskAgent)Activator.CreateInstance(PhoneSdk.AppManifests.AgentType("ScheduledTaskAgent"));
                    // The agent runs on a thread of this process with no time limit; on the phone
                    // it runs in its own process and is stopped when its time runs out.
                    agent.Run(task, run);
                }
                catch (Exception e)
                {
                    if (!Application.RaiseUnhandledException(e))
                        Console.Error.WriteLine("Unhandled exception in the scheduled agent: " + e);
                    run.TrySetResult(false);
                }
            }) { IsBackground = true, Name = "ScheduledAgent" };
            thread.Start();
        }

        /// <summary>
        /// Waits until the agent last launched has called NotifyComplete (true) or Abort or failed (false);
        /// also false when the time runs out. True when no agent was launched.
        /// </summary>
        public static bool WaitForAgent(TimeSpan timeout)
        {
            TaskCompletionSource<bool> run;
            lock (sync)
                run = agentRun;
            return run == null || (run.Task.Wait(timeout) && run.Task.Result);
        }
    }

    public abstract class ScheduledTaskAgent
    {
        private TaskCompletionSource<bool> run;

        protected virtual void OnInvoke(ScheduledTask task)
        {
        }

        protected void NotifyComplete()
        {
            if (run != null)
                run.TrySetResult(true);
        }

        /// <summary>
        /// Abort only ends the wait with false here; on the phone it also stops the task from being
        /// scheduled again until the app adds it anew.
        /// </summary>
        protected void Abort()
        {
            if (run != null)
                run.TrySetResult(false);
        }

        internal void Run(ScheduledTask task, TaskCompletionSource<bool> completion)
        {
            run = completion;
            OnInvoke(task);
        }
    }
}

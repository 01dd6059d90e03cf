// Stand-in for Silverlight's System.Windows.Deployment and its Dispatcher: one UI thread that runs
// queued actions in order; an exception in an action goes to Application.UnhandledException.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        public Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        /// <summary>Runs the action on the UI thread and waits for it, as a tap does.</summary>
        public void Invoke(Action a)
        {
            if (CheckAccess())
            {
                a();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { a(); } finally { done.Set(); } });
                done.Wait();
            }
        }

        private void Run()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (!Application.RaiseUnhandledException(e))
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
            }
        }
    }
}

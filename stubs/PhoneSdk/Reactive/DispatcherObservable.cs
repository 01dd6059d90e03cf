// Stand-in for Rx's System.Reactive.Linq.DispatcherObservable (Windows builds only): ObserveOnDispatcher
// delivers notifications on the UI thread of Deployment.Current.Dispatcher.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows;

namespace System.Reactive.Linq
{
    public static class DispatcherObservable
    {
        private static readonly IScheduler scheduler = new UiThreadScheduler();

        public static IObservable<TSource> ObserveOnDispatcher<TSource>(this IObservable<TSource> source)
        {
            return source.ObserveOn(scheduler);
        }

        private sealed class UiThreadScheduler : LocalScheduler
        {
            public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
            {
                var work = new SingleAssignmentDisposable();
                Action run = () =>
                {
                    if (!work.IsDisposed)
                        work.Disposable = action(this, state);
                };
                var dispatcher = Deployment.Current.Dispatcher;
                if (Scheduler.Normalize(dueTime) == TimeSpan.Zero)
                {
                    dispatcher.BeginInvoke(run);
                    return work;
                }
                // Delayed work waits on a timer of the default scheduler and is then queued on the
                // UI thread, where Rx's dispatcher scheduler uses a DispatcherTimer.
                var timer = Scheduler.Default.Schedule(dueTime, () => dispatcher.BeginInvoke(run));
                return new CompositeDisposable(timer, work);
            }
        }
    }
}

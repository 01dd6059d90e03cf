using System;
using System.Windows;

namespace PodcastPlayer.Common.SmartDispatcher
{
    /// <summary>
    /// Runs an action on the UI thread: at once when already there, else queued on its dispatcher.
    /// </summary>
    public static class SmartDispatcher
    {
        public static void BeginInvoke(Action action)
        {
            var dispatcher = Deployment.Current.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}

// Stand-in for Silverlight's System.Windows.Navigation: the arguments of page navigation and a page's
// navigation context (its query string).
using System;
using System.Collections.Generic;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
        Reset
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    /// <summary>
    /// The phone's arguments carry the removed JournalEntry in Entry; this stub gives only its
    /// Source address.
    /// </summary>
    public class JournalEntryRemovedEventArgs : EventArgs
    {
        public JournalEntryRemovedEventArgs(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; private set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }
}

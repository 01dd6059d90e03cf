// Stand-in for Microsoft.Phone.Controls.PhoneApplicationPage: a page with its data context, its query
// string and the navigation overrides the frame calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UIElement
    {
        /// <summary>
        /// DataContext is a plain property here that no child element inherits, unlike
        /// Silverlight's, whose value flows down the element tree.
        /// </summary>
        public object DataContext { get; set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }

        internal void RemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            OnRemovedFromJournal(e);
        }
    }
}

/*
 * Navigates the phone's root frame on behalf of callers and guards back navigation.
 */
using System;
using Microsoft.Phone.Controls;

namespace PodcastPlayer.Service
{
    public class PhoneFrameNavigationService : INavigationService
    {
        #region fields

        private readonly PhoneApplicationFrame _frame;

        #endregion

        #region ctors

        public PhoneFrameNavigationService(PhoneApplicationFrame frame)
        {
            _frame = frame;
        }

        #endregion

        #region INavigationService Members

        public void Navigate(Uri uri)
        {
            // Navigation happens only when App.CheckTrial returns true; otherwise the request is
            // dropped without notice.
            if(App.CheckTrial())
                _frame.Navigate(uri);
        }

        public void GoBack()
        {
            // The CanGoBack check keeps GoBack from throwing when there is no earlier page.
            if (_frame.CanGoBack)
                _frame.GoBack();
        }

        #endregion
    }
}

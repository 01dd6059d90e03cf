/*
 * Answers device questions for other services: trial license state, whether the device has low
 * memory, and keeping the app running under the lock screen. Once that last feature is enabled,
 * the root frame's Obscured and Unobscured events are relayed as PhoneScreenLockedChangedMessage
 * through the MVVM Light messenger.
 */
using System;
using System.IO.IsolatedStorage;
using System.Resources;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PodcastPlayer.Messages;
using PodcastPlayer.LowMemHelper;

namespace PodcastPlayer.Service
{
    public class PhoneInfoService : IPhoneInfoService
    {
        #region fields
        /// <summary>
        /// Static, so all instances share one LicenseInformation.
        /// </summary>
        private static LicenseInformation _licenseInfo = new LicenseInformation();
        #endregion

        #region IPhoneInfoService members
        public bool IsTrial()
        {
            return _licenseInfo.IsTrial();
        }

        public bool IsLowMemoryDevice()
        {
            // Check if the device is a low memory device
            return LowMemoryHelper.IsLowMemDevice;
        }

        public void EnableRunOnLockedScreen()
        {
            // The guard skips everything once idle detection is already disabled, so calling this
            // again does not attach the frame handlers a second time.
            if (PhoneApplicationService.Current.ApplicationIdleDetectionMode != IdleDetectionMode.Disabled)
            {
                PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
                PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
                if (null != rootFrame)
                {
                    rootFrame.Obscured += new EventHandler<ObscuredEventArgs>(rootFrame_Obscured);
                    rootFrame.Unobscured += new EventHandler(rootFrame_Unobscured);
                }
            }
        }

        void rootFrame_Unobscured(object sender, EventArgs e)
        {
            Messenger.Default.Send<PhoneScreenLockedChangedMessage>(new PhoneScreenLockedChangedMessage(false));
        }

        /// <summary>
        /// Obscured sends true and Unobscured sends false, so subscribers can track the lock state
        /// from the last message.
        /// </summary>
        void rootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            Messenger.Default.Send<PhoneScreenLockedChangedMessage>(new PhoneScreenLockedChangedMessage(true));
        }
        #endregion

    }
}

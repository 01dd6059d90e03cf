/*
 * Tells whether the app runs on a low-memory phone, where the system limits an app's working set
 * to less than 90 MB.
 */
using System;
using Microsoft.Phone.Info;

namespace PodcastPlayer.LowMemHelper
{
    public static class LowMemoryHelper
    {
        private const long LOW_MEMORY_LIMIT = 94371840;

        public static bool IsLowMemDevice
        {
            get
            {
                object workingSetLimit;
                // Phones that do not know the property predate low-memory devices.
                if (DeviceExtendedProperties.TryGetValue("ApplicationWorkingSetLimit", out workingSetLimit))
                {
                    return Convert.ToInt64(workingSetLimit) < LOW_MEMORY_LIMIT;
                }
                return false;
            }
        }
    }
}

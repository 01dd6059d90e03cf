// Stand-in for Microsoft.Phone.Info.DeviceExtendedProperties: the device's memory figures, read from this
// machine and process.
using System;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            object value;
            if (!TryGetValue(propertyName, out value))
                throw new ArgumentOutOfRangeException("propertyName", propertyName, "Unknown device property.");
            return value;
        }

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            switch (propertyName)
            {
                case "DeviceTotalMemory":
                case "ApplicationWorkingSetLimit":
                    // The whole memory is available to the app here.
                    propertyValue = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                    return true;
                case "ApplicationCurrentMemoryUsage":
                    propertyValue = Environment.WorkingSet;
                    return true;
                // Other names, such as DeviceName or DeviceManufacturer, give false here, though
                // the phone answers them.
                default:
                    propertyValue = null;
                    return false;
            }
        }
    }
}

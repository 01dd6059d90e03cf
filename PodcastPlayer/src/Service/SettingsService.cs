/*
 * Keeps user settings as strings in the isolated-storage application settings dictionary, each
 * under a fixed short key. Each property reads through a typed getter that falls back to a default
 * when the key is absent. All writes go through one setter that stores value.ToString(). Writes
 * change only the in-memory dictionary until SaveSettings persists it to the device.
 */
using System;
using System.IO.IsolatedStorage;
using PodcastPlayer.Common.Audio;

namespace PodcastPlayer.Service
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// These key strings are what is stored on the device, so renaming one makes earlier saved
        /// values unreachable and the property falls back to its default.
        /// </summary>
        private readonly string RUN_LOCKED_KEY = "runonlocked";
        private readonly string ALLOW_BGTASKS_KEY = "allowbg";
        private readonly string UVC_MODE_KEY = "uvc_mode";
        private readonly string SHOW_STREAM_EPISODE_LIST_KEY = "stream_episodelist";
        private readonly string LAST_RUN_VERSION_KEY = "last_run";

        public SettingsService()
        {
        }

        public bool RunOnLockedScreen
        {
            get
            {
                return GetBoolFromAppSettings(RUN_LOCKED_KEY, false);
            }
            set
            {
                SetInAppSettings(RUN_LOCKED_KEY, value);
            }
        }

        public bool AllowBackgroundTasks
        {
            get
            {
                // Unlike the other flags this one defaults to true, so background tasks stay
                // allowed until the user turns them off.
                return GetBoolFromAppSettings(ALLOW_BGTASKS_KEY, true);
            }
            set
            {
                SetInAppSettings(ALLOW_BGTASKS_KEY, value);
            }
        }

        public bool ShowStreamInEpisodeList
        {
            get
            {
                return GetBoolFromAppSettings(SHOW_STREAM_EPISODE_LIST_KEY, false);
            }
            set
            {
                SetInAppSettings(SHOW_STREAM_EPISODE_LIST_KEY, value);
            }
        }

        public UVCMode UVCMode
        {
            get
            {
                return GetUVCModeFromAppSettings(UVC_MODE_KEY);
            }
            set
            {
                SetInAppSettings(UVC_MODE_KEY, value);
            }
        }

        public string LastRunVersion
        {
            get
            {
                return GetStringFromAppSettings(LAST_RUN_VERSION_KEY, string.Empty);
            }
            set
            {
                SetInAppSettings(LAST_RUN_VERSION_KEY, value);
            }
        }

        public void SaveSettings()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        #region Private methods

        private bool GetBoolFromAppSettings(string key, bool defaultValue)
        {
            bool result;
            // Values are saved as text, so a stored "True" or "False" parses back; a missing key,
            // or text that does not parse as a bool, returns defaultValue instead of throwing.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key)
                && bool.TryParse(IsolatedStorageSettings.ApplicationSettings[key].ToString(), out result))
            {
                return result;
            }

            return defaultValue;
        }

        private string GetStringFromAppSettings(string key, string defaultValue)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                return IsolatedStorageSettings.ApplicationSettings[key].ToString();
            }

            return defaultValue;
        }

        private void SetInAppSettings(string key, object value)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove(key);
            }

            // Every type is stored as its ToString text, which is why each getter parses text
            // back; a null value throws here because ToString is called on it.
            IsolatedStorageSettings.ApplicationSettings[key] = value.ToString();
        }

        private UVCMode GetUVCModeFromAppSettings(string key)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                // Parsing ignores case and accepts the member name that ToString wrote, so a
                // member round-trips; stored text matching no member makes Enum.Parse throw. A
                // missing key gives default(UVCMode), the member whose value is zero.
                return (UVCMode)Enum.Parse(typeof(UVCMode), IsolatedStorageSettings.ApplicationSettings[key].ToString(), true);
            }

            return default(UVCMode);
        }

        #endregion
    }
}

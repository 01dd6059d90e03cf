/*
 * Binds the settings page to ISettingsService. Each property reads and writes the service directly
 * and raises change notification, so the page always shows the service's current values. Setters
 * only assign values on the service; SaveSettingsCommand is the one path here that calls its
 * SaveSettings, and it announces the save with SettingsChangedMessage. Changing the UVC mode also
 * notifies the audio player service. A fixed list pairs each mode with a localized label for the
 * picker.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.Service;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using GalaSoft.MvvmLight;
using PodcastPlayer.Common.Audio;

namespace PodcastPlayer.ViewModels
{
    public class SettingsViewModel : MyViewModelBase
    {
        private IMessageService _messageService;
        private INavigationService _navigationService;
        private ISettingsService _settingsService;
        private IPhoneInfoService _phoneInfoService;
        private IAudioPlayerService _audioPlayerService;

        public SettingsViewModel(IMessageService messageService, INavigationService navigationService, ISettingsService settingsService, IPhoneInfoService phoneInfoService, IAudioPlayerService audioPlayerService)
        {
            _messageService = messageService;
            _navigationService = navigationService;
            _settingsService = settingsService;
            _phoneInfoService = phoneInfoService;
            _audioPlayerService = audioPlayerService;
            SaveSettingsCommand = new RelayCommand(SaveSettings);

            // The list order sets the picker's order: hybrid, change, then skip. DisplayValue
            // holds the localized label and Value the mode that gets stored.
            UVCButtonTypes = new List<UVCButtonType>
            {
                new UVCButtonType
                {
                    DisplayValue = PodcastPlayer.Localization.Localization.TXT_UVC_MODE_HYBRID,
                    Value = UVCMode.Default
                },
                new UVCButtonType
                {
                    DisplayValue = PodcastPlayer.Localization.Localization.TXT_UVC_MODE_CHANGE,
                    Value = UVCMode.SkipNextTrack
                },
                new UVCButtonType
                {
                    DisplayValue = PodcastPlayer.Localization.Localization.TXT_UVC_MODE_SKIP,
                    Value = UVCMode.Forward30
                }
            };
        }


        /// <summary>
        /// This and the next two flags are straight pass-throughs to the settings service. Nothing
        /// is written until SaveSettings runs.
        /// </summary>
        public bool AllowRunOnLockedScreen
        {
            get
            {
                return _settingsService.RunOnLockedScreen;
            }
            set
            {
                _settingsService.RunOnLockedScreen = value;
                RaisePropertyChanged(() => AllowRunOnLockedScreen);
            }
        }

        public bool AllowBackgroundTasks
        {
            get
            {
                return _settingsService.AllowBackgroundTasks;
            }
            set
            {
                _settingsService.AllowBackgroundTasks = value;
                RaisePropertyChanged(() => AllowBackgroundTasks);
            }
        }

        public bool ShowStreamInEpisodeList
        {
            get
            {
                return _settingsService.ShowStreamInEpisodeList;
            }
            set
            {
                _settingsService.ShowStreamInEpisodeList = value;
                RaisePropertyChanged(() => ShowStreamInEpisodeList);
            }
        }


        public IList<UVCButtonType> UVCButtonTypes { get; private set; }

        /// <summary>
        /// The picker binds its selection here by UVCMode value, not by list item.
        /// </summary>
        public UVCMode UVCButtonOperation
        {
            get
            {
                return _settingsService.UVCMode;
            }
            set
            {
                _settingsService.UVCMode = value;
                RaisePropertyChanged(() => UVCButtonOperation);
                // Called only after the new mode has been stored on the settings service.
                _audioPlayerService.UVCModeChanged();
            }
        }

        /// <summary>
        /// Asks the phone info service on every read and raises no change notification, so bindings
        /// see its value when they first read it.
        /// </summary>
        public bool IsLowMemoryDevice
        {
            get
            {
                return _phoneInfoService.IsLowMemoryDevice();
            }
        }

        /// <summary>
        /// Target of SaveSettingsCommand. It hands the current values to the settings service for
        /// saving, then tells listeners with SettingsChangedMessage.
        /// </summary>
        private void SaveSettings()
        {
            _settingsService.SaveSettings();
            MessengerInstance.Send(new SettingsChangedMessage());
        }

        public RelayCommand SaveSettingsCommand { get; set; }
    }

    /// <summary>
    /// One picker entry that pairs a label with the UVCMode it selects.
    /// </summary>
    public class UVCButtonType
    {
        public string DisplayValue { get; set; }

        public UVCMode Value { get; set; }
    }

}

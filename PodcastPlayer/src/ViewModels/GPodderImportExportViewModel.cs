/*
 * Fetches the device list for a sync account from the entered username and password, then fetches
 * the selected device's feed outlines and adds each one through the feed service, or uploads the
 * stored feeds to that device as OPML. Service calls are subscribed on the default scheduler and
 * observed on the dispatcher, so bound properties change on the UI thread. Two busy flags track
 * the requests and are cleared on error or completion. ImportingGPodder and SelectedGPodderDevice
 * together gate the import command, whose availability is refreshed whenever either changes, so a
 * device must be listed and chosen before import can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PodcastPlayer.Common.OPML;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;

namespace PodcastPlayer.ViewModels
{
    public class GPodderImportExportViewModel : MyViewModelBase
    {
        private IMessageService _messageService;
        private IFeedService _feedService;
        private INavigationService _navigationService;
        private GPodderService _gpodderService;

        private string _gPodderUsername;
        private string _gPodderPassword;
        private bool _gettingGPodderDevices;
        private IList<GPodderDevice> _gPodderDevices;
        private GPodderDevice _selectedGPodderDevice;
        private bool _importingGPodder;

        public GPodderImportExportViewModel(
            IMessageService messageService,
            IFeedService feedService,
            INavigationService navigationService,
            GPodderService gpodderService)
        {
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            _gpodderService = gpodderService;

            // Commands are created once here; the view binds to them through the property getters
            // at the end of the class.
            GetGPodderDevicesCommand = new RelayCommand(GetGPodderDevices);
            ImportGPodderCommand = new RelayCommand(ImportGPodder, CanImportGPodder);
            ExportGPodderCommand = new RelayCommand(ExportGPodder);
        }

        public string GPodderUsername
        {
            get { return _gPodderUsername; }
            set
            {
                if (_gPodderUsername != value)
                {
                    _gPodderUsername = value;
                    RaisePropertyChanged(() => GPodderUsername);
                }
            }
        }

        public string GPodderPassword
        {
            get { return _gPodderPassword; }
            set
            {
                if (_gPodderPassword != value)
                {
                    _gPodderPassword = value;
                    RaisePropertyChanged(() => GPodderPassword);
                }
            }
        }

        public bool GettingGPodderDevices
        {
            get { return _gettingGPodderDevices; }
            set
            {
                if (_gettingGPodderDevices != value)
                {
                    _gettingGPodderDevices = value;
                    RaisePropertyChanged(() => GettingGPodderDevices);
                }
            }
        }

        public IList<GPodderDevice> GPodderDevices
        {
            get { return _gPodderDevices; }
            set
            {
                // Reference comparison: assigning a new list with the same contents still raises a
                // change, so the view always redraws after a fetch.
                if (_gPodderDevices != value)
                {
                    _gPodderDevices = value;
                    RaisePropertyChanged(() => GPodderDevices);
                }
            }
        }

        public GPodderDevice SelectedGPodderDevice
        {
            get { return _selectedGPodderDevice; }
            set
            {
                if (_selectedGPodderDevice != value)
                {
                    _selectedGPodderDevice = value;
                    RaisePropertyChanged(() => SelectedGPodderDevice);
                    // Without this the bound import button would keep the state it had before a
                    // device was chosen.
                    ImportGPodderCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ImportingGPodder
        {
            get { return _importingGPodder; }
            set
            {
                if (_importingGPodder != value)
                {
                    _importingGPodder = value;
                    RaisePropertyChanged(() => ImportingGPodder);
                    // Re-evaluating here disables import while a request is running and re-enables
                    // it afterwards, which blocks a second overlapping import.
                    ImportGPodderCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private void GetGPodderDevices()
        {
            GettingGPodderDevices = true;
            // Each list the service emits replaces GPodderDevices; the busy flag is cleared only
            // by the error or completion callback, not when a list arrives.
            _gpodderService.GetDevicesForAccount(GPodderUsername, GPodderPassword)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                list => 
                { 
                    GPodderDevices = list;
                },
                ex => 
                {
                    GettingGPodderDevices = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () => 
                {
                    GettingGPodderDevices = false;
                });
        }

        private bool CanImportGPodder()
        {
            // False whenever an import is running or no device is chosen, which also guarantees
            // the non-null SelectedGPodderDevice.Id used in ImportGPodder.
            if (ImportingGPodder || SelectedGPodderDevice == null) return false;
            return true;
        }

        private void ImportGPodder()
        {
            ImportingGPodder = true;
            // Credentials are read again at call time, so edits made after listing devices are the
            // ones sent with this request.
            _gpodderService.GetDeviceFeeds(GPodderUsername, GPodderPassword, SelectedGPodderDevice.Id)
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                opmlfeed =>
                {
                    ImportOpmlFeeds(opmlfeed);
                },
                ex =>
                {
                    ImportingGPodder = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                    ImportingGPodder = false;
                    // Navigation happens only on successful completion; on error the flag is reset
                    // and the user stays on the page to retry.
                    _navigationService.GoBack();
                });
        }

        /// <summary>
        /// Uploads all stored feeds as OPML to the chosen device, replacing its subscriptions, one
        /// outline per feed as the cloud export writes them.
        /// </summary>
        private void ExportGPodder()
        {
            GPodderDevice device = SelectedGPodderDevice;
            _feedService.GetFeeds()
                .Select(feeds => new OpmlFeed
                {
                    Title = "Podcast Player export",
                    DateCreated = DateTime.Now,
                    Outlines = feeds.Select(feed => new Outline { Title = feed.Title, Text = feed.Link, FeedUri = feed.Uri }).ToList()
                })
                .SelectMany(opmlFeed => _gpodderService.UploadDeviceFeeds(GPodderUsername, GPodderPassword, device.Id, opmlFeed))
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                unit =>
                {
                    _messageService.ShowInfoMessage(Localization.Localization.MSG_UPLOAD_COMPLETED, String.Format(Localization.Localization.MSG_FEEDS_UPLOADED_TO_DEVICE, device.Caption));
                },
                ex =>
                {
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                });
        }

        private void ImportOpmlFeeds(OpmlFeed opmlFeed)
        {
            IObservable<PodcastFeed> importFeedsOperation = null;
            // Builds one sequential chain with Concat: for outlines A, B and C the result is
            // AddFeed(A).Concat(AddFeed(B)).Concat(AddFeed(C)), so each add is subscribed only
            // after the previous one completes.
            foreach(var outline in opmlFeed.Outlines)
            {
                if (importFeedsOperation == null)
                {
                    importFeedsOperation = _feedService.AddFeed(outline.FeedUri, outline.Title, "");
                }
                else
                {
                    importFeedsOperation = importFeedsOperation.Concat(_feedService.AddFeed(outline.FeedUri, outline.Title, ""));
                }
            }
            // With no outlines the chain stays null and nothing is subscribed or announced.
            if (importFeedsOperation != null)
            {
                importFeedsOperation.Subscribe(
                addResult =>
                {
                    // A null result produces no FeedAddedMessage and is skipped without an error.
                    if (addResult != null)
                    {
                        MessengerInstance.Send(new FeedAddedMessage(addResult.Id));
                    }
                },
                ex =>
                {
                    // Concat stops at the first error, so outlines after a failed add are not
                    // subscribed and only this one message is shown.
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                },
                () =>
                {
                });
            }
        }

        public RelayCommand GetGPodderDevicesCommand { get; set; }

        public RelayCommand ImportGPodderCommand { get; set; }

        public RelayCommand ExportGPodderCommand { get; set; }
    }
}

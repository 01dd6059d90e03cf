/*
 * Connects the screen to the user's cloud storage through ISkydriveService, makes sure the app's
 * folder exists, lists the files in it, and moves podcast subscriptions in and out as OPML.
 * Signing in starts a chain: the session event sets the service's client, then the folder is
 * checked, then it is created after the user confirms if it is missing, then the file list is
 * loaded. Each step is an observable started on the default scheduler and observed on the
 * dispatcher, so every property change and message box happens on the UI thread. Boolean busy
 * flags are shared state that both drives the view and gates the CanExecute checks, which
 * RaiseCommandsChanged re-evaluates whenever one of those flags changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GalaSoft.MvvmLight.Command;
using Microsoft.Live;
using Microsoft.Live.Controls;
using PodcastPlayer.Common.OPML;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Localization;
using PodcastPlayer.Messages;
using PodcastPlayer.Service;

namespace PodcastPlayer.ViewModels {
    /// <summary>
    /// Holds the sign-in, folder, listing and busy state for the screen; the four service
    /// references are set once in the constructor and never reassigned.
    /// </summary>
    public class SkydriveImportExportViewModel : MyViewModelBase {
        #region Services

        IMessageService _messageService;
        IFeedService _feedService;
        INavigationService _navigationService;
        ISkydriveService _skydriveService;

        #endregion

        #region Private Fields

        /// <summary>
        /// True only after a Connected session has been handed to the service; every CanExecute
        /// check requires it, so the setter refreshes the guarded commands.
        /// </summary>
        private bool _skydriveSignedIn;
        public bool SkydriveSignedIn {
            get { return _skydriveSignedIn; }
            set {
                if(_skydriveSignedIn != value) {
                    _skydriveSignedIn = value;
                    RaisePropertyChanged(() => SkydriveSignedIn);
                    RaiseCommandsChanged();
                }
            }
        }

        private bool _skydriveFolderExists;
        public bool SkydriveFolderExists {
            get { return _skydriveFolderExists; }
            set {
                if(_skydriveFolderExists != value) {
                    _skydriveFolderExists = value;
                    RaisePropertyChanged(() => SkydriveFolderExists);
                    RaiseCommandsChanged();
                }
            }
        }

        /// <summary>
        /// Shows the folder lookup in progress; no CanExecute check reads it, so unlike the gating
        /// flags it raises no command refresh.
        /// </summary>
        private bool _checkingSkydriveFolder;
        public bool CheckingSkydriveFolder {
            get { return _checkingSkydriveFolder; }
            set {
                if(_checkingSkydriveFolder != value) {
                    _checkingSkydriveFolder = value;
                    RaisePropertyChanged(() => CheckingSkydriveFolder);
                }
            }
        }

        private bool _creatingSkydriveFolder;
        public bool CreatingSkydriveFolder {
            get { return _creatingSkydriveFolder; }
            set {
                if(_creatingSkydriveFolder != value) {
                    _creatingSkydriveFolder = value;
                    RaisePropertyChanged(() => CreatingSkydriveFolder);
                }
            }
        }

        /// <summary>
        /// Keeps GetSkydriveFilesCommand disabled while a listing is in flight, so a second tap
        /// cannot start an overlapping load.
        /// </summary>
        private bool _loadingFilesSkydrive;
        public bool LoadingFilesSkydrive {
            get { return _loadingFilesSkydrive; }
            set {
                if(_loadingFilesSkydrive != value) {
                    _loadingFilesSkydrive = value;
                    RaisePropertyChanged(() => LoadingFilesSkydrive);
                    RaiseCommandsChanged();
                }
            }
        }

        /// <summary>
        /// The whole list is replaced on each load, so the view gets one change notification per
        /// listing rather than one per file.
        /// </summary>
        private IList<SkydriveFile> _skydriveFiles;
        public IList<SkydriveFile> SkydriveFiles {
            get { return _skydriveFiles; }
            set {
                if(_skydriveFiles != value) {
                    _skydriveFiles = value;
                    RaisePropertyChanged(() => SkydriveFiles);
                }
            }
        }

        /// <summary>
        /// Import needs a selection; clearing it disables ImportSkydriveCommand through
        /// RaiseCommandsChanged.
        /// </summary>
        private SkydriveFile _selectedFile;
        public SkydriveFile SelectedFile {
            get { return _selectedFile; }
            set {
                if(_selectedFile != value) {
                    _selectedFile = value;
                    RaisePropertyChanged(() => SelectedFile);
                    RaiseCommandsChanged();
                }
            }
        }
        
        /// <summary>
        /// Import and export each block both commands while either is running, so the two never
        /// overlap.
        /// </summary>
        private bool _importingSkydrive;
        public bool ImportingSkydrive {
            get { return _importingSkydrive; }
            set {
                if(_importingSkydrive != value) {
                    _importingSkydrive = value;
                    RaisePropertyChanged(() => ImportingSkydrive);
                    RaiseCommandsChanged();
                }
            }
        }

        private bool _exportingSkydrive;
        public bool ExportingSkydrive {
            get { return _exportingSkydrive; }
            set {
                if(_exportingSkydrive != value) {
                    _exportingSkydrive = value;
                    RaisePropertyChanged(() => ExportingSkydrive);
                    RaiseCommandsChanged();
                }
            }
        }

        #endregion

        public SkydriveImportExportViewModel(IMessageService messageService, IFeedService feedService, INavigationService navigationService, ISkydriveService skydriveService) {
            _messageService = messageService;
            _feedService = feedService;
            _navigationService = navigationService;
            _skydriveService = skydriveService;

            // Sign-in has no CanExecute guard; it takes the session-changed event arguments
            // directly and handles both connect and disconnect.
            SkydriveSignInCommand = new RelayCommand<LiveConnectSessionChangedEventArgs>(SkydriveSignIn); 
            GetSkydriveFilesCommand = new RelayCommand(GetSkydriveFiles, CanGetSkydriveFiles);
            ImportSkydriveCommand = new RelayCommand(ImportSkydrive, CanImportSkydrive);
            ExportSkydriveCommand = new RelayCommand(ExportSkydrive, CanExportSkydrive);
        }

        #region Command Methods

        /// <summary>
        /// SignIn
        /// </summary>
        private void SkydriveSignIn(LiveConnectSessionChangedEventArgs args) {
            // Any status other than Connected, such as a sign-out, clears the service client and
            // the signed-in flag in the else branch.
            if(args.Status == LiveConnectSessionStatus.Connected) {
                // Set the client.
                LiveConnectSession session = args.Session;
                LiveConnectClient liveClient = new LiveConnectClient(session);
                _skydriveService.SetClient(liveClient);

                SkydriveSignedIn = true;

                // Cleared in both the error and completed handlers, so the indicator stops
                // whichever way the check ends.
                CheckingSkydriveFolder = true;

                _skydriveService.CheckWPodderFolderExists()
                   .SubscribeOn(Scheduler.Default)
                   .ObserveOnDispatcher()
                   .Subscribe(
                        folder => {
                            // A null folder means the lookup found nothing; the flag is only acted
                            // on once the sequence completes.
                            if(folder != null)
                                SkydriveFolderExists = true;
                            else
                                SkydriveFolderExists = false;
                        },
                        ex => {
                            CheckingSkydriveFolder = false;
                            SkydriveFolderExists = false;
                            _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        },
                        () => {
                            CheckingSkydriveFolder = false;

                            // The create-or-list decision runs on completion rather than in
                            // OnNext, so it uses the final flag value; after an error, completion
                            // never fires and neither step runs.
                            if(SkydriveFolderExists == false)
                                CreateSkydriveWpodderFolder();
                            else
                                GetSkydriveFiles();

                        }
                   );
            } else {
                _skydriveService.SetClient(null);
                SkydriveSignedIn = false;
            }
        }

        private void CreateSkydriveWpodderFolder() {
            // Nothing is created unless the user confirms; on cancel the folder flag stays false
            // and the file, import and export commands stay disabled.
            if(_messageService.ShowOkCancelMessage(Localization.Localization.MSG_ARE_YOU_SURE, Localization.Localization.MSG_SKYDRIVE_CREATE_FOLDER)) {
                CreatingSkydriveFolder = true;

                _skydriveService.CreateWPodderFolder()
                   .SubscribeOn(Scheduler.Default)
                   .ObserveOnDispatcher()
                   .Subscribe(
                       newFolder => {
                           // A null result leaves the flag false, so the completion handler skips
                           // loading files.
                           if(newFolder != null)
                               SkydriveFolderExists = true;
                       },
                       ex => {
                           CreatingSkydriveFolder = false;
                           SkydriveFolderExists = false;
                           _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                       },
                       () => {
                           CreatingSkydriveFolder = false;

                           if(SkydriveFolderExists)
                               GetSkydriveFiles();
                       }
                   );
            }
        }

        /// <summary>
        /// GetSkydriveFiles
        /// </summary>
        private bool CanGetSkydriveFiles() {
            // Example: signed in and folder present with no load running gives true; while
            // LoadingFilesSkydrive is true the command is disabled.
            if(SkydriveSignedIn == false || SkydriveFolderExists == false || LoadingFilesSkydrive == true)
                return false;

            return true;
        }

        private void GetSkydriveFiles() {
            LoadingFilesSkydrive = true;

            // ToList gathers every file the service emits into one list, so the OnNext handler
            // runs once with the full listing; an empty folder yields an empty list rather than no
            // call.
            _skydriveService.GetFilesInWPodderFolder().ToList()
                .SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(
                        fileList => {                            
                            SkydriveFiles = fileList;
                        },
                        ex => {
                            LoadingFilesSkydrive = false;
                            _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        },
                        () => {
                            LoadingFilesSkydrive = false;
                        }
                   );
        }

        /// <summary>
        /// Import
        /// </summary>
        private bool CanImportSkydrive() {
            // Example: signed in, folder present, a file selected and no export running gives
            // true; if ExportingSkydrive is true the result is false.
            if(SkydriveSignedIn == false || SkydriveFolderExists == false || SelectedFile == null || ImportingSkydrive == true || ExportingSkydrive == true)
                return false;

            return true;
        }

        private void ImportSkydrive() {
            ImportingSkydrive = true;
            // SelectedFile is read without a null check, relying on CanImportSkydrive having
            // required a selection.
            _skydriveService.GetOpmlFeed(SelectedFile.Id)
               .SubscribeOn(Scheduler.Default)
               .ObserveOnDispatcher()
               .Subscribe(
                   (opmlFeed) => {
                       // Hands the downloaded feed to ImportOpmlFeeds, which starts its own
                       // subscription for adding the subscriptions.
                       ImportOpmlFeeds(opmlFeed);
                   },
                   ex => {
                       ImportingSkydrive = false;
                       _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                   },
                   () => {
                       // Navigation back happens when the download completes; ImportOpmlFeeds
                       // separately clears ImportingSkydrive when its adds complete.
                       ImportingSkydrive = false;
                       _navigationService.GoBack();
                   }
               );
        }

        /// <summary>
        /// Export
        /// </summary>
        private bool CanExportSkydrive() {
            if(SkydriveSignedIn == false || SkydriveFolderExists == false || ImportingSkydrive == true || ExportingSkydrive == true)
                return false;

            return true;
        }

        private void ExportSkydrive() {
            ExportingSkydrive = true;
            // Shared by the lambdas, so the OnNext handler can build the feed and the completion
            // handler can upload it.
            OpmlFeed opmlFeed = null;

            _feedService.GetFeeds()
               .SubscribeOn(Scheduler.Default)
               .ObserveOnDispatcher()
               .Subscribe(
                   (feeds) => {
                       
                        // Built afresh on each OnNext, so if GetFeeds emits more than once, the
                        // last batch is the one uploaded.
                        opmlFeed = new OpmlFeed();
                        opmlFeed.Title = "Wpodder export";
                        opmlFeed.DateCreated = DateTime.Now;

                        var outlines = new List<Outline>();

                        foreach(var feed in feeds) {
                            // Each subscription becomes one outline: its Link goes into Text and
                            // its Uri into FeedUri, the field ImportOpmlFeeds reads back on
                            // import.
                            outlines.Add(new Outline { Title = feed.Title, Text = feed.Link, FeedUri = feed.Uri });
                        }

                        opmlFeed.Outlines = outlines;
                   },
                   ex => {
                       _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                       ExportingSkydrive = false;
                   },
                   () => {
                       // The upload starts only after GetFeeds completes; on error the flag is
                       // cleared and no upload runs.
                       UploadOpmlToSkydrive(opmlFeed);
                   }
               );
        }

        private void UploadOpmlToSkydrive(OpmlFeed opmlFeed) {
            _skydriveService.UploadOpmlFeed(opmlFeed)
               .SubscribeOn(Scheduler.Default)
               .ObserveOnDispatcher()
               .Subscribe(
                   (file) => {
                       // The uploaded file's Name is formatted into the success message shown for
                       // each file the upload emits.
                       _messageService.ShowInfoMessage(Localization.Localization.MSG_UPLOAD_COMPLETED, String.Format(Localization.Localization.MSG_SUCCESFULLY_UPLOADED, file.Name));
                   },
                   ex => {
                       ExportingSkydrive = false;
                       _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                   },
                   () => {
                       ExportingSkydrive = false;
                   }
               );
        }

        private void ImportOpmlFeeds(OpmlFeed opmlFeed) {
            IObservable<PodcastFeed> source = null;

            // perform an observable for each feed to add
            foreach(var outline in opmlFeed.Outlines) {
                // Chains one AddFeed call per outline with Concat, so feeds are added one after
                // another in outline order; e.g. outlines A, B, C add A, then B once A completes,
                // then C.
                if(source == null)
                    source = _feedService.AddFeed(outline.FeedUri, outline.Title, "");
                else
                    source = source.Concat(_feedService.AddFeed(outline.FeedUri, outline.Title, ""));
            }

            if(source != null) {
                source
                    .SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher()
                    .Subscribe(
                        addResult => {
                            // A null result sends no message; each non-null added feed is
                            // announced by its Id to messenger recipients.
                            if(addResult != null)
                                MessengerInstance.Send(new FeedAddedMessage(addResult.Id));
                        },
                        ex => {
                            // An error ends the concatenated sequence, so outlines after the
                            // failing one are not added.
                            _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                        },
                        () => {
                            ImportingSkydrive = false;
                        }
                    );
            }
        }

        /// <summary>
        /// Re-evaluates the three guarded commands; each flag setter that a CanExecute check reads
        /// calls this after raising its own property change.
        /// </summary>
        private void RaiseCommandsChanged() {
            ImportSkydriveCommand.RaiseCanExecuteChanged();
            ExportSkydriveCommand.RaiseCanExecuteChanged();
            GetSkydriveFilesCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Commands

        public RelayCommand ImportSkydriveCommand { get; set; }

        public RelayCommand ExportSkydriveCommand { get; set; }

        public RelayCommand GetGPodderDevicesCommand { get; set; }

        public RelayCommand<LiveConnectSessionChangedEventArgs> SkydriveSignInCommand { get; set; }

        public RelayCommand GetSkydriveFilesCommand { get; set; }

        #endregion
    }
}

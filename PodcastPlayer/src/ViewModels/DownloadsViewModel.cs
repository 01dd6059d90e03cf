/*
 * Drives the downloads screen. On navigation it loads every current download state on a background
 * scheduler, observes it on the UI thread to build ActiveDownloads, and then loads the finished
 * episodes into Downloaded. While the page is shown, it listens for download state messages; it
 * updates entries in place or removes a finished one and reloads the downloaded list. Trashing
 * chains one observable per checked episode so deletions run one after another, then reloads. The
 * Loading and Downloaded setters re-check the trash commands, so those commands must exist before
 * either setter runs.
 */
using System;
using PodcastPlayer.Service;
using GalaSoft.MvvmLight.Messaging;
using PodcastPlayer.Localization;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Media;
using System.Windows;
using PodcastPlayer.Messages;
using PodcastPlayer.Common;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using PodcastPlayer.DataAccess.Model;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Linq;
using PodcastPlayer.Common.SmartDispatcher;
using Telerik.Windows.Controls;
using System.Reactive;

namespace PodcastPlayer.ViewModels
{
    public class DownloadsViewModel : MyViewModelBase
    {
        private IMessageService _messageService;
        private IFeedService _feedService;
        private IEpisodeDownloadService _episodeDownloadService;
        private IAudioPlayerService _audioPlayService;
        private INavigationService _navigationService;

        private bool _loading;
        private int _selectedPivotIndex;
        /// <summary>
        /// True while the list is in multi-select mode; TrashMulti toggles it and a fully
        /// successful trash turns it off.
        /// </summary>
        private bool _trashingMultiple;
        private IList<DownloadedEpisodeDetailsViewModel> _downloaded;
        private bool _loadingDownloaded;
        private bool _trashing;

        /// <summary>
        /// Commands are created here because the property setters call RaiseCanExecuteChanged on
        /// them; the fields start at false/null, so no setter runs before that.
        /// </summary>
        public DownloadsViewModel(IMessageService messageService, IFeedService feedService, IEpisodeDownloadService episodeDownloadService, IAudioPlayerService audioPlayService, INavigationService navigationService)
        {
            _messageService = messageService;
            _feedService = feedService;
            _episodeDownloadService = episodeDownloadService;
            _audioPlayService = audioPlayService;
            _navigationService = navigationService;

            ActiveDownloads = new ObservableCollection<EpisodeDetailsViewModel>();

            CancelEpisodeDownloadCommand = new RelayCommand<EpisodeDetailsViewModel>(CancelEpisodeDownload, CanCancelEpisodeDownload);
            TrashSelectedCommand = new RelayCommand(TrashSelected, CanTrashSelected);
            // Checking a box only changes a DownloadedEpisodeDetailsViewModel, which this class
            // does not observe, so the view calls this to re-evaluate whether TrashSelected can
            // run.
            CheckedChangedCommand = new RelayCommand(() => TrashSelectedCommand.RaiseCanExecuteChanged());
            TrashMultiCommand = new RelayCommand(TrashMulti, CanTrashMulti);
            ActiveItemTapCommand = new RelayCommand<ListBoxItemTapEventArgs>(ActiveItemTap);
            DownloadedItemTapCommand = new RelayCommand<ListBoxItemTapEventArgs>(DownloadedItemTap);

        }

        /// <summary>
        /// Registration happens on every visit and OnNavigatedFrom unregisters, so only one
        /// subscription exists while the page is shown.
        /// </summary>
        public override void OnNavigatedTo(IDictionary<string, string> navigationArgs)
        {
            base.OnNavigatedTo(navigationArgs);

            InitDownloadingEpisodes();

            MessengerInstance.Register<EpisodeDownloadStateChangedMessage>(this, EpisodeDownloadStateChanged);

        }

        public override void OnNavigatedFrom()
        {
            base.OnNavigatedFrom();
            MessengerInstance.Unregister<EpisodeDownloadStateChangedMessage>(this);
        }

        #region Properties

        public bool Loading
        {
            get { return _loading; }
            set
            {
                if (_loading != value)
                {
                    _loading = value;
                    RaisePropertyChanged(() => Loading);
                    // Both trash commands are disabled while loading, so they must be re-queried
                    // whenever this flips.
                    TrashSelectedCommand.RaiseCanExecuteChanged();
                    TrashMultiCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public int SelectedPivotIndex
        {
            get { return _selectedPivotIndex; }
            set
            {
                if (_selectedPivotIndex != value)
                {
                    _selectedPivotIndex = value;
                    RaisePropertyChanged(() => SelectedPivotIndex);
                }
            }
        }

        public bool TrashingMultiple
        {
            get { return _trashingMultiple; }
            set
            {
                if (_trashingMultiple != value)
                {
                    _trashingMultiple = value;
                    RaisePropertyChanged(() => TrashingMultiple);
                }
            }
        }
        #endregion
        #region Downloading or Downloaded Properties
        /// <summary>
        /// Created once in the constructor and then cleared and refilled, so bindings keep the same
        /// collection instance.
        /// </summary>
        public ObservableCollection<EpisodeDetailsViewModel> ActiveDownloads { get; private set; }
        public IList<DownloadedEpisodeDetailsViewModel> Downloaded
        {
            get { return _downloaded; }
            set
            {
                if (_downloaded != value)
                {
                    _downloaded = value;
                    RaisePropertyChanged(() => Downloaded);
                    // A new list changes both whether anything is checked and whether the list is
                    // empty.
                    TrashSelectedCommand.RaiseCanExecuteChanged();
                    TrashMultiCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public bool LoadingDownloaded
        {
            get { return _loadingDownloaded; }
            set
            {
                if (_loadingDownloaded != value)
                {
                    _loadingDownloaded = value;
                    RaisePropertyChanged(() => LoadingDownloaded);
                }
            }
        }

        public bool Trashing
        {
            get { return _trashing; }
            set
            {
                if (_trashing != value)
                {
                    _trashing = value;
                    RaisePropertyChanged(() => Trashing);
                }
            }
        }

        #endregion

        /// <summary>
        /// The message carries only the episode id; the state is read on the sending thread, and
        /// the bound collection is changed only inside the dispatcher call. A null state means the
        /// episode no longer has a download state. If it was listed as active, it is removed and
        /// the downloaded list reloaded to pick it up. Otherwise the entry is updated or added.
        /// </summary>
        public void EpisodeDownloadStateChanged(EpisodeDownloadStateChangedMessage message)
        {
            int episodeId = message.Content;
            EpisodeDownloadState state = _episodeDownloadService.GetEpisodeDownloadState(episodeId);
            
            SmartDispatcher.BeginInvoke(() =>
            {
                if (state == null)
                {
                    EpisodeDetailsViewModel activeDownload = ActiveDownloads.Where(vm => vm.Id == episodeId).FirstOrDefault();
                    if (activeDownload != null)
                    {
                        ActiveDownloads.Remove(activeDownload);
                        GetDownloadedEpisodes();
                    }
                }
                else
                {
                    UpdateEpisodeVMFromDownloadState(state);
                }

            });
        }

        private void InitDownloadingEpisodes()
        {
            Loading = true;

            // Cleared so returning to the page rebuilds the list instead of adding entries again.
            ActiveDownloads.Clear();

            // Each state updates or adds one entry on the UI thread. Downloaded episodes load only
            // after all states have arrived; after an error they are not loaded.
            _episodeDownloadService.GetAllEpisodeDownloadStates().SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(downloadState =>
                {
                    UpdateEpisodeVMFromDownloadState(downloadState);
                }, ex =>
                {
                    Loading = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    Loading = false;
                    GetDownloadedEpisodes();
                });
        }

        /// <summary>
        /// Replaces Downloaded with fresh wrappers sorted newest download first. For example,
        /// downloads from days 3, 1 and 2 appear as 3, 2, 1. A null download time sorts below any
        /// date, so those episodes come last. Replacing the list drops all trash checkmarks.
        /// </summary>
        private void GetDownloadedEpisodes()
        {

            LoadingDownloaded = true;

            _feedService.GetDownloadedEpisodes(0).SubscribeOn(Scheduler.Default)
                .ObserveOnDispatcher()
                .Subscribe(downloaded =>
                {
                    this.Downloaded = downloaded.OrderByDescending(e => e.EpisodeDownloaded)
                        .Select(e => new DownloadedEpisodeDetailsViewModel(e))
                        .ToList();
                }, ex =>
                {
                    LoadingDownloaded = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
                }, () =>
                {
                    LoadingDownloaded = false;
                });
        }

        /// <summary>
        /// Matches by episode id. An episode not yet listed is fetched asynchronously and added
        /// with the state applied once it arrives; a listed one is refreshed in place.
        /// </summary>
        private void UpdateEpisodeVMFromDownloadState(EpisodeDownloadState downloadState)
        {
            EpisodeDetailsViewModel episodeVM = ActiveDownloads.Where(vm => vm.Id == downloadState.EpisodeId).FirstOrDefault();
            if (episodeVM == null)
            {
                _feedService.GetEpisode(downloadState.EpisodeId)
                    .Select(episode => new EpisodeDetailsViewModel(episode))
                    .Subscribe(newEpisodeVM =>
                    {

                        newEpisodeVM.RefreshFromEpisodeDownloadState(downloadState);
                        ActiveDownloads.Add(newEpisodeVM);

                    });
            }
            else
            {
                episodeVM.RefreshFromEpisodeDownloadState(downloadState);
            }
        }
        /// <summary>
        /// Only errors need handling here: removal from ActiveDownloads follows from the
        /// state-changed message once the download state is gone.
        /// </summary>
        private void CancelEpisodeDownload(EpisodeDetailsViewModel cancelVM)
        {
            _episodeDownloadService.CancelEpisodeDownload(cancelVM.Id).Subscribe(_ =>
            {

                // Remove from active downloads.. Will be done in the subscriber.
            }, ex =>
            {
                _messageService.ShowErrorMessage(Localization.Localization.ERROR_UNEXPECTED, ex.Message);
            }, () =>
            {

            });
        }

        /// <summary>
        /// Only an existing view model whose episode is still downloading can be cancelled.
        /// </summary>
        private bool CanCancelEpisodeDownload(EpisodeDetailsViewModel cancelVM)
        {
            if (cancelVM == null)
                return false;
            return cancelVM.Downloading;
        }

        /// <summary>
        /// Builds one observable by concatenating a trash operation per checked episode, so each
        /// starts only after the previous completes, and the first error stops the rest. Episodes
        /// with a play state are reported and skipped. For example, with A, B and C checked and B
        /// in the playlist, B gets an error message, A then C are trashed, and the list reloads.
        /// </summary>
        private void TrashSelected()
        {

            IObservable<PodcastEpisode> concatObservable = null;
            foreach (DownloadedEpisodeDetailsViewModel dvm in Downloaded.Where(dvm => dvm.CheckedForTrash))
            {

                // The episode might be in the playlist. Test that before trashing:
                var playState = _audioPlayService.GetEpisodePlayState(dvm.EpisodeID);
                if (playState != null)
                {
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_FAILED, String.Format(Localization.Localization.ERROR_TRASH_IN_PLAYLIST, dvm.Title));
                    continue; // Skip to next item.
                }

                var trashObservable = _episodeDownloadService.TrashEpisode(dvm.EpisodeID);
                if (concatObservable == null)
                {
                    concatObservable = trashObservable;
                }
                else
                {
                    concatObservable = concatObservable.Concat(trashObservable);
                }
            }

            // Null when nothing is checked or every checked episode was skipped; then Trashing
            // stays false and nothing reloads.
            if (concatObservable != null)
            {
                Trashing = true;

                // The work is subscribed on a background scheduler and observed on the dispatcher,
                // so the bound flags can be set in the callbacks.
                concatObservable.SubscribeOn(Scheduler.Default)
                    .ObserveOnDispatcher().Subscribe(trashedEpisode =>
                {
                   
                }, ex =>
                {
                    // After a failure the remaining trashes do not run, multi-select mode stays on
                    // and the list is not reloaded.
                    Trashing = false;
                    _messageService.ShowErrorMessage(Localization.Localization.ERROR_FAILED, ex.Message);
                }, () =>
                {
                    // The reload rebuilds Downloaded, which also clears every checkmark.
                    Trashing = false;
                    TrashingMultiple = false;
                    // After deletion finished, refresh the list:
                    GetDownloadedEpisodes();
                });
            }

        }

        /// <summary>
        /// At least one checked episode is needed, and nothing is allowed while active downloads
        /// are still loading.
        /// </summary>
        private bool CanTrashSelected()
        {
            if (Loading)
                return false;
            if (Downloaded != null)
                return Downloaded.Where(dvm => dvm.CheckedForTrash).Any();
            return false;
        }

        private void TrashMulti()
        {
            TrashingMultiple = !TrashingMultiple;
        }

        private bool CanTrashMulti()
        {
            // Multi-select mode makes sense only once loading is done and there is at least one
            // downloaded episode.
            if (Loading || Downloaded == null || Downloaded.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// The tapped item's DataContext must be an active-download view model; taps on anything
        /// else are ignored.
        /// </summary>
        private void ActiveItemTap(ListBoxItemTapEventArgs e)
        {
            EpisodeDetailsViewModel vm = e.Item.DataContext as EpisodeDetailsViewModel;
            if (vm != null)
            {
                OpenEpisodePage(vm.Id);
            }
        }

        private void DownloadedItemTap(ListBoxItemTapEventArgs e)
        {
            // Same check for the downloaded list, which holds a different view model type carrying
            // the id as EpisodeID.
            DownloadedEpisodeDetailsViewModel vm = e.Item.DataContext as DownloadedEpisodeDetailsViewModel;
            if (vm != null)
            {
                OpenEpisodePage(vm.EpisodeID);
            }
        }

        /// <summary>
        /// Builds a relative URI with the id as a query value; id 42 gives EPISODE_PAGE + "?" +
        /// EPISODE_PARAM + "=42".
        /// </summary>
        private void OpenEpisodePage(int episodeId)
        {
            _navigationService.Navigate(new Uri(ViewUris.EPISODE_PAGE + "?" + ViewUris.EPISODE_PARAM + "=" + episodeId, UriKind.Relative));

        }

        #region Commands

        public RelayCommand<EpisodeDetailsViewModel> CancelEpisodeDownloadCommand { get; set; }
        public RelayCommand<EpisodeDetailsViewModel> TrashEpisodeCommand { get; set; }
        public RelayCommand TrashSelectedCommand { get; set; }
        public RelayCommand CheckedChangedCommand { get; set; }
        public RelayCommand<RadDataBoundListBoxItem> TrashListBoxItemCommand { get; set; }
        public RelayCommand TrashMultiCommand { get; set; }

        public RelayCommand<ListBoxItemTapEventArgs> ActiveItemTapCommand { get; set; }
        public RelayCommand<ListBoxItemTapEventArgs> DownloadedItemTapCommand { get; set; }

        #endregion

    }
}

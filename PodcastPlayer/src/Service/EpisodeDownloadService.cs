/*
 * Downloads podcast episodes either in-process over HTTP (foreground) or through the phone's
 * background transfer queue, and writes each finished file and its size and date onto the episode
 * record. Foreground downloads live in a private list holding their cancel handle and latest
 * progress. Background downloads are known only through the system queue, where each request's Tag
 * holds the episode id as text. Status and progress events from both paths are broadcast through
 * the MVVM Light messenger so listeners can ask for the current state. Each completed download
 * starts a fire-and-forget auto cleanup of its feed, which trashes old episodes unless the audio
 * player holds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.BackgroundTransfer;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using PodcastPlayer.Messages;
using PodcastPlayer.Common.IsolatedStorage;
using PodcastPlayer.Common.Client;
using PodcastPlayer.Service;
using PodcastPlayer.Localization;

namespace PodcastPlayer.Service {
    public class EpisodeDownloadService : IEpisodeDownloadService {

        /// <summary>
        /// Size threshold for one retry of a failed background download. 100 * 1048576 =
        /// 104,857,600 bytes, so a failed 150 MB download is queued again and a failed 40 MB one is
        /// not.
        /// </summary>
        public static readonly long EXTERNAL_POWER_AND_WIFI_LIMIT_100MB_BYTES = 100 * 1048576; // 100MB in Bytes

        /// <summary>
        /// Foreground downloads in progress, at most one entry per episode id. An entry is added
        /// once the HTTP subscription starts and is removed on completion, error or cancel.
        /// </summary>
        private List<EpisodeForegroundTransfer> _foregroundTransfers;
        private PodcastRepository _podcastRepository;
        private IAudioPlayerService _audioPlayerService;

        public EpisodeDownloadService(PodcastRepository repository, IAudioPlayerService audioPlayerService) {
            _podcastRepository = repository;
            _audioPlayerService = audioPlayerService;
            _foregroundTransfers = new List<EpisodeForegroundTransfer>();

            // Makes sure the transfer folder exists before the status check below moves or deletes
            // files in it.
            FeedPersistanceUtils.CreateTransferSharedIfDoesntExist();
            // Runs last so the repository and player service are already set when queued requests
            // are processed.
            InitialTransferStatusCheck();
        }

        #region IEpisodeDownloadService Members

        /// <summary>
        /// The Unit is emitted as soon as the request is queued, not when the file arrives. Later
        /// progress comes only through messenger broadcasts.
        /// </summary>
        public IObservable<Unit> DownloadEpisodeOnBackground(int episodeId) {
            return Observable.Create<Unit>(observer => {
                Action cancel = delegate { };
                // Both foreground and background downloads are checked, so an episode can never
                // have both at once.
                if (IsBeingDownloaded(episodeId)) {
                    observer.OnError(new InvalidOperationException("Episode is already being downloaded"));
                } else {
                    try {
                        downloadEpisodeOnBackground(episodeId, false);
                        // Sent after queueing so listeners that refresh at once already find the
                        // new request in the queue.
                        Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));

                        observer.OnNext(new Unit());
                        observer.OnCompleted();
                    } catch (Exception ex) {
                        observer.OnError(ex);
                    }
                }
                return cancel;
            });
        }

        private bool IsBeingDownloaded(int episodeId) {
            // A background request is matched by parsing its Tag as the episode id, for example
            // Tag "42" matches episode 42.
            return _foregroundTransfers.Where(ft => ft.EpisodeId == episodeId).Any() ||
                BackgroundTransferService.Requests.Where(req => int.Parse(req.Tag) == episodeId).Any();
        }

        /// <summary>
        /// Emits one Unit per progress report and completes after the file is moved and the record
        /// is saved. Unsubscribing returns Disposable.Empty and so does not stop the HTTP download;
        /// only CancelEpisodeDownload does, through the stored cancel handle.
        /// </summary>
        public IObservable<Unit> DownloadEpisodeOnForeground(int episodeId) {
            return Observable.Create<Unit>(observer => {
                if (IsBeingDownloaded(episodeId)) {
                    observer.OnError(new InvalidOperationException("Episode is already being downloaded"));
                } else {
                    PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                    if (episode == null) {
                        observer.OnError(new ArgumentException("episodeId"));
                    } else {
                        Uri episodeUri = new Uri(episode.EpisodeUri, UriKind.Absolute);
                        // The episode id prefix keeps names unique. For episode 42 with a URI
                        // ending in /show/ep5.mp3 the file becomes 42_ep5.mp3 under
                        // shared/transfers, the same name the background path uses.
                        string fileName = episode.Id + "_" + Path.GetFileName(episodeUri.LocalPath);
                        string downloadPath = "shared/transfers/" + fileName;
                        // The entry is listed before the download starts, so every progress report,
                        // a cancel and the completion find it. Its cancel handle is the HTTP
                        // subscription, which CancelEpisodeDownload disposes; the path is kept with it.
                        SingleAssignmentDisposable cancelDisposable = new SingleAssignmentDisposable();
                        _foregroundTransfers.Add(new EpisodeForegroundTransfer { EpisodeId = episodeId, CancelDisposable = cancelDisposable, DownloadToPath = downloadPath});
                        cancelDisposable.Disposable =
                            HttpClient.DownloadFile(episodeUri,
                                downloadPath, episode.PodcastFeed.Username, episode.PodcastFeed.Password)
                            .Subscribe(
                                downloadState => {
                                    EpisodeForegroundTransfer aTransfer = _foregroundTransfers.Where(f => f.EpisodeId == episodeId).FirstOrDefault();
                                    if (aTransfer != null) {
                                        aTransfer.DownloadState = downloadState;
                                        // Keeps the episode size in step with what the server
                                        // reports. The new value is only held in memory until the
                                        // SaveChanges in the completion handler.
                                        if (episode.EpisodeSizeBytes != downloadState.TotalBytesToReceive) {
                                            episode.EpisodeSizeBytes = downloadState.TotalBytesToReceive;
                                        }
                                    }
                                    Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));
                                    observer.OnNext(Unit.Default);
                                },
                                ex => {
                                    // On failure the partial file is deleted and the entry
                                    // dropped, so IsBeingDownloaded lets the episode be downloaded
                                    // again.
                                    FeedPersistanceUtils.deleteUnCompletedDownload(downloadPath);
                                    observer.OnError(ex);
                                    EpisodeForegroundTransfer aTransfer = _foregroundTransfers.Where(f => f.EpisodeId == episodeId).FirstOrDefault();
                                    if (aTransfer != null) {
                                        _foregroundTransfers.Remove(aTransfer);
                                    }
                                    Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));
                                },
                                () => {
                                    // The finished file is moved out of the transfer folder, and
                                    // the episode record gets the returned location and the
                                    // current time as its download date.
                                    string fileLocation = FeedPersistanceUtils.movePodcastEpisodeToEpisodesFolder(downloadPath, episode.PodcastFeed.Title, episode.Title, episode.EpisodeUri);
                                    episode.EpisodeFilePath = fileLocation;
                                    episode.EpisodeDownloaded = DateTime.Now;

                                    EpisodeForegroundTransfer aTransfer = _foregroundTransfers.Where(f => f.EpisodeId == episodeId).FirstOrDefault();
                                    if (aTransfer != null) {
                                        // Final size is taken from the last progress report, which
                                        // overrides any size read earlier from the feed.
                                        episode.EpisodeSizeBytes = aTransfer.DownloadState.TotalBytesToReceive;
                                        _foregroundTransfers.Remove(aTransfer);
                                    }

                                    // Saved before the message goes out, so listeners that reload
                                    // the episode see the new file path.
                                    _podcastRepository.SaveChanges();
                                    Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));

                                    // Cleanup runs on the default scheduler with empty handlers,
                                    // so its errors are dropped and never reach this download's
                                    // observer.
                                    CheckAutoCleanupForFeed(episode.PodcastFeed.Id)
                                        .SubscribeOn(Scheduler.Default)
                                        .Subscribe(_ => { }, ex => { }, () => { });

                                    observer.OnCompleted();

                                });
                    }
                }
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Looks first among foreground downloads and then in the system queue. It errors with
        /// ArgumentException when the episode is in neither.
        /// </summary>
        public IObservable<Unit> CancelEpisodeDownload(int episodeId) {
            return Observable.Create<Unit>(observer => {
                EpisodeForegroundTransfer aTransfer = _foregroundTransfers.Where(ft => ft.EpisodeId == episodeId).FirstOrDefault();
                if (aTransfer != null) {
                    try {
                        // Disposing the HTTP subscription stops the download. The entry is then
                        // removed by hand, since the subscription's error and completion handlers
                        // no longer run to do it.
                        aTransfer.CancelDisposable.Dispose();
                        _foregroundTransfers.Remove(aTransfer);
                        Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));
                        observer.OnNext(Unit.Default);
                        observer.OnCompleted();
                    } catch (Exception ex) {
                        observer.OnError(ex);
                    }
                } else {
                    BackgroundTransferRequest transfer = BackgroundTransferService
                        .Requests.Where(req => int.Parse(req.Tag) == episodeId).FirstOrDefault();
                    if (transfer == null) {
                        observer.OnError(new ArgumentException("Download not found!", "episodeId"));
                    } else {
                        try {
                            // Only the queued request is removed here; its partial file is left in
                            // place.
                            RemoveTransferRequest(transfer.RequestId);
                            Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));
                            observer.OnNext(Unit.Default);
                            observer.OnCompleted();
                        } catch (Exception ex) {
                            observer.OnError(ex);
                        }
                   }
                }
                return delegate { };
            });
        }

        /// <summary>
        /// Returns null when the episode has no download. A foreground download that has not
        /// reported progress yet also yields null, through StateFromDownloadState.
        /// </summary>
        public EpisodeDownloadState GetEpisodeDownloadState(int episodeId) {
            EpisodeForegroundTransfer aTransfer = _foregroundTransfers.Where(ft => ft.EpisodeId == episodeId).FirstOrDefault();
            if (aTransfer != null) {
                return StateFromDownloadState(episodeId, aTransfer.DownloadState);
            }

            // Here the Tag is compared as a string, so Tag "42" matches episode 42 but a Tag such
            // as "042" would not.
            BackgroundTransferRequest transfer = BackgroundTransferService
                .Requests.Where(req => req.Tag.Equals(episodeId.ToString()))
                    .FirstOrDefault();
            if (transfer == null) {
                return null;
            }
            return StateFromTransfer(transfer);
        }

        /// <summary>
        /// Emits foreground states first, then one state per queued background request. A
        /// foreground entry without progress yet is left out until its progress arrives.
        /// </summary>
        public IObservable<EpisodeDownloadState> GetAllEpisodeDownloadStates() {
            return Observable.Create<EpisodeDownloadState>(observer => {
                try {
                    foreach (EpisodeForegroundTransfer eft in _foregroundTransfers.Where(ft => ft.DownloadState != null)) {
                        observer.OnNext(StateFromDownloadState(eft.EpisodeId, eft.DownloadState));
                    }
                    foreach (BackgroundTransferRequest transfer in BackgroundTransferService.Requests) {
                        observer.OnNext(StateFromTransfer(transfer));
                    }

                    observer.OnCompleted();
                } catch (Exception ex) {
                    observer.OnError(ex);
                }
                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Deletes a downloaded episode's file and clears its path and download date. It refuses
        /// with an error when the audio player has a play state for the episode. Episodes with no
        /// file path emit nothing and just complete.
        /// </summary>
        public IObservable<PodcastEpisode> TrashEpisode(int episodeId) {
            return Observable.Create<PodcastEpisode>(observer => {
                try {
                    PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                    EpisodePlayState playState = _audioPlayerService.GetEpisodePlayState(episodeId);
                    if (playState != null) {
                        // The message uses the localized template with the episode title filled
                        // in.
                        observer.OnError(new Exception(string.Format(Localization.Localization.ERROR_TRASH_IN_PLAYLIST,
                            episode.Title)));
                    } else {
                        if (episode != null && !string.IsNullOrEmpty(episode.EpisodeFilePath)) {
                            FeedPersistanceUtils.trashFile(episode.EpisodeFilePath);
                            // An empty path and a null date mark the episode as not downloaded,
                            // which is the same check the guard above relies on.
                            episode.EpisodeFilePath = "";
                            episode.EpisodeDownloaded = null;
                            _podcastRepository.SaveChanges();
                            if (playState != null) {
                                _audioPlayerService.RemoveFromPlaylist(episodeId);
                            }
                            observer.OnNext(episode);
                        }
                    }
                } catch (Exception ex) {
                    observer.OnError(ex);
                }
                observer.OnCompleted();
                return Disposable.Empty;
            });
        }

        #endregion

        #region DL Start/Status Inner Ops

        /// <summary>
        /// The system queue can already hold requests when this service is built. Each one gets
        /// this instance's handlers and is processed at once, so downloads that finished in the
        /// meantime are filed.
        /// </summary>
        private void InitialTransferStatusCheck() {
            foreach(BackgroundTransferRequest transfer in BackgroundTransferService.Requests) {
                transfer.TransferStatusChanged += transfer_TransferStatusChanged;
                transfer.TransferProgressChanged += transfer_TransferProgressChanged;
                ProcessTransfer(transfer);
            }
        }

        /// <summary>
        /// Handles one background request's state. It drops requests whose Tag is not an episode
        /// id. For completed ones it files the file on success or discards it on failure, and then
        /// notifies listeners for every status.
        /// </summary>
        private void ProcessTransfer(BackgroundTransferRequest transfer) {
            int episodeId = EpisodeIdFromTransfer(transfer);
            // Zero is the value EpisodeIdFromTransfer returns for a non-numeric Tag. Such a
            // request can't be tied to an episode, so it and its partial file are removed and no
            // message is sent.
            if (episodeId == 0) {
                RemoveTransferRequest(transfer.RequestId);
                TryDeleteUnCompletedDownload(transfer.DownloadLocation.OriginalString);
                return;
            }
            //Report progress
            if (transfer.TransferStatus == TransferStatus.Completed) {
                // Completed covers both success and failure. Only HTTP 200 or 206 with no transfer
                // error counts as a finished file.
                if (transfer.StatusCode == 200 || transfer.StatusCode == 206) {
                    if (transfer.TransferError == null) {
                        //Completed
                        RemoveTransferRequest(transfer.RequestId);
                        PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
                        if (episode == null) {
                            // The episode was deleted while downloading, so the arrived file is
                            // discarded.
                            TryDeleteUnCompletedDownload(transfer.DownloadLocation.OriginalString);
                        } else {
                            string path = FeedPersistanceUtils.movePodcastEpisodeToEpisodesFolder(transfer.DownloadLocation.OriginalString,
                                episode.PodcastFeed.Title, episode.Title, episode.EpisodeUri);
                            // BytesReceived is recorded as the size because it is what actually
                            // landed on disk.
                            episode.EpisodeSizeBytes = transfer.BytesReceived;
                            episode.EpisodeFilePath = path;
                            episode.EpisodeDownloaded = DateTime.Now;
                            _podcastRepository.SaveChanges();

                            //check for auto cleanup
                            CheckAutoCleanupForFeed(episode.PodcastFeed.Id)
                                .SubscribeOn(Scheduler.Default)
                                .Subscribe(_ => { }, ex => { }, () => { });
                        }
                    } else {
                        RemoveTransferRequest(transfer.RequestId);
                        TryDeleteUnCompletedDownload(transfer.DownloadLocation.OriginalString);
                        // Only large downloads are retried. A retry is queued with
                        // TransferPreferences.None, and that value fails the inner check, so each
                        // episode is retried at most once. For example, a 150 MB download queued
                        // with AllowCellularAndBattery that fails is queued again once, and a
                        // second failure is dropped.
                        if (transfer.TotalBytesToReceive >= EXTERNAL_POWER_AND_WIFI_LIMIT_100MB_BYTES) {
                            if (transfer.TransferPreferences != TransferPreferences.None) {
                                //RETRY ON EXTERNAL POWER AND WIFI
                                downloadEpisodeOnBackground(episodeId, true);
                            }
                        }
                    }
                } else {
                    RemoveTransferRequest(transfer.RequestId);
                    TryDeleteUnCompletedDownload(transfer.DownloadLocation.OriginalString);
                    if (transfer.TotalBytesToReceive >= EXTERNAL_POWER_AND_WIFI_LIMIT_100MB_BYTES) {
                        if (transfer.TransferPreferences != TransferPreferences.None) {
                            //RETRY ON EXTERNAL POWER AND WIFI
                            downloadEpisodeOnBackground(episodeId, true);
                        }
                    }
                }
            }
            // Sent for every status, including waiting ones, so the UI can show the new waiting
            // state.
            Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(episodeId));
        }

        /// <summary>
        /// Deletion failures are ignored so that cleaning up one request never stops processing of
        /// the rest.
        /// </summary>
        private static void TryDeleteUnCompletedDownload(string downloadPath) {
            try {
                FeedPersistanceUtils.deleteUnCompletedDownload(downloadPath);
            } catch (Exception) {
            }
        }

        void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e) {
            ProcessTransfer(e.Request);
        }

        /// <summary>
        /// Progress reports only notify listeners; the byte counts are read later from the request
        /// itself by StateFromTransfer.
        /// </summary>
        void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e) {
            Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(EpisodeIdFromTransfer(e.Request)));
        }

        /// <summary>
        /// Does nothing when the id is no longer queued, and swallows errors from Remove. This
        /// makes repeated removal harmless.
        /// </summary>
        private void RemoveTransferRequest(string transferID) {
            // Use Find to retrieve the transfer request with the specified ID.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);

            // Try to remove the transfer from the background transfer service.
            if (transferToRemove != null) {
                try {
                    BackgroundTransferService.Remove(transferToRemove);
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Returns 0 for a Tag that is not an integer; for example "42" gives 42 and "abc" gives 0.
        /// Callers treat 0 as no episode.
        /// </summary>
        private int EpisodeIdFromTransfer(BackgroundTransferRequest transfer) {
            int episodeId;
            if (int.TryParse(transfer.Tag, out episodeId)) {
                return episodeId;
            }
            return 0;
        }

        /// <summary>
        /// Builds a state from the live request. WaitingState stays NOTHING for any status not
        /// listed below, such as Transferring.
        /// </summary>
        private EpisodeDownloadState StateFromTransfer(BackgroundTransferRequest transfer) {
            EpisodeDownloadState state = new EpisodeDownloadState();
            state.EpisodeId = EpisodeIdFromTransfer(transfer);
            state.TotalBytesToReceive = transfer.TotalBytesToReceive;
            state.BytesReceived = transfer.BytesReceived;
            state.WaitingState = EpisodeDownloadWaitingState.NOTHING;
            switch(transfer.TransferStatus) {
                case TransferStatus.Completed:
                    // A failure is reported only when the status code is neither 200 nor 206 and
                    // an error object is present. Other completed requests report no failure.
                    if (transfer.StatusCode != 200 &&
                        transfer.StatusCode != 206) {
                        if (transfer.TransferError != null) {
                            state.DownloadFailed = true;
                            state.DownloadFailedMessage = transfer.TransferError.Message;
                        }
                    }
                    break;
                case TransferStatus.WaitingForExternalPower:
                    state.WaitingState = EpisodeDownloadWaitingState.EXTERNAL_POWER;
                    break;
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    state.WaitingState = EpisodeDownloadWaitingState.EXTERNAL_POWER_DUE_TO_BATTERY_SAVER_MODE;
                    break;
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    state.WaitingState = EpisodeDownloadWaitingState.NON_VOICE_BLOCKING_NETWORK;
                    break;
                case TransferStatus.WaitingForWiFi:
                    state.WaitingState = EpisodeDownloadWaitingState.WIFI;
                    break;
            }
            return state;
        }

        /// <summary>
        /// Foreground downloads never wait on power or network conditions, so their waiting state
        /// is always NOTHING.
        /// </summary>
        private EpisodeDownloadState StateFromDownloadState(int episodeId, PodcastPlayer.Common.Client.DownloadState downloadState) {
            if (downloadState == null) {
                return null;
            }
            return new EpisodeDownloadState {
                EpisodeId = episodeId,
                TotalBytesToReceive = downloadState.TotalBytesToReceive,
                BytesReceived = downloadState.BytesReceived,
                WaitingState = EpisodeDownloadWaitingState.NOTHING
            };
        }

        /// <summary>
        /// Queues one background request for the episode and throws ArgumentException when the
        /// episode does not exist. The Tag carries the id so events and queue lookups can map back
        /// to the episode.
        /// </summary>
        private void downloadEpisodeOnBackground(int episodeId, bool over100MB) {
            PodcastEpisode episode = _podcastRepository.GetEpisode(episodeId);
            if (episode == null) {
                throw new ArgumentException("episodeId");
            }
            Uri episodeUri = new Uri(episode.EpisodeUri, UriKind.Absolute);
            string fileName = episode.Id + "_" + Path.GetFileName(episodeUri.LocalPath);

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(episodeUri);
            transferRequest.Method = "GET";
            Uri localUri = new Uri("shared/transfers/" + fileName, UriKind.RelativeOrAbsolute);
            transferRequest.DownloadLocation = localUri;
            transferRequest.Tag = episode.Id.ToString();
            // TransferPreferences.None makes the system wait for Wi-Fi and external power.
            // AllowCellularAndBattery lets a first attempt run on any network and on battery.
            if (over100MB) {
                transferRequest.TransferPreferences = TransferPreferences.None;
            } else {
                transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            }
            // Handlers are attached before Add so that no status or progress change after queueing
            // is missed.
            transferRequest.TransferStatusChanged += transfer_TransferStatusChanged;
            transferRequest.TransferProgressChanged += transfer_TransferProgressChanged;

            BackgroundTransferService.Add(transferRequest);
        }

        #endregion

        #region Auto Cleanup Functions

        /// <summary>
        /// Trashes the episodes the repository picks for auto cleanup of the feed. Episodes the
        /// audio player has a play state for are skipped. One Unit is emitted per trashed episode.
        /// </summary>
        private IObservable<Unit> CheckAutoCleanupForFeed(int feedId) {
            return Observable.Create<Unit>(observer => {
                try {
                    // A null or empty list just completes with no trashing.
                    IList<PodcastEpisode> cleanUp = _podcastRepository.GetFeedAutoCleanupEpisodes(feedId);
                    if (cleanUp != null && cleanUp.Count > 0) {
                        foreach (PodcastEpisode toClean in cleanUp) {
                            EpisodePlayState playState = _audioPlayerService.GetEpisodePlayState(toClean.Id);
                            if (playState == null) {
                                // Errors from trashing are dropped, so one failing episode doesn't
                                // stop cleanup of the rest.
                                TrashEpisode(toClean.Id)
                                    .Subscribe(_ => { },
                                        ex => { },
                                        () => {
                                            // The message is sent only after the trash completes,
                                            // so listeners see the cleared file path.
                                            Messenger.Default.Send<EpisodeDownloadStateChangedMessage>(new EpisodeDownloadStateChangedMessage(toClean.Id));
                                            observer.OnNext(Unit.Default);
                                        });
                            }
                        }
                    }
                    observer.OnCompleted();
                } catch (Exception ex) {
                    observer.OnError(ex);
                }
                return Disposable.Empty;
            });
        }

        #endregion

    }
}

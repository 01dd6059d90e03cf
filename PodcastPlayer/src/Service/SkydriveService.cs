/*
 * Wraps the Live SDK client's event-based calls as cold Rx observables, used to back up and
 * restore subscription lists as OPML files in one cloud folder. On each subscription, a method
 * first attaches a one-shot listener to the matching completion event and then starts the request,
 * so every subscription sends a new request, emits its results and completes. SetClient must run
 * first. CheckWPodderFolderExists or CreateWPodderFolder must then find or create the folder,
 * because listing and uploading build their paths from the folder id those calls cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Microsoft.Live;
using PodcastPlayer.Service;
using PodcastPlayer.Common.OPML;
using System.Reactive.Subjects;

namespace PodcastPlayer.Service
{
    public class SkydriveService : ISkydriveService
    {
        /// <summary>
        /// Shared by every call, and the completion listeners attach to this instance's events, so
        /// it must be set before any observable is subscribed.
        /// </summary>
        private LiveConnectClient _client;
        /// <summary>
        /// Id of the app's folder. The find and create calls cache it, and listing and uploading
        /// use it as the path and the upload target. It stays null until one of them succeeds.
        /// </summary>
        private string _skydriveFolderId;

        public SkydriveService()
        {
        }

        public void SetClient(LiveConnectClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Check if our WPodder folder exists on the SkyDrive of a user
        /// </summary>
        public IObservable<SkydriveFile> CheckWPodderFolderExists()
        {
            return Observable.Create<SkydriveFile>(
                observer =>
                {
                    // The listener is attached before GetAsync runs, so the completion cannot be
                    // missed. Take(1) detaches it after the first GetCompleted event from this
                    // shared client, so it relies on no other GET being in flight; a failed call
                    // or a subscriber that leaves detaches it too.
                    var listener = Observable.FromEventPattern<LiveOperationCompletedEventArgs>(_client, "GetCompleted")
                        .Select(eventPattern => eventPattern.EventArgs)
                        .Take(1)
                        .Subscribe(args =>
                        {
                            try
                            {
                                if (args.Result != null)
                                {
                                    // The folder listing arrives as a "data" list with one
                                    // dictionary per folder, holding at least its name and id.
                                    var skyDatas = (List<object>)args.Result["data"];
                                    SkydriveFile file = null;
                                    foreach (IDictionary<string, object> skyData in skyDatas)
                                    {
                                        // Exact, case-sensitive match on the folder name; the
                                        // first match wins and its id is cached for later calls.
                                        if (skyData["name"].Equals("WPodder"))
                                        {
                                            // Concatenating with an empty string turns each object
                                            // value into a string, and a null value into an empty
                                            // one.
                                            file = new SkydriveFile(skyData["id"] + "", skyData["name"] + "");
                                            _skydriveFolderId = file.Id;
                                            break;
                                        }
                                    }
                                    // Emits null when no folder matches and leaves the cached id
                                    // unchanged, so a null item means the folder was not found.
                                    observer.OnNext(file);
                                }
                                else
                                {
                                    observer.OnError(new ArgumentNullException("Skydrive result is null"));
                                }
                                observer.OnCompleted();
                            }
                            catch (Exception ex)
                            {
                                observer.OnError(ex);
                            }
                        });

                    try
                    {
                        // The filter limits the listing of the storage root to folders.
                        _client.GetAsync("me/skydrive/files?filter=folders");
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                    }

                    return listener;
                });
        }

        /// <summary>
        /// Create WPodder folder on user's SkyDrive
        /// </summary>
        public IObservable<SkydriveFile> CreateWPodderFolder()
        {
            return Observable.Create<SkydriveFile>(
                observer =>
                {
                    var listener = Observable.FromEventPattern<LiveOperationCompletedEventArgs>(_client, "PostCompleted")
                        .Select(eventPattern => eventPattern.EventArgs)
                        .Take(1)
                        .Subscribe(args =>
                        {
                            try
                            {
                                if (args.Result != null)
                                {
                                    // The POST response describes the new folder, and its id
                                    // becomes the cached folder id, so later listings and uploads
                                    // go into it.
                                    SkydriveFile file = new SkydriveFile(args.Result["id"] + "", args.Result["name"] + "");
                                    _skydriveFolderId = file.Id;
                                    observer.OnNext(file);
                                }
                                else
                                {
                                    observer.OnError(new ArgumentNullException("Skydrive result is null"));
                                }
                                observer.OnCompleted();
                            }
                            catch (Exception ex)
                            {
                                observer.OnError(ex);
                            }
                        });

                    // Request body for a new folder under the storage root: its fixed name and a
                    // description.
                    var skyData = new Dictionary<string, object>();
                    skyData.Add("name", "WPodder");
                    skyData.Add("description", "Folder that WPodder uses for all Skydrive operations");

                    try
                    {
                        _client.PostAsync("me/skydrive", skyData);
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                    }


                    return listener;
                });
        }

        /// <summary>
        /// Get all files in the WPodder folder on SkyDrive
        /// </summary>
        public IObservable<SkydriveFile> GetFilesInWPodderFolder()
        {
            return Observable.Create<SkydriveFile>(
                observer =>
                {
                    var listener = Observable.FromEventPattern<LiveOperationCompletedEventArgs>(_client, "GetCompleted")
                        .Select(eventPattern => eventPattern.EventArgs)
                        .Take(1)
                        .Subscribe(args =>
                        {
                            try
                            {
                                if (args.Result != null)
                                {
                                    var skyDatas = (List<object>)args.Result["data"];
                                    // Only items whose type is "file" are emitted, one OnNext
                                    // each, so subfolders and other item types are skipped; an
                                    // empty folder completes without items.
                                    foreach (IDictionary<string, object> skyData in skyDatas)
                                    {
                                        if (skyData["type"].Equals("file"))
                                        {
                                            SkydriveFile file = new SkydriveFile(skyData["id"]+"", skyData["name"]+"");
                                            observer.OnNext(file);
                                        }
                                    }
                                }
                                else
                                {
                                    observer.OnError(new ArgumentNullException("Skydrive result is null"));
                                }
                                observer.OnCompleted();
                            }
                            catch (Exception ex)
                            {
                                observer.OnError(ex);
                            }
                        });

                    try
                    {
                        // The path is the cached folder id plus "/files", so an earlier find or
                        // create call must have set that id.
                        _client.GetAsync(_skydriveFolderId + "/files");
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                    }


                    return listener;
                });
        }

        public IObservable<OpmlFeed> GetOpmlFeed(string fileId)
        {
            return Observable.Create<OpmlFeed>(
                observer =>
                {
                    var listener = Observable.FromEventPattern<LiveDownloadCompletedEventArgs>(_client, "DownloadCompleted")
                        .Select(eventPattern => eventPattern.EventArgs)
                        .Take(1)
                        .Subscribe(args =>
                        {
                            try
                            {
                                if (args.Result != null)
                                {
                                    // The whole OPML document is parsed from the downloaded stream
                                    // before the stream is closed, and one feed is emitted.
                                    OpmlFeed opmlFeed;
                                    using (args.Result)
                                    {
                                        opmlFeed = OpmlFeed.FromXmlStream(args.Result);
                                    }
                                    observer.OnNext(opmlFeed);
                                }
                                else
                                {
                                    observer.OnError(new ArgumentNullException("Skydrive result is null"));
                                }
                                observer.OnCompleted();
                            }
                            catch (Exception ex)
                            {
                                observer.OnError(ex);
                            }
                        });

                    try
                    {
                        // fileId is an item id from the folder listing; the "/content" suffix asks
                        // for the file's bytes instead of its metadata.
                        _client.DownloadAsync(fileId + "/content");
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                    }


                    return listener;
                });

        }

        public IObservable<SkydriveFile> UploadOpmlFeed(OpmlFeed opmlFeed)
        {
            return Observable.Create<SkydriveFile>(
                observer =>
                {
                    var listener = Observable.FromEventPattern<LiveOperationCompletedEventArgs>(_client, "UploadCompleted")
                        .Select(eventPattern => eventPattern.EventArgs)
                        .Take(1)
                        .Subscribe(args =>
                        {
                            try
                            {
                                // Unlike the other calls, success is judged by args.Error; on
                                // success the result holds the stored file's id and name.
                                if (args.Error == null)
                                {
                                    //We successfully wrote the Opml file to skydrive
                                    SkydriveFile file = new SkydriveFile(args.Result["id"] + "", args.Result["name"] + "");
                                    observer.OnNext(file);
                                }
                                else
                                {
                                    observer.OnError(args.Error);
                                }
                                observer.OnCompleted();
                            }
                            catch (Exception ex)
                            {
                                observer.OnError(ex);
                            }
                        });

                    try
                    {
                        // The name holds the current local date as yyyyMMdd, so there is one
                        // backup file per day. With Overwrite, a second upload on the same day
                        // replaces the first instead of adding a file.
                        string fileName = string.Format("wpodder_{0:yyyyMMdd}.opml", DateTime.Now);
                        // The feed is serialized to a stream and uploaded into the cached folder
                        // id.
                        _client.UploadAsync(_skydriveFolderId, fileName, OpmlFeed.ToXmlStream(opmlFeed), OverwriteOption.Overwrite);
                    }
                    catch (Exception ex)
                    {
                        observer.OnError(ex);
                    }


                    return listener;
                });
        }

    }
}

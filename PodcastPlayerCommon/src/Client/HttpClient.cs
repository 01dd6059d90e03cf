/*
 * Wraps HttpWebRequest's Begin/End calls in Rx observables to fetch JSON, RSS and OPML, upload
 * OPML, and save files and resized images into isolated storage. Each method creates its request,
 * attaches a NetworkCredential only when a user name is given, and turns the response into a value
 * in a Select or in a hand-written subscription. The fetch methods call the FromAsyncPattern
 * function at once, so their request is sent when the method runs. The two download methods start
 * theirs inside Observable.Create, so nothing is sent until subscription. DownloadFile reports
 * progress and supports cancellation, and DownloadImage decodes on the UI dispatcher.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using System.IO;
using System.IO.IsolatedStorage;
using PodcastPlayer.Common.IsolatedStorage;
using System.Reactive;
using PodcastPlayer.Common.OPML;
using PodcastPlayer.Common.RssReader;
using System.Threading;
using Microsoft.Phone.Tasks;

namespace PodcastPlayer.Common.Client
{
    public static class HttpClient
    {
        
         /// <summary>
         /// Reads the whole response body as a string and deserializes it into T; an exception
         /// thrown by the parser reaches the subscriber through OnError.
         /// </summary>
         public static IObservable<T> GetJson<T>(Uri uri,string userName = null, string password = null)
         {
            var request = WebRequest.Create(uri);

            // A password without a user name is ignored, here and in the other methods.
            if (!string.IsNullOrEmpty(userName))
              request.Credentials = new NetworkCredential(userName, password);
 
            return
                Observable.FromAsyncPattern<WebResponse>(
                    request.BeginGetResponse,
                    request.EndGetResponse)()
                .Select(response =>
                {
                    var httpResponse = (HttpWebResponse)response;
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string inputSTR = reader.ReadToEnd();
                            return JsonConvert.DeserializeObject<T>(inputSTR);
                        }
                    }
                });
         }

         /// <summary>
         /// Fetches a feed and parses it with RssFeedUtils while the response is still open; the
         /// stream and the response are both disposed before the feed is emitted.
         /// </summary>
         public static IObservable<RssFeed> GetRssFeed(string uriString, string userName = null, string password = null,bool foolWpCache = false)
          {
              //Wp hat 'nen mistigen Cache, der laeuft ab so dass wenn man die gleiche URL nochmal abruft, dann kommt der die Antwort aus dem Cache
              //Wollen wir damit wir immer aktuell sind also setzen wir ein Parameter mit den Millisekunden drin
              var uriStringToUse = uriString;
              if (foolWpCache)
              {
                  var uriStringBuilder = new StringBuilder(uriString);
                  // Uses & when the string already has a query: feed.xml?a=1 becomes
                  // feed.xml?a=1&fakeparam=<ticks>, and feed.xml becomes
                  // feed.xml?fakeparam=<ticks>.
                  if (uriString.Contains("?"))
                  {
                      uriStringBuilder.Append("&fakeparam=");
                  }
                  else
                  {
                      uriStringBuilder.Append("?fakeparam=");
                  }

                  // Ticks count in 100-nanosecond steps, so repeated calls practically never
                  // produce the same URL.
                  uriStringBuilder.Append(DateTime.Now.Ticks);
                  uriStringToUse = uriStringBuilder.ToString();
              }

              var request = (HttpWebRequest)WebRequest.Create(uriStringToUse);
              request.Method = "GET";

              if (!string.IsNullOrEmpty(userName))
                request.Credentials = new NetworkCredential(userName, password);

              return
                  Observable.FromAsyncPattern<WebResponse>(
                      request.BeginGetResponse,
                      request.EndGetResponse)()
                  .Select(response =>
                  {
                      RssFeed rssFeed = null;

                      using (var httpResponse = (HttpWebResponse)response)
                      {
                          using (var stream = response.GetResponseStream())
                          {
                              rssFeed = RssFeedUtils.rssFeedStreamToRssFeedObject(stream);
                          }
                      }
                      return rssFeed;
                  });
          }

        /// <summary>
        /// Streams a response into an isolated storage file and emits DownloadState progress.
        /// Disposing the subscription sets the returned BooleanDisposable. The read loop checks it
        /// after each chunk and stops, and the partial file is then deleted. If the stream ends
        /// early without cancellation, OnError is raised.
        /// </summary>
        public static IObservable<DownloadState> DownloadFile(Uri downloadUri, String saveToPath, string userName = null, string password = null)
        {
             var request = (HttpWebRequest)WebRequest.Create(downloadUri);
             // Turns off read buffering so the stream can be read as data arrives, instead of only
             // after the whole body is held in memory.
             request.AllowReadStreamBuffering = false;

            if (!string.IsNullOrEmpty(userName))
                request.Credentials = new NetworkCredential(userName, password);
                
            return Observable.Create<DownloadState>(observer =>
            {
                // This is handed back as the subscription; disposing it only sets a flag for the
                // read loop and does not abort the request.
                var cancel = new BooleanDisposable();

                 Observable.FromAsyncPattern<WebResponse>(
                     request.BeginGetResponse,
                     request.EndGetResponse)()
                      .Subscribe(response =>
                      {
                          var httpResponse = (HttpWebResponse)response;

                          long totalBytes = 0;
                          long readBytesCount = 0;
                          long lastStateUpdate = 0;
                          
                          using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                          {
                              // FileMode.Create overwrites any earlier file at this path.
                              using (var fileStream = new IsolatedStorageFileStream(saveToPath, FileMode.Create, storage))
                                {
                                    using (var stream = response.GetResponseStream())
                                    {
                                        var buffer = new byte[16384];

                                        // ContentLength is -1 when the server sends no length, and
                                        // in that case the shortfall check below never fails.
                                        totalBytes = response.ContentLength;
                                        
                                        // The first state always reports zero received, so a
                                        // subscriber knows the total before any data arrives.
                                        observer.OnNext(new DownloadState() { BytesReceived = 0, TotalBytesToReceive = totalBytes });

                                        int chunkSize;

                                        while ((chunkSize = stream.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            if (cancel.IsDisposed)
                                                break;

                                            // Reports roughly every 100000 bytes, before the
                                            // current chunk is written. With full 16384-byte
                                            // chunks the check first passes at 114688 bytes (after
                                            // seven chunks) and next at 229376.
                                            if (readBytesCount > (lastStateUpdate + 100000))
                                            {
                                                observer.OnNext(new DownloadState() { BytesReceived = fileStream.Length, TotalBytesToReceive = totalBytes });
                                                lastStateUpdate = readBytesCount;
                                            }

                                            fileStream.Write(buffer, 0, chunkSize);
                                            // The count is taken from the file length, so it
                                            // reflects what has been written.
                                            readBytesCount = fileStream.Length;
                                        }
                                    }
                                }
                          }

                          // This runs after the file handles are closed, so a cancelled download's
                          // partial file can be removed; a normal finish emits no final progress
                          // state.
                          if (cancel.IsDisposed)
                          {
                              FeedPersistanceUtils.deleteUnCompletedDownload(saveToPath);
                          }
                          else
                          {
                              // Compares written bytes with ContentLength, so, for example, 900000
                              // of 1000000 raises an error.
                              if (readBytesCount < totalBytes)
                              {
                                  observer.OnError(new Exception("Download was not finished correctly"));
                              }
                          }
                      },
                       observer.OnError,
                       observer.OnCompleted);

                return cancel;
            });
        }

        /// <summary>
        /// Parses the OPML inside the response's using block, so FromXmlStream must finish reading
        /// before the response is disposed.
        /// </summary>
        public static IObservable<OpmlFeed> GetOpml(Uri uri, string userName = null, string password = null)
        {
            var request = WebRequest.Create(uri);

            if (!string.IsNullOrEmpty(userName))
              request.Credentials = new NetworkCredential(userName, password);
 
            return
                Observable.FromAsyncPattern<WebResponse>(
                    request.BeginGetResponse,
                    request.EndGetResponse)()
                .Select(response =>
                {
                    using (var httpResponse = (HttpWebResponse)response)
                    {
                        return OpmlFeed.FromXmlStream(response.GetResponseStream());
                    }
                });   
        }

        /// <summary>
        /// Uploads the feed as the body of a PUT. The request stream is obtained first, the
        /// serialized OPML is copied into it and the stream is closed, and only then is the
        /// response requested.
        /// </summary>
        public static IObservable<Unit> PutOpml(Uri uri, OpmlFeed feed, string userName = null, string password = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "PUT";
            request.ContentType = "text/x-opml";

            if (!string.IsNullOrEmpty(userName))
              request.Credentials = new NetworkCredential(userName, password);

            return
                Observable.FromAsyncPattern<Stream>(
                    request.BeginGetRequestStream,
                    request.EndGetRequestStream)()
                .SelectMany(requestStream =>
                {
                    // Closing the request stream here, before BeginGetResponse, finishes the body
                    // that is sent.
                    using (requestStream)
                    {
                        OpmlFeed.ToXmlStream(feed).CopyTo(requestStream);
                    }

                    return Observable.FromAsyncPattern<WebResponse>(
                        request.BeginGetResponse,
                        request.EndGetResponse)();
                })
                .Select(response =>
                {
                    // Only success matters, so the response is closed at once and mapped to Unit.
                    response.Close();
                    return Unit.Default;
                });
        }

        /// <summary>
        /// Downloads an image, decodes it, scales it so its shorter side equals minWidthHeight, and
        /// saves it as a JPEG at quality 85. Disposing the subscription does not stop this work,
        /// because Disposable.Empty is returned.
        /// </summary>
        public static IObservable<Unit> DownloadImage(Uri downloadUri, String saveToPath, int minWidthHeight, string userName = null, string password = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(downloadUri);
            request.AllowReadStreamBuffering = false;
            if (!string.IsNullOrEmpty(userName))
                request.Credentials = new NetworkCredential(userName, password);

            return Observable.Create<Unit>(observer =>
            {
                Observable.FromAsyncPattern<WebResponse>(
                        request.BeginGetResponse,
                        request.EndGetResponse)()
                    .Subscribe(response =>
                    {
                        var httpResponse = (HttpWebResponse)response;

                        using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // The whole body is buffered in memory because decoding happens later
                            // on another thread and needs a stream it can rewind to position 0.
                            using (var memStream = new MemoryStream())
                                        {
                                            using(var fileStream = new IsolatedStorageFileStream(saveToPath, FileMode.Create, storage))
                                            {

                                                using (var stream = response.GetResponseStream())
                                                {
                                                    var buffer = new byte[16384];
                                                    int chunkSize;

                                                    while ((chunkSize = stream.Read(buffer, 0, buffer.Length)) > 0)
                                                    {
                                                        memStream.Write(buffer, 0, chunkSize);
                                                    }
                                                
                                                 WriteableBitmap wb = null;

                                                // Bitmap objects are created on the UI dispatcher.
                                                // This callback blocks on the event until that work
                                                // sets it, so it must not itself run on the
                                                // dispatcher thread.
                                                AutoResetEvent bitmapInitializationEvt = new AutoResetEvent(false);

                                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                {
                                                    try
                                                    {
                                                        BitmapImage bi = new BitmapImage();

                                                        memStream.Position = 0;
                                                        bi.SetSource(memStream);

                                                        wb = new WriteableBitmap(bi);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // A decode failure leaves wb null, which becomes
                                                        // OnError below.
                                                        wb = null;
                                                    }

                                                    bitmapInitializationEvt.Set();
                                                });

                                                bitmapInitializationEvt.WaitOne();

                                                if(wb != null)
                                                {
                                                    int width = minWidthHeight;
                                                    int height = minWidthHeight;

                                                    // Square images get minWidthHeight on both sides.
                                                    if(wb.PixelHeight != wb.PixelWidth)
                                                    {
                                                        // The shorter side becomes minWidthHeight and the
                                                        // longer side is scaled by the ratio, then
                                                        // truncated: 400x300 with 200 gives width 266 and
                                                        // height 200.
                                                        if(wb.PixelHeight > wb.PixelWidth)
                                                        {
                                                            double aspectRatio = (double)wb.PixelHeight / wb.PixelWidth;
                                                            width = minWidthHeight;
                                                            height = (int)(minWidthHeight * aspectRatio);
                                                        }
                                                        else
                                                        {
                                                            double aspectRatio = (double)wb.PixelWidth / wb.PixelHeight;
                                                            height = minWidthHeight;
                                                            width = (int)(minWidthHeight * aspectRatio);
                                                        }
                                                    }
                                                    
                                                    // Orientation 0 and JPEG quality 85; the output goes
                                                    // into the file opened above.
                                                    wb.SaveJpeg(fileStream, width, height, 0,85);

                                                    observer.OnNext(Unit.Default);
                                                }
                                                else
                                                {
                                                    observer.OnError(new Exception("wb is null"));
                                                }
                                                }
                                            }
                                    }
                        }
                            
                    },
                        observer.OnError,
                        observer.OnCompleted);

                return Disposable.Empty;
            });
        }
    }
}

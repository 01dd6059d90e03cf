/*
 * Tests episode downloads through three paths: background transfers from the feed page, a
 * foreground download from the episode page, and the downloads page. It also covers trashing
 * downloads and the automatic cleanup that keeps a limited number of them. Console output is
 * captured for each whole test, so message-box text can be asserted, and restored on dispose.
 * PointAt rewrites an episode's stored address to a SlowHost, a loopback HTTP server that sends
 * headers and the first bytes, then holds the rest until released. That lets a test watch and
 * cancel a transfer in flight or make it fail. OpenFeed, OpenEpisode and Download drive the pages
 * as a user would and wait until each view model has settled.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.BackgroundTransfer;
using PodcastPlayer.Common;
using PodcastPlayer.Messages;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class DownloadTests : AppTest
    {
        /// <summary>
        /// Captured when the instance is built, before the constructor body swaps in _output, so
        /// Dispose can put the original writer back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Set by the messenger handler and read inside the Eventually condition; volatile makes
        /// the handler's write visible to that reader.
        /// </summary>
        private volatile bool _sawEmptyQueue;

        public DownloadTests()
        {
            Console.SetOut(_output);
        }

        public override void Dispose()
        {
            // The base flush runs first, so output from UI work still queued lands in _output
            // before the console is restored.
            base.Dispose();
            Console.SetOut(_console);
        }

        [Fact]
        public void BackgroundDownload_FilesTheEpisode_AndCleanupKeepsTheNewestDownloads()
        {
            var feed = OpenFeed("garden-hour");
            int[] ids = feed.Episodes.Take(3).Select(e => e.Id).ToArray();
            foreach (int id in ids)
                Download(feed, id);

            // Two episodes to keep: the first download goes, although it is the newest episode.
            Eventually(() => !Item(feed, ids[0]).Downloaded);
            // Finished transfers leave no request behind in the service.
            Assert.Empty(BackgroundTransferService.Requests);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (int id in ids.Skip(1))
                {
                    var episode = Item(feed, id);
                    Assert.True(episode.Downloaded);
                    Assert.StartsWith("podcastplayer/the_garden_hour/episodes/", episode.EpisodeFilePath);
                    // The stored size must equal the file actually written.
                    using (var file = store.OpenFile(episode.EpisodeFilePath, FileMode.Open, FileAccess.Read))
                        Assert.Equal(file.Length, episode.EpisodeSizeBytes);
                    Assert.True(episode.EpisodeDownloaded > DateTime.Now.AddMinutes(-1));
                }
                // Only the two kept downloads remain in the feed's folder, and no partial files
                // remain in the transfer folder.
                Assert.Equal(2, store.GetFileNames("podcastplayer/the_garden_hour/episodes/*").Length);
                Assert.Empty(store.GetFileNames("shared/transfers/*"));
                // The removed episode also loses its download time in the repository, not only its
                // file.
                Assert.Null(Locator.PodcastRepository.GetEpisode(ids[0]).EpisodeDownloaded);
            }
        }

        [Fact]
        public void ForegroundDownload_AsksForTheLockScreen_ShowsProgress_CancelsAndCompletes()
        {
            var feed = OpenFeed("garden-hour");
            // A 300000-byte body of which 200000 bytes go out at once, with the rest held until
            // Release.
            using (var host = new SlowHost(300000, 200000))
            {
                int id = feed.Episodes[0].Id;
                PointAt(id, host.Url("episode.mp3"));
                var page = OpenEpisode(feed, id);

                Answer("cancel");
                UI(() => page.DownloadEpisodeForegroundCommand.Execute(null));
                // Cancelling the lock-screen question leaves that setting off.
                Assert.False(Locator.SettingsService.RunOnLockedScreen);
                Answer("ok");
                UI(() => page.DownloadEpisodeForegroundCommand.Execute(null));
                Assert.True(Locator.SettingsService.RunOnLockedScreen);
                Assert.Contains(Localization.Localization.MSG_ALLOW_LOCKED_SCREEN, _output.ToString());

                var episode = page.EpisodeDetailsViewModel;
                // More than 100000 bytes received proves the first 200000-byte chunk is arriving,
                // and the total comes from the host's Content-Length.
                Eventually(() => episode.Downloading && episode.DownloadBytesReceived > 100000 && episode.DownloadTotalBytesToReceive == 300000);
                Assert.True(page.CancelEpisodeDownloadCommand.CanExecute(null));
                UI(() => page.CancelEpisodeDownloadCommand.Execute(null));
                Assert.False(episode.Downloading);
                // Releasing lets the held answer finish writing to the dropped connection and end.
                // The gate stays set afterwards, so any later request gets its whole body at once.
                host.Release();
                // The partial file is named from the episode id and the file name in the shared
                // transfers folder.
                string partial = "shared/transfers/" + id + "_episode.mp3";
                Eventually(() => !StoreHas(partial));
                // Cancelling makes no second request; the single hit is the cancelled transfer.
                Assert.Equal(1, host.Hits);
                Assert.True(page.EpisodeDetailsViewModel.Downloadable);

                UI(() => page.DownloadEpisodeForegroundCommand.Execute(null));
                Eventually(() => page.EpisodeDetailsViewModel.Downloaded);
                // The gate is still open from the earlier release, so this second download
                // completes and records the full 300000 bytes.
                Assert.Equal(300000, Locator.PodcastRepository.GetEpisode(id).EpisodeSizeBytes);
                Assert.True(StoreHas(page.EpisodeDetailsViewModel.EpisodeFilePath));
            }
        }

        [Fact]
        public void DownloadsPage_Opens_WhileAForegroundDownloadAwaitsItsHost()
        {
            var feed = OpenFeed("garden-hour");
            // With holdHeaders, the first Release sends headers and 200000 bytes and re-closes the
            // gate. The second Release sends the remaining 100000.
            using (var host = new SlowHost(300000, 200000, holdHeaders: true))
            {
                int id = feed.Episodes[0].Id;
                PointAt(id, host.Url("episode.mp3"));
                var page = OpenEpisode(feed, id);
                Answer("ok");
                UI(() => page.DownloadEpisodeForegroundCommand.Execute(null));
                Eventually(() => host.Hits == 1);
                UI(() => page.OpenDownloadsCommand.Execute(null));
                var downloads = Locator.DownloadsViewModel;
                Eventually(() => !downloads.Loading && !downloads.LoadingDownloaded && downloads.Downloaded != null);
                // While the host still holds its headers, the page is expected to list no active
                // download.
                Assert.Empty(downloads.ActiveDownloads);
                host.Release();
                // After the first release the transfer appears as active with the first chunk
                // counted.
                Eventually(() => downloads.ActiveDownloads.Count == 1 && downloads.ActiveDownloads[0].DownloadBytesReceived > 100000);
                host.Release();
                Eventually(() => downloads.ActiveDownloads.Count == 0 && downloads.Downloaded.Any(d => d.EpisodeID == id));
            }
        }

        [Fact]
        public void DownloadsPage_ShowsActiveAndDownloaded_CancelsAndTrashesSelected_RefusingPlaylistEpisodes()
        {
            var feed = OpenFeed("garden-hour");
            // Three episodes: two downloaded in full, and one held mid-transfer by the slow host.
            int first = feed.Episodes[0].Id, second = feed.Episodes[1].Id, slow = feed.Episodes[2].Id;
            Download(feed, first);
            Download(feed, second);
            // Putting the second episode in the playlist makes it the one the trash step must
            // refuse.
            UI(() => feed.AddToPlaylistListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Item(feed, second))));
            Eventually(() => Item(feed, second).InPlaylist);
            using (var host = new SlowHost(300000, 200000))
            {
                PointAt(slow, host.Url("episode.mp3"));
                UI(() => feed.DownloadEpisodeCommand.Execute(Item(feed, slow)));
                // The transfer request has exactly the first chunk, so it stays in flight while
                // the page is opened.
                Eventually(() => BackgroundTransferService.Requests.Any(r => r.BytesReceived == 200000));

                UI(() => App.RootFrame.GoBack());
                Flush();
                UI(() => Locator.FeedsViewModel.DownloadsCommand.Execute(null));
                Flush();
                Assert.Equal(ViewUris.DOWNLOADS_PAGE, CurrentPageUri);
                var downloads = Locator.DownloadsViewModel;
                Eventually(() => !downloads.Loading && !downloads.LoadingDownloaded && downloads.Downloaded != null
                    && downloads.ActiveDownloads.Count == 1 && downloads.ActiveDownloads[0].DownloadBytesReceived == 200000);
                var active = downloads.ActiveDownloads[0];
                Assert.Equal(slow, active.Id);
                Assert.True(active.Downloading);
                Assert.Equal(300000, active.DownloadTotalBytesToReceive);
                // The transfer is receiving data, not waiting in the queue.
                Assert.False(active.DownloadWaiting);
                // Newest download first, not newest episode.
                Assert.Equal(new[] { second, first }, downloads.Downloaded.Select(d => d.EpisodeID));

                // Cancelling from the page removes the transfer request and reloads the downloaded
                // list.
                UI(() => downloads.CancelEpisodeDownloadCommand.Execute(active));
                Eventually(() => downloads.ActiveDownloads.Count == 0 && !downloads.LoadingDownloaded);
                Assert.Empty(BackgroundTransferService.Requests);

                UI(() => downloads.TrashMultiCommand.Execute(null));
                Assert.True(downloads.TrashingMultiple);
                // Multi-select starts with nothing checked, so trashing selected items is
                // disabled.
                Assert.False(downloads.TrashSelectedCommand.CanExecute(null));
                UI(() =>
                {
                    foreach (var item in downloads.Downloaded)
                        item.CheckedForTrash = true;
                    // Checking items only takes effect once this command re-evaluates the
                    // selection.
                    downloads.CheckedChangedCommand.Execute(null);
                });
                Assert.True(downloads.TrashSelectedCommand.CanExecute(null));
                UI(() => downloads.TrashSelectedCommand.Execute(null));
                // Only the playlist episode survives, and its refusal is printed with its title.
                Eventually(() => !downloads.Trashing && !downloads.TrashingMultiple && downloads.Downloaded.Count == 1);
                Assert.Equal(second, downloads.Downloaded[0].EpisodeID);
                Assert.Contains(string.Format(Localization.Localization.ERROR_TRASH_IN_PLAYLIST, downloads.Downloaded[0].Title), _output.ToString());
                // The first episode's stored path is cleared once its file is trashed.
                Assert.True(string.IsNullOrEmpty(Locator.PodcastRepository.GetEpisode(first).EpisodeFilePath));
            }
        }

        [Fact]
        public void EpisodePage_TrashesTheDownloadedEpisode()
        {
            var feed = OpenFeed("garden-hour");
            int id = feed.Episodes[0].Id;
            Download(feed, id);
            var page = OpenEpisode(feed, id);
            string path = page.EpisodeDetailsViewModel.EpisodeFilePath;
            Assert.True(StoreHas(path));
            // An episode already downloaded cannot be downloaded again until it is trashed.
            Assert.False(page.DownloadEpisodeCommand.CanExecute(null));

            UI(() => page.TrashEpisodeCommand.Execute(null));
            Eventually(() => page.EpisodeDetailsViewModel.Downloadable && !page.TrashEpisodeCommand.CanExecute(null));
            Assert.False(StoreHas(path));
            var stored = Locator.PodcastRepository.GetEpisode(id);
            // Trashing stores an empty path, not null, and clears the download time.
            Assert.Equal("", stored.EpisodeFilePath);
            Assert.Null(stored.EpisodeDownloaded);
            Assert.True(page.DownloadEpisodeCommand.CanExecute(null));
        }

        [Fact]
        public void FailedBackgroundDownload_IsDropped_AndRetriedOnceOnlyWhenOver100MB()
        {
            var feed = OpenFeed("garden-hour");
            // A failed transfer's state message goes out after any retry is queued: an empty queue then means no retry.
            Messenger.Default.Register<EpisodeDownloadStateChangedMessage>(this, m => { if (!BackgroundTransferService.Requests.Any()) _sawEmptyQueue = true; });
            int small = feed.Episodes[0].Id, big = feed.Episodes[1].Id;
            // fail: true opens the gate at construction, so each answer sends headers announcing
            // the full length and 1000 bytes, then closes. The client sees a short body.
            using (var smallHost = new SlowHost(300000, 1000, fail: true))
            using (var bigHost = new SlowHost(150 * 1048576L, 1000, fail: true))
            {
                PointAt(small, smallHost.Url("small.mp3"));
                PointAt(big, bigHost.Url("big.mp3"));

                UI(() => feed.DownloadEpisodeCommand.Execute(Item(feed, small)));
                Eventually(() => _sawEmptyQueue);
                // One hit means the small episode failed without a retry.
                Assert.Equal(1, smallHost.Hits);

                _sawEmptyQueue = false;
                UI(() => feed.DownloadEpisodeCommand.Execute(Item(feed, big)));
                Eventually(() => _sawEmptyQueue);
                // Two hits are the first attempt and its single retry.
                Assert.Equal(2, bigHost.Hits);
            }
            // Both hosts are disposed by now, and each failed episode must end not downloading and
            // available to download again.
            Eventually(() => !Item(feed, small).Downloading && !Item(feed, big).Downloading);
            Assert.True(Item(feed, small).Downloadable && Item(feed, big).Downloadable);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Assert.Empty(store.GetFileNames("shared/transfers/*"));
        }

        [Fact]
        public void AutoCleanup_SparesEpisodesTheAudioPlayerHolds()
        {
            var feed = OpenFeed("garden-hour");
            int[] ids = feed.Episodes.Take(3).Select(e => e.Id).ToArray();
            Download(feed, ids[0]);
            Download(feed, ids[1]);
            UI(() => feed.AddToPlaylistListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Item(feed, ids[1]))));
            Eventually(() => Item(feed, ids[1]).InPlaylist);

            var shown = feed.FeedDetailsViewModel;
            UI(() => feed.OpenFeedSettingsCommand.Execute(null));
            var settings = Locator.FeedSettingsViewModel;
            // The settings page has loaded the same feed the feed page shows.
            Eventually(() => !settings.LoadingFeed && settings.FeedDetailsViewModel?.Id == shown.Id);
            UI(() =>
            {
                // Keeping one episode is what makes the third download trigger cleanup.
                settings.FeedDetailsViewModel.EpisodesToKeep = 1;
                settings.SaveFeedSettingsCommand.Execute(null);
                App.RootFrame.GoBack();
            });
            // Coming back, the feed page loads a new details view model, so the reference
            // comparison shows the reload has happened.
            Eventually(() => feed.FeedDetailsViewModel != shown && !feed.Loading);
            Download(feed, ids[2]);

            // Past the one to keep, newest download first: ids[1] is in the playlist and stays, then ids[0] goes.
            Eventually(() => !Item(feed, ids[0]).Downloaded);
            Assert.True(Item(feed, ids[1]).Downloaded);
            Assert.True(StoreHas(Item(feed, ids[1]).EpisodeFilePath));
            // ids[1] is spared because of the playlist, and ids[2] is the new download, so two
            // remain.
            Assert.Equal(2, Locator.PodcastRepository.GetDownloadedEpisodesCount());
        }

        /// <summary>
        /// Subscribes, taps the feed on the feeds page and waits until its page shows that feed
        /// with at least one episode.
        /// </summary>
        private FeedViewModel OpenFeed(string slug)
        {
            var item = Subscribe(slug);
            UI(() => Locator.FeedsViewModel.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(item))));
            var feed = Locator.FeedViewModel;
            Eventually(() => !feed.Loading && feed.FeedDetailsViewModel?.Id == item.Id && feed.Episodes.Count > 0);
            return feed;
        }

        /// <summary>
        /// Taps the episode on the feed page and waits until the episode page has loaded it and its
        /// feed.
        /// </summary>
        private EpisodeViewModel OpenEpisode(FeedViewModel feed, int id)
        {
            UI(() => feed.EpisodeTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(Item(feed, id)))));
            var page = Locator.EpisodeViewModel;
            Eventually(() => !page.Loading && page.EpisodeDetailsViewModel?.Id == id && page.FeedDetailsViewModel != null);
            return page;
        }

        /// <summary>
        /// Looks the episode up in the feed page's current list, which is replaced when the page
        /// reloads, so callers fetch it again rather than keep it. First throws when the id is
        /// absent.
        /// </summary>
        private static EpisodeDetailsViewModel Item(FeedViewModel feed, int id)
        {
            return feed.Episodes.First(e => e.Id == id);
        }

        /// <summary>Downloads in the background from the feed page and waits until the episode shows downloaded.</summary>
        private void Download(FeedViewModel feed, int id)
        {
            // Waiting for both flags makes sure the download time has been stored, not only the
            // downloaded state.
            UI(() => feed.DownloadEpisodeCommand.Execute(Item(feed, id)));
            Eventually(() => Item(feed, id).Downloaded && Item(feed, id).EpisodeDownloaded != null);
        }

        /// <summary>
        /// Rewrites the stored address and saves it on the UI thread. It must run before a download
        /// starts, since the download reads the address.
        /// </summary>
        private void PointAt(int episodeId, string url)
        {
            UI(() =>
            {
                Locator.PodcastRepository.GetEpisode(episodeId).EpisodeUri = url;
                Locator.PodcastRepository.SaveChanges();
            });
        }

        private static bool StoreHas(string path)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                return store.FileExists(path);
        }

        /// <summary>
        /// A media host on loopback whose answers send their headers and first bytes at once (or, holding its
        /// headers, at the first release) and the rest only when released (or, failing, close there), so that a
        /// transfer can be watched in flight.
        /// </summary>
        private sealed class SlowHost : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port; Url reads the port actually bound.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Gate for the held part of each answer; Release, Dispose and fail mode open it.
            /// </summary>
            private readonly ManualResetEventSlim _released = new ManualResetEventSlim();
            private readonly long _length;
            private readonly int _first;
            private readonly bool _fail;
            private readonly bool _holdHeaders;
            /// <summary>
            /// Counts accepted connections. Updated with Interlocked and read with Volatile because
            /// the accept loop runs on another thread.
            /// </summary>
            private int _hits;

            public SlowHost(long length, int first, bool fail = false, bool holdHeaders = false)
            {
                _length = length;
                _first = first;
                _fail = fail;
                _holdHeaders = holdHeaders;
                // In fail mode the gate never blocks, so each answer sends its first bytes and
                // closes at once.
                if (fail)
                    _released.Set();
                _listener.Start();
                Task.Run(Serve);
            }

            public int Hits { get { return Volatile.Read(ref _hits); } }

            public string Url(string file)
            {
                return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/" + file;
            }

            public void Release()
            {
                _released.Set();
            }

            private async Task Serve()
            {
                while (true)
                {
                    TcpClient client;
                    // Stopping the listener makes the accept throw, which ends the loop.
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    // Counted on accept, so a hit shows even while its answer is still held.
                    Interlocked.Increment(ref _hits);
                    // Each connection is answered on its own task, so a held answer does not block
                    // new connections.
                    _ = Task.Run(() => Answer(client));
                }
            }

            private void Answer(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // The request line and headers are read and ignored up to the blank line,
                        // or until the stream ends.
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        if (_holdHeaders)
                        {
                            _released.Wait();
                            // Resetting after the header release means the body needs a second
                            // Release.
                            _released.Reset();
                        }
                        // Content-Length always announces the full length, even when the body will
                        // be cut short.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: audio/mpeg\r\nContent-Length: " + _length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        // The first chunk is zero bytes of the announced length.
                        stream.Write(new byte[_first], 0, _first);
                        _released.Wait();
                        if (!_fail)
                            stream.Write(new byte[_length - _first], 0, (int)(_length - _first));
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            public void Dispose()
            {
                // Opening the gate lets any held answers finish before the listener stops and ends
                // the accept loop.
                _released.Set();
                _listener.Stop();
            }
        }
    }
}

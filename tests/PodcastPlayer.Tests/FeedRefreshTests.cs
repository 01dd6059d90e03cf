/*
 * Checks refreshing feeds three ways: all feeds at once, a single list item, and from the feed
 * page. It also checks that refresh runs no more than two feeds at a time. For that test, three
 * subscriptions point at HeldFeedHost, a local TCP listener that counts each request and blocks
 * its reply until Release. The request count therefore shows how many refreshes are running. After
 * release every reply is a 500, and each feed must end marked as failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Telerik.Windows.Controls;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class FeedRefreshTests : AppTest
    {
        [Fact]
        public void Refresh_AllFeedsOneListItemAndFromTheFeedPage()
        {
            int history = Subscribe("byte-sized-history").Id;
            int night = Subscribe("night-sky-notes").Id;
            var feeds = Locator.FeedsViewModel;

            Publish("byte-sized-history");
            Publish("night-sky-notes");
            UI(() => feeds.RefreshFeedsCommand.Execute(null));
            // Each feed gained one published episode, so both counts reach 1 after refreshing all.
            // No item may still show as refreshing.
            Eventually(() => Feed(history).NewEpisodeCount == 1 && Feed(night).NewEpisodeCount == 1 && !feeds.RefreshRunning);
            UI(() => Assert.DoesNotContain(feeds.Feeds, f => f.Refreshing));

            Publish("byte-sized-history");
            int latest = Publish("night-sky-notes");
            // Both feeds get another episode, but only the first is refreshed from its list item.
            // So only its count becomes 2, and the other stays at 1.
            UI(() => feeds.RefreshFeedListBoxItemCommand.Execute(new RadDataBoundListBoxItem(Feed(history))));
            Eventually(() => Feed(history).NewEpisodeCount == 2 && !feeds.RefreshRunning);
            Assert.Equal(1, Feed(night).NewEpisodeCount);

            UI(() => feeds.ItemTapCommand.Execute(new ListBoxItemTapEventArgs(new RadDataBoundListBoxItem(Feed(night)))));
            var page = Locator.FeedViewModel;
            Eventually(() => page.FeedDetailsViewModel != null && !page.Loading);
            UI(() => page.RefreshFeedCommand.Execute(null));
            // latest is the number Publish returned, and the feed page must list the episode title
            // built from it after refreshing there.
            Eventually(() => Feed(night).NewEpisodeCount == 2 && !page.Loading && page.Episodes.Any(e => e.Title == "Night Sky Notes, episode " + latest));
        }

        [Fact]
        public void Refresh_RunsAtMostTwoFeedsAtOnce()
        {
            using (var host = new HeldFeedHost())
            {
                var feeds = Locator.FeedsViewModel;
                for (int i = 1; i <= 3; i++)
                {
                    UI(() => feeds.AddFeedCommand.Execute(null));
                    var search = Locator.SearchFeedsViewModel;
                    UI(() =>
                    {
                        // Each search uses a distinct feed path on the held host. The wait expects
                        // one more listed feed and a return to the feeds page.
                        search.SearchText = host.Address + "feed" + i + ".xml";
                        search.SearchCommand.Execute(null);
                    });
                    Eventually(() => feeds.Feeds.Count == i && CurrentPageUri == ViewUris.FEEDS_PAGE);
                }
                Eventually(() => host.Requests == 2);
                // A third request would come at once if the limit were not kept.
                Thread.Sleep(1000);
                Assert.Equal(2, host.Requests);
                // All three show as refreshing: two are blocked inside the host and the third is
                // still waiting to send its request.
                UI(() => Assert.All(feeds.Feeds, f => Assert.True(f.Refreshing)));

                host.Release();
                // Release unblocks the held replies. The third request then arrives, and all three
                // feeds record the 500 as a failed refresh.
                Eventually(() => host.Requests == 3 && feeds.Feeds.All(f => f.LastRefreshFailed) && !feeds.RefreshRunning);
            }
        }

        private FeedDetailsViewModel Feed(int id)
        {
            return Locator.FeedsViewModel.Feeds.Single(f => f.Id == id);
        }

        /// <summary>A feed host that counts requests and holds each unanswered until released, then answers 500.</summary>
        private sealed class HeldFeedHost : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which is read back after Start to
            /// build Address.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly ManualResetEventSlim _released = new ManualResetEventSlim();
            private int _requests;

            public HeldFeedHost()
            {
                _listener.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
                // The accept loop runs until Stop makes AcceptTcpClient throw SocketException,
                // which ends the loop quietly. Each client is answered on its own task, so held
                // replies never block new connections.
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var client = _listener.AcceptTcpClient();
                            Task.Run(() => Reply(client));
                        }
                    }
                    catch (SocketException)
                    {
                    }
                });
            }

            public string Address { get; private set; }

            /// <summary>
            /// Read with Volatile because the count is raised on reply tasks and polled from the
            /// test thread.
            /// </summary>
            public int Requests { get { return Volatile.Read(ref _requests); } }

            public void Release()
            {
                _released.Set();
            }

            private void Reply(TcpClient client)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Reads request lines up to the blank line that ends the headers, or to the
                    // end of the stream. A request is counted only once it has fully arrived.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    Interlocked.Increment(ref _requests);
                    // Every reply waits here until Release or Dispose sets the event.
                    _released.Wait();
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 500 Held\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }

            public void Dispose()
            {
                // Sets the event first so blocked reply tasks can finish, then stops the listener
                // to end the accept loop.
                _released.Set();
                _listener.Stop();
            }
        }
    }
}

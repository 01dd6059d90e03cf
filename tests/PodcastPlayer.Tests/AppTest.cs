using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using PodcastPlayer.Common;
using PodcastPlayer.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PodcastPlayer.Tests
{
    /// <summary>
    /// Each test starts the app afresh on an empty isolated store, as the phone host does, with the
    /// gPodder address pointed at the stub server.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected static readonly GPodderServer.Server Server = GPodderServer.Server.Start(0);

        protected App App { get; private set; }

        protected ViewModelLocator Locator { get { return (ViewModelLocator)App.Resources["Locator"]; } }

        protected AppTest()
        {
            ResetPhone();
            var settings = IsolatedStorageSettings.ApplicationSettings;
            settings["GPodderBaseUrl"] = Server.BaseAddress;
            settings.Save();
            Answer("");
            Start(ViewUris.FEEDS_PAGE);
        }

        /// <summary>The phone starts the app at the address, as from the start screen or a tile.</summary>
        private void Start(string address)
        {
            UI(() =>
            {
                App = new App();
                PhoneApplicationService.Current.RaiseLaunching();
                App.RootFrame.Navigate(new Uri(address, UriKind.Relative));
            });
            // The feeds page has loaded: its commands are enabled, as for the user
            Eventually(() => !Locator.FeedsViewModel.LoadingFeeds);
        }

        /// <summary>
        /// Closes the app as the phone does and starts it afresh at the address on the same store;
        /// the answers go to the message boxes of the start.
        /// </summary>
        protected ViewModelLocator Relaunch(string address, params string[] answers)
        {
            UI(() =>
            {
                PhoneApplicationService.Current.RaiseClosing();
                Locator.Dispose();
            });
            Messenger.Reset();
            Answer(answers);
            Start(address);
            return Locator;
        }

        /// <summary>The publisher releases a new episode; answers its number.</summary>
        protected static int Publish(string slug)
        {
            using (var http = new System.Net.Http.HttpClient())
            {
                var answer = http.PostAsync(Server.BaseAddress + "/feeds/" + slug + "/episodes", null).Result.EnsureSuccessStatusCode();
                return System.Text.Json.JsonDocument.Parse(answer.Content.ReadAsStringAsync().Result).RootElement.GetProperty("episode").GetInt32();
            }
        }

        public virtual void Dispose()
        {
            Flush();
        }

        private static void ResetPhone()
        {
            if (Application.Current != null)
                BackgroundAudioPlayer.Instance.Close();
            foreach (var request in BackgroundTransferService.Requests.ToList())
                BackgroundTransferService.Remove(request);
            foreach (var action in ScheduledActionService.GetActions<ScheduledAction>().ToList())
                ScheduledActionService.Remove(action.Name);
            foreach (var tile in ShellTile.ActiveTiles.Skip(1).ToList())
                tile.Delete();
            Messenger.Reset();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (var dir in store.GetDirectoryNames())
                {
                    // Work of the last test's agents may still be writing; it ends within moments.
                    for (int attempt = 0; ; attempt++)
                    {
                        try { Directory.Delete(Path.Combine(StoreRoot(store), dir), true); break; }
                        catch (IOException) when (attempt < 20) { Thread.Sleep(100); }
                    }
                }
                foreach (var file in store.GetFileNames())
                    store.DeleteFile(file);
            }
            IsolatedStorageSettings.Reset();
        }

        private static string StoreRoot(IsolatedStorageFile store)
        {
            return (string)typeof(IsolatedStorageFile).GetProperty("RootDirectory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(store);
        }

        /// <summary>Runs the action on the UI thread, as a tap does, and rethrows what it throws.</summary>
        protected static void UI(Action action)
        {
            Exception error = null;
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                try { action(); } catch (Exception e) { error = e; }
            });
            if (error != null)
                throw new Exception("UI action failed", error);
        }

        /// <summary>Lets work already queued on the UI thread run.</summary>
        protected static void Flush()
        {
            for (int i = 0; i < 3; i++)
                Deployment.Current.Dispatcher.Invoke(() => { });
        }

        /// <summary>The lines that the next message boxes read as their OK or Cancel.</summary>
        protected static void Answer(params string[] answers)
        {
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
        }

        /// <summary>Waits until the condition holds on the UI thread; fails after the timeout.</summary>
        protected static void Eventually(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                bool holds = false;
                UI(() => holds = condition());
                if (holds)
                    return;
                Assert.True(DateTime.Now < until, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        protected object CurrentPage { get { return App.RootFrame.Content; } }

        protected string CurrentPageUri { get { return App.RootFrame.CurrentSource.OriginalString.Split('?')[0]; } }

        protected string FeedUrl(string slug)
        {
            return Server.BaseAddress + "/feeds/" + slug + ".xml";
        }

        /// <summary>Subscribes to a catalog feed the way the user does: by its address on the add page.</summary>
        protected FeedDetailsViewModel Subscribe(string slug)
        {
            var feeds = Locator.FeedsViewModel;
            UI(() => feeds.AddFeedCommand.Execute(null));
            Flush();
            var search = Locator.SearchFeedsViewModel;
            UI(() =>
            {
                search.SearchText = FeedUrl(slug);
                search.SearchCommand.Execute(null);
            });
            FeedDetailsViewModel feed = null;
            Eventually(() => (feed = feeds.Feeds.FirstOrDefault(f => f.Uri == FeedUrl(slug))) != null && !feed.Refreshing && feed.Title != null && feed.LastUpdate > new DateTime(2000, 1, 1));
            Flush();
            return feeds.Feeds.First(f => f.Uri == FeedUrl(slug));
        }

        /// <summary>Adds the feed by its address and waits for its first refresh to fail.</summary>
        protected FeedDetailsViewModel AddFailing(string slug)
        {
            var feeds = Locator.FeedsViewModel;
            UI(() => feeds.AddFeedCommand.Execute(null));
            var search = Locator.SearchFeedsViewModel;
            UI(() =>
            {
                search.SearchText = FeedUrl(slug);
                search.SearchCommand.Execute(null);
            });
            FeedDetailsViewModel feed = null;
            Eventually(() => (feed = feeds.Feeds.FirstOrDefault(f => f.Uri == FeedUrl(slug))) != null && feed.LastRefreshFailed && !feeds.RefreshRunning);
            return feed;
        }
    }
}

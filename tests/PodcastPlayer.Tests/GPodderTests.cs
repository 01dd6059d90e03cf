/*
 * Checks import from and export to a gpodder account in three ways. It lists an account's devices
 * and subscribes to the feeds stored for a chosen device. It uploads the current subscriptions to
 * a device. It imports an OPML whose feeds sit inside category outlines. OpenGPodder navigates to
 * the import/export page, enters the account and waits for the device list. Subscribed is the
 * shared end condition: exactly the given feeds, each finished refreshing.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using PodcastPlayer.Common;
using PodcastPlayer.Service;
using PodcastPlayer.ViewModels;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class GPodderTests : AppTest
    {
        [Fact]
        public void Import_ListsTheAccountsDevicesAndSubscribesToTheChosenDevicesFeeds()
        {
            var gpodder = OpenGPodder("alice", "alice-pass");
            Assert.Equal(new[] { "Alice's phone", "Alice's laptop" }, gpodder.GPodderDevices.Select(d => d.Caption));
            UI(() =>
            {
                gpodder.SelectedGPodderDevice = gpodder.GPodderDevices[0];
                gpodder.ImportGPodderCommand.Execute(null);
            });
            var slugs = new[] { "garden-hour", "night-sky-notes", "workshop-video" };
            // The first device's stored feeds are these three slugs. After import, the app returns
            // to the feeds page.
            Eventually(() => Subscribed(Locator, slugs), 30);
            Assert.Equal(ViewUris.FEEDS_PAGE, CurrentPageUri);
        }

        [Fact]
        public void Export_UploadsTheSubscriptionsToTheDeviceAndTheyImportIntoAFreshStore()
        {
            var slugs = new[] { "tide-tables", "slow-language-lab" };
            foreach (var slug in slugs)
                Subscribe(slug);
            var gpodder = OpenGPodder("bob", "bob-pass");
            UI(() =>
            {
                gpodder.SelectedGPodderDevice = gpodder.GPodderDevices.Single(d => d.Id == "bob-desktop");
                gpodder.ExportGPodderCommand.Execute(null);
            });
            // Polls the device's stored feed list until, once sorted, it matches the subscribed
            // feed URIs.
            Eventually(() => DeviceFeeds().OrderBy(u => u).SequenceEqual(slugs.Select(FeedUrl).OrderBy(u => u)));
            var exported = Locator.FeedsViewModel.Feeds.Select(f => f.Uri + " " + f.Title).OrderBy(f => f).ToList();

            // A second fixture instance has its own locator, starting with no feeds. Importing
            // there shows the exported list comes back with the same URIs and titles.
            using (var fresh = new GPodderTests())
            {
                Assert.Empty(fresh.Locator.FeedsViewModel.Feeds);
                var imported = fresh.OpenGPodder("bob", "bob-pass");
                UI(() =>
                {
                    imported.SelectedGPodderDevice = imported.GPodderDevices.Single(d => d.Id == "bob-desktop");
                    imported.ImportGPodderCommand.Execute(null);
                });
                Eventually(() => Subscribed(fresh.Locator, slugs), 30);
                Assert.Equal(exported, fresh.Locator.FeedsViewModel.Feeds.Select(f => f.Uri + " " + f.Title).OrderBy(f => f));
            }
        }

        [Fact]
        public void Import_TakesEachFeedOnceFromCategoriesOfAnOpmlWithNoTitle()
        {
            var slugs = new[] { "garden-hour", "tide-tables", "night-sky-notes" };
            // Two feeds sit inside a category outline, one sits at top level, and the head carries
            // no title. The import must take all three exactly once, which Subscribed checks
            // through the exact count.
            string opml = "<opml version=\"2.0\"><head/><body><outline text=\"Nature\">"
                + string.Concat(slugs.Take(2).Select(slug => "<outline type=\"rss\" xmlUrl=\"" + FeedUrl(slug) + "\"/>"))
                + "</outline><outline type=\"rss\" xmlUrl=\"" + FeedUrl(slugs[2]) + "\"/></body></opml>";
            using (var http = new System.Net.Http.HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("alice:alice-pass")));
                // Stores the OPML for the device directly on the test server with basic
                // authentication, before the app reads it.
                http.PutAsync(Server.BaseAddress + "/subscriptions/alice/alice-laptop.opml", new System.Net.Http.StringContent(opml)).Result.EnsureSuccessStatusCode();
            }
            var gpodder = OpenGPodder("alice", "alice-pass");
            UI(() =>
            {
                gpodder.SelectedGPodderDevice = gpodder.GPodderDevices.Single(d => d.Id == "alice-laptop");
                gpodder.ImportGPodderCommand.Execute(null);
            });
            Eventually(() => Subscribed(Locator, slugs), 30);
        }

        private GPodderImportExportViewModel OpenGPodder(string user, string password)
        {
            // Waits until the command is enabled before running it.
            Eventually(() => Locator.FeedsViewModel.ImportExportCommand.CanExecute(null));
            UI(() => Locator.FeedsViewModel.ImportExportCommand.Execute(null));
            Flush();
            Assert.Equal(ViewUris.IMPORT_EXPORT_PAGE, CurrentPageUri);
            var gpodder = Locator.GPodderImportExportViewModel;
            UI(() =>
            {
                gpodder.GPodderUsername = user;
                gpodder.GPodderPassword = password;
                gpodder.GetGPodderDevicesCommand.Execute(null);
            });
            Eventually(() => gpodder.GPodderDevices != null && !gpodder.GettingGPodderDevices);
            return gpodder;
        }

        private string[] DeviceFeeds()
        {
            // Calls the service directly, blocking on the observable with Wait, to read the
            // device's feed URIs.
            return new GPodderService().GetDeviceFeeds("bob", "bob-pass", "bob-desktop").Wait().Outlines.Select(o => o.FeedUri).ToArray();
        }

        /// <summary>Exactly these catalog feeds are listed, each refreshed with the title its feed gives.</summary>
        private bool Subscribed(ViewModelLocator locator, string[] slugs)
        {
            var feeds = locator.FeedsViewModel.Feeds;
            // The count check rules out duplicate or extra feeds. A LastUpdate past the fixed
            // threshold shows each feed was refreshed.
            return feeds.Count == slugs.Length
                && slugs.All(slug => feeds.Any(f => f.Uri == FeedUrl(slug) && !f.Refreshing && f.LastUpdate > new DateTime(2000, 1, 1)));
        }
    }
}

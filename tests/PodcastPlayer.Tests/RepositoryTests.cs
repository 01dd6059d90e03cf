/*
 * Tests the RSS parser and the podcast repository against two inline feeds: one that carries
 * itunes tags for summary, image and duration, and one that uses only plain RSS elements. Parse
 * turns an XML string into an RssFeed through a UTF-8 memory stream. The repository test stores
 * parsed feeds, refreshes them and reads them back, including through a second repository built on
 * its own data context.
 */
using System.IO;
using System.Linq;
using System.Text;
using PodcastPlayer.Common.RssReader;
using PodcastPlayer.DataAccess;
using PodcastPlayer.DataAccess.Model;
using Xunit;

namespace PodcastPlayer.Tests
{
    public class RepositoryTests : AppTest
    {
        /// <summary>
        /// Has no plain description or image element, so the parser must take the description and
        /// logo from the itunes tags.
        /// </summary>
        private const string ItunesFeed =
            "<rss version=\"2.0\" xmlns:itunes=\"http://www.itunes.com/dtds/podcast-1.0.dtd\"><channel>" +
            "<title>Tagged</title><link>http://example.org/</link><itunes:summary>Summary only</itunes:summary>" +
            "<itunes:image href=\"http://example.org/logo.png\"/>" +
            "<item><guid>g1</guid><title>One</title><pubDate>Tue, 10 Jun 2025 04:00:00 +0200</pubDate>" +
            "<enclosure url=\"http://example.org/1.mp3\" type=\"audio/mpeg\" length=\"1234\"/><itunes:duration>00:01:05</itunes:duration></item>" +
            "</channel></rss>";

        /// <summary>
        /// Its first item's enclosure is video, and its second item has neither a guid nor an
        /// enclosure.
        /// </summary>
        private const string PlainFeed =
            "<rss version=\"2.0\"><channel><title>Plain</title><link>http://example.org/plain</link><description>Words</description>" +
            "<image><url>http://example.org/plain.jpg</url></image>" +
            "<item><title>Old</title><pubDate>Mon, 09 Jun 2025 10:00:00 GMT</pubDate><enclosure url=\"http://example.org/old.mp4\" type=\"video/mp4\" length=\"5\"/></item>" +
            "<item><title>Older</title><pubDate>Sun, 08 Jun 2025 10:00:00 GMT</pubDate></item>" +
            "</channel></rss>";

        private static RssFeed Parse(string xml)
        {
            return RssFeedUtils.rssFeedStreamToRssFeedObject(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void RssParser_ReadsFeedsWithAndWithoutTheItunesTags()
        {
            var tagged = Parse(ItunesFeed);
            Assert.Equal("Summary only", tagged.Description);
            Assert.Equal("http://example.org/logo.png", tagged.LogoUri);
            var item = tagged.items.Single();
            Assert.Equal("g1", item.GUID);
            Assert.Equal("00:01:05", item.DurationString);
            Assert.Equal(1234, item.EnclosureLength);
            // The +0200 offset is applied, so 04:00 local time reads back as 02:00 in UTC.
            Assert.Equal(new System.DateTime(2025, 6, 10, 2, 0, 0), item.PublishDateTime.ToUniversalTime());

            var plain = Parse(PlainFeed);
            Assert.Equal("Words", plain.Description);
            Assert.Equal("http://example.org/plain.jpg", plain.LogoUri);
            // Items keep their document order, and a missing guid or enclosure gives null.
            Assert.Equal(new[] { "Old", "Older" }, plain.items.Select(i => i.Title));
            Assert.Null(plain.items[0].GUID);
            Assert.Null(plain.items[1].EnclosureUri);
        }

        [Fact]
        public void Repository_RefusesAnAddressTwice_KeepsEpisodesOnRefresh_AndAnotherContextSeesItsWrites()
        {
            var repository = Locator.PodcastRepository;
            var feed = repository.AddFeed(new PodcastFeed { Uri = "http://example.org/plain", EpisodesToKeep = 2 });
            Assert.NotNull(feed);
            // A second feed with the same address is refused with null.
            Assert.Null(repository.AddFeed(new PodcastFeed { Uri = "http://example.org/plain" }));

            repository.RefreshPodcastFeedFromRss(feed.Id, Parse(PlainFeed));
            // The only enclosure is video/mp4, so the feed is typed VIDEO; the first refresh marks
            // none of its episodes as new.
            Assert.Equal(PodcastFeed.PodcastFeedType.VIDEO, repository.GetFeed(feed.Id).FeedType);
            Assert.Equal(0, repository.GetFeedNewEpisodesCount(feed.Id));

            // A later refresh stores only the item it has not seen, as new
            repository.RefreshPodcastFeedFromRss(feed.Id, Parse(PlainFeed.Replace("<item><title>Old<", "<item><title>Newest</title><pubDate>Wed, 11 Jun 2025 10:00:00 GMT</pubDate></item><item><title>Old<")));
            Assert.Equal(new[] { "Newest", "Old", "Older" }, repository.GetFeedEpisodes(feed.Id).Select(e => e.Title));
            Assert.Equal(1, repository.GetFeedNewEpisodesCount(feed.Id));
            Assert.Equal(1, repository.GetTotalNewEpisodesCount());

            // A second repository with its own context factory marks Newest as old and saves, and
            // the first repository's reads must reflect that write.
            var other = new PodcastRepository(new PodcastPlayerDataContextFactory());
            var newest = other.GetFeedNewEpisodes(feed.Id).Single();
            newest.NewEpisode = false;
            other.SaveChanges();
            Assert.False(repository.GetEpisode(newest.Id).NewEpisode);
            Assert.Equal(0, repository.GetFeedNewEpisodesCount(feed.Id));
        }
    }
}

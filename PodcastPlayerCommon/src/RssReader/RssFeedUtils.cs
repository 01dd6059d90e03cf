/*
 * Parses a podcast RSS stream into a new RssFeed with one RssFeedItem per item element. The public
 * method reads the channel element's fields and then each item, using ElementValue for trimmed
 * child text and ParseRfc822Date for publish dates. When a standard RSS element is missing, the
 * matching iTunes namespace element is used for descriptions and the logo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PodcastPlayer.Common.RssReader
{
    /// <summary>
    /// Reads an RSS 2.0 document, with the iTunes podcast tags, into an RssFeed.
    /// </summary>
    public static class RssFeedUtils
    {
        /// <summary>
        /// Joined with a local name, as in ITUNES + "summary", it selects elements in the iTunes
        /// podcast namespace.
        /// </summary>
        private static readonly XNamespace ITUNES = "http://www.itunes.com/dtds/podcast-1.0.dtd";

        public static RssFeed rssFeedStreamToRssFeedObject(Stream stream)
        {
            var channel = XDocument.Load(stream).Root.Element("channel");
            // A root element with no channel child, such as an Atom document, stops the parse with
            // a FormatException.
            if (channel == null)
                throw new FormatException("No RSS channel found");

            var rssFeed = new RssFeed();
            rssFeed.Title = ElementValue(channel, "title");
            rssFeed.Link = ElementValue(channel, "link");
            // The fallback applies only when description is absent, because an empty description
            // yields an empty string rather than null.
            rssFeed.Description = ElementValue(channel, "description") ?? ElementValue(channel, ITUNES + "summary");

            // The RSS image comes first, the iTunes image is the fallback
            var image = channel.Element("image");
            rssFeed.LogoUri = image != null ? ElementValue(image, "url") : null;
            if (string.IsNullOrEmpty(rssFeed.LogoUri))
            {
                var itunesImage = channel.Element(ITUNES + "image");
                rssFeed.LogoUri = itunesImage != null ? (string)itunesImage.Attribute("href") : null;
            }

            rssFeed.items = new List<RssFeedItem>();
            foreach (var item in channel.Elements("item"))
            {
                var feedItem = new RssFeedItem();
                feedItem.GUID = ElementValue(item, "guid");
                feedItem.Title = ElementValue(item, "title");
                feedItem.Link = ElementValue(item, "link");
                feedItem.Description = ElementValue(item, "description") ?? ElementValue(item, ITUNES + "summary");
                feedItem.DurationString = ElementValue(item, ITUNES + "duration");
                feedItem.PublishDateTime = ParseRfc822Date(ElementValue(item, "pubDate"));

                var enclosure = item.Element("enclosure");
                if (enclosure != null)
                {
                    feedItem.EnclosureUri = (string)enclosure.Attribute("url");
                    feedItem.EnclosureType = (string)enclosure.Attribute("type");
                    long length;
                    // A missing or non-numeric length leaves length at 0, since TryParse sets its
                    // out value to zero when it fails.
                    long.TryParse((string)enclosure.Attribute("length"), out length);
                    feedItem.EnclosureLength = length;
                }
                rssFeed.items.Add(feedItem);
            }
            return rssFeed;
        }

        private static string ElementValue(XElement parent, XName name)
        {
            var element = parent.Element(name);
            // A missing element gives null, which the callers' ?? fallbacks depend on.
            return element == null ? null : element.Value.Trim();
        }

        // RFC 822 dates such as "Tue, 10 Jun 2003 04:00:00 GMT" or "... +0200"
        private static DateTime ParseRfc822Date(string date)
        {
            if (string.IsNullOrEmpty(date))
                return DateTime.Now;

            DateTimeOffset parsed;
            // AssumeUniversal treats a date that has no zone as UTC before it is converted to
            // local time.
            if (DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.LocalDateTime;

            // A zone written as +hhmm or as a name: parse without it, then apply the offset
            var parts = date.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var zone = parts.Last();
            parts.RemoveAt(parts.Count - 1);
            // AdjustToUniversal gives the result a UTC kind, so the ToLocalTime call below
            // converts it.
            if (DateTime.TryParse(string.Join(" ", parts), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var withoutZone))
            {
                int offset;
                if ((zone.StartsWith("+") || zone.StartsWith("-")) && int.TryParse(zone.Substring(1), out offset))
                {
                    // For "+0200" the offset is 200, which gives 2 hours 0 minutes, so 04:00
                    // becomes 02:00 UTC. For "-0530" the 5 hours 30 minutes are added. A named
                    // zone such as "EST" fails the sign check, so the time stays UTC.
                    var span = new TimeSpan(offset / 100, offset % 100, 0);
                    withoutZone = zone.StartsWith("+") ? withoutZone - span : withoutZone + span;
                }
                return withoutZone.ToLocalTime();
            }
            return DateTime.Now;
        }
    }
}

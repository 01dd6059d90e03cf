/*
 * Reads and writes OPML subscription lists. FromXmlStream loads a document, takes the head title
 * and flattens the nested body outlines into one list, keeping only leaf outlines with a non-empty
 * xmlUrl. ToXmlStream and ToXmlFile emit the same shape: an opml 2.0 root, a head with title and
 * dateCreated, and one rss outline per feed. They write to a memory stream or to a file in
 * isolated storage. Outline carries the text, title and feed URI of each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Linq;

namespace PodcastPlayer.Common.OPML
{
    public class OpmlFeed
    {
        public String Title { get; set; }
        public DateTime? DateCreated { get; set; }
        public List<Outline> Outlines { get; set; }

        /// <summary>
        /// Uses the root element when it is named opml, otherwise whatever root the document has. A
        /// missing head or title leaves Title null, while a missing body throws
        /// ArgumentNullException.
        /// </summary>
        public static OpmlFeed FromXmlStream(Stream stream)
        {
            XDocument document = XDocument.Load(stream);

            OpmlFeed feed = new OpmlFeed();

            var opmlElement = document.Element("opml");
            if (opmlElement == null)
            {
                opmlElement = document.Root;
            }

            var headEl = opmlElement.Element("head");
            if (headEl != null && headEl.Element("title") != null)
            {
                feed.Title = headEl.Element("title").Value;
            }

            var bodyEl = opmlElement.Element("body");
            if (bodyEl != null)
            {
                feed.Outlines = new List<Outline>();
                // Only direct outline children of body are visited here; GetOutLines walks deeper
                // nesting.
                foreach (var outline in bodyEl.Elements("outline"))
                {
                    feed.Outlines.AddRange(GetOutLines(outline));
                }
            }
            else
            {
                throw new ArgumentNullException("body element is null");
            }

            return feed;
        }

        /// <summary>
        /// An outline with child elements is replaced by its descendants and never yields itself,
        /// even if it has an xmlUrl. Only leaves with a non-empty xmlUrl become Outline objects.
        /// For example, a folder outline holding two feed outlines returns two items. Missing title
        /// or text attributes become empty strings.
        /// </summary>
        public static IEnumerable<Outline> GetOutLines(XElement outline)
        {
            List<Outline> outlines = new List<Outline>();
            if (outline.HasElements)
            {
                foreach (var item in outline.Elements("outline"))
                {
                    outlines.AddRange(GetOutLines(item));
                }
            }
            else if (outline.Attribute("xmlUrl") != null && !string.IsNullOrEmpty(outline.Attribute("xmlUrl").Value))
            {
                outlines.Add(new Outline()
                {
                    Title = outline.Attribute("title") != null ? outline.Attribute("title").Value : "",
                    Text = outline.Attribute("text") != null ? outline.Attribute("text").Value : "",
                    FeedUri = outline.Attribute("xmlUrl").Value
                });
            }
            return outlines;
        }

        /// <summary>
        /// Flush pushes the writer's buffered output into the MemoryStream, and the position is
        /// reset to 0, so the caller reads the document from the start.
        /// </summary>
        public static Stream ToXmlStream(OpmlFeed feed)
        {
            MemoryStream stream = new MemoryStream();
            System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stream);
            writer.WriteStartElement("opml");
            writer.WriteAttributeString("version", "2.0");
            writer.WriteStartElement("head");
            writer.WriteStartElement("title");
            writer.WriteValue(feed.Title);
            writer.WriteEndElement();
            writer.WriteStartElement("dateCreated");
            // dateCreated is always written, and is left empty when no date is set.
            if (feed.DateCreated != null)
                writer.WriteValue(feed.DateCreated);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("body");
            // feed.Outlines must be set. Each item becomes an rss outline with text, title and
            // xmlUrl attributes.
            foreach (var item in feed.Outlines)
            {
                writer.WriteStartElement("outline");
                writer.WriteAttributeString("type", "rss");
                writer.WriteAttributeString("text", item.Text);
                writer.WriteAttributeString("title", item.Title);
                writer.WriteAttributeString("xmlUrl", item.FeedUri);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            stream.Position = 0;
            return stream;

        }

        /// <summary>
        /// Writes the same document to filepath in the store. Any existing file is deleted first,
        /// because FileMode.CreateNew fails if the file is there. The folder is not created here,
        /// so it must already exist.
        /// </summary>
        public static void ToXmlFile(OpmlFeed feed, string filepath)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storage.FileExists(filepath))
                {
                    storage.DeleteFile(filepath);
                }

                using (IsolatedStorageFileStream stream = storage.OpenFile(filepath, FileMode.CreateNew))
                {
                    using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stream))
                    {
                        writer.WriteStartElement("opml");
                        writer.WriteAttributeString("version", "2.0");
                        writer.WriteStartElement("head");
                        writer.WriteStartElement("title");
                        writer.WriteValue(feed.Title);
                        writer.WriteEndElement();
                        writer.WriteStartElement("dateCreated");
                        if (feed.DateCreated != null)
                            writer.WriteValue(feed.DateCreated);
                        writer.WriteEndElement();
                        writer.WriteEndElement();


                        writer.WriteStartElement("body");
                        foreach (var item in feed.Outlines)
                        {
                            writer.WriteStartElement("outline");
                            writer.WriteAttributeString("type", "rss");
                            writer.WriteAttributeString("text", item.Text);
                            writer.WriteAttributeString("title", item.Title);
                            writer.WriteAttributeString("xmlUrl", item.FeedUri);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();
                    }
                }
            }


        }

    }

    /// <summary>
    /// One feed entry: Text and Title come from the outline's text and title attributes, and
    /// FeedUri comes from xmlUrl.
    /// </summary>
    public class Outline
    {
        public String Text { get; set; }
        public String Title { get; set; }
        public String FeedUri { get; set; }
    }

}

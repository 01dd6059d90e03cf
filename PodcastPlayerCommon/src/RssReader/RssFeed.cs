using System;
using System.Collections.Generic;

namespace PodcastPlayer.Common.RssReader
{
    /// <summary>
    /// Represents an RSS <channel> container element
    /// </summary>
    public class RssFeed
    {
        /// <summary>
        // <channel><title>
        /// </summary>
        public string Title;

        #region Logo metadata

        /// <summary>
        /// The <channel><image><url> element contents
        /// </summary>
        public string LogoUri;
        #endregion

        #region Required elements
        /// <summary>
        // <channel><link>
        /// </summary>
        public string Link;

        /// <summary>
        // <channel><description>
        /// </summary>
        public string Description;
        #endregion

        #region Collection
        /// <summary>
        /// A list of <item> element contents
        /// </summary>
        public List<RssFeedItem> items;
        #endregion


    }

    /// <summary>
    /// Represents an RSS <item> container element
    /// </summary>
    public class RssFeedItem
    {
        /// <summary>
        /// <item><guid>
        /// </summary>
        public string GUID;

        /// <summary>
        /// <item> <title>
        /// </summary>
        public string Title;

        /// <summary>
        /// <item> <pubDate>
        /// </summary>
        public DateTime PublishDateTime;

        /// <summary>
        /// <item> <link>
        /// </summary>
        public string Link;

        /// <summary>
        /// <item> <enclosure url="">
        /// </summary>
        public string EnclosureUri;

        /// <summary>
        /// <item> <enclosure url="" type="">
        /// </summary>
        public string EnclosureType;

        /// <summary>
        /// <item> <enclosure url="" length="">
        /// </summary>
        public long EnclosureLength;

        /// <summary>
        /// Additional <item> metadata
        /// </summary>
        public string Description;
        public string DurationString;        
    }
}

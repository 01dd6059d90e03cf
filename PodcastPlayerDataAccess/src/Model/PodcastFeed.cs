using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using PodcastPlayer.DataAccess.Model;
using Microsoft.Phone.Data.Linq.Mapping;
using PodcastPlayer.Common;

namespace PodcastPlayer.DataAccess.Model
{
    [Table]
    [Index(Columns = "Uri", IsUnique = true, Name = "uri_value")]
    public class PodcastFeed
    {
        public enum PodcastFeedType
        {

            AUDIO,
            VIDEO,
            OTHER,
            UNKNOWN
        }

        // Private backing type to hold the type enum when writing it out to the database as an int
        [Column(Name = "FeedType")]
        private int? _feedtype;
        
        // Private backing collection to hold the podcast's episodes in a collection object
        private EntitySet<PodcastEpisode> _episodes;

        // Version column aids in update resolution; 
        // Define it as a "version" column as follows if and only if
        // entities need update check the database
        [Column(IsVersion = true)]
        private Binary _version; 

        public PodcastFeed()
        {
            _episodes = new EntitySet<PodcastEpisode>(
                    new Action<PodcastEpisode>(this.attach_Episode),
                    new Action<PodcastEpisode>(this.detach_Episode)
                    );
        }
        
        // Code to attach and detach episodes to/from the entire feed object
        private void attach_Episode(PodcastEpisode episode)
        {
            episode.PodcastFeed = this;
        }
       
        private void detach_Episode(PodcastEpisode episode)
        {
            episode.PodcastFeed = null;
        }

        // ********  Properties with backing to database

        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }

        [Column]
        public string Title { get; set; }

        [Column]
        public string DescriptionFilePath { get; set; }

        // This is the podcast feed URI - much like the link, but for the feed XML
        [Column]
        public string Uri { get; set; }

        [Column]
        public string LogoUri { get; set; }

        [Column]
        public string LogoPath { get; set; }

        // This determines whether the feed logo should be shown 
        [Column]
        public bool? ShowFeedLogo { get; set; }

        // The actual HTML of the podcast (i.e. where you can view the web site)
        [Column]
        public string Link { get; set; }

        // Keeps the date of the last update to the feed
        // Default except that the setter ignores values not later than the default value
        private DateTime _lastupdate = PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE;
        [Column]
        public DateTime LastUpdate {
            get { return _lastupdate; }
            set
            {
                if (_lastupdate != value)
                {
                    if (PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE.CompareTo(value) < 0)
                    {
                        _lastupdate = value;
                    }
                }
            } 
        }

        // Whether the feed gets updated automatically
        // Default true
        bool _automaticupdate = true;
        [Column]
        public bool AutomaticUpdate { get { return _automaticupdate; }
            set { 
                if(_automaticupdate != value)
                {
                    _automaticupdate = value;
                }
            }
        }

        // Stores the GUIDs of the feed's added episodes
        [Column]
        public string EpisodeGUIDadded { get; set; }

        [Column]
        public string LastAutomaticUpdateDateString { get; set; }

        [Column]
        public int? FavouriteIndex { get; set; }

        [Column]
        public bool? LastRefreshFailed { get; set; }

        [Column]
        public string LastRefreshFailedErrorText { get; set; }

        // Type of feed, stored in the database as an int through _feedtype
        // UNKNOWN when no value has been stored
        public PodcastFeedType FeedType
        {
            get
            {
                return _feedtype.HasValue ? (PodcastFeedType)Enum.Parse(typeof(PodcastFeedType), _feedtype + "", true) : PodcastFeedType.UNKNOWN;
            }
            set
            {
                _feedtype = (int)value;
            }
        }

        [Column]
        public string Username { get; set; }

        [Column]
        public string Password { get; set; }

        [Column]
        public int? EpisodesToKeep { get; set; }

        [Column]
        public DateTime? LastAutomaticUpdateDate { get; set; }

        [Column]
        public bool? FoolWpCache { get; set; }

        // Define the parent side of a one to many relation(ship)
        // Because this is a one to many relationship, an Entity Set (a collection object from DLINQ) is used
        // This is the parent so we delete all child episodes if a feed is deleted from the database
        [Association(Storage = "_episodes", OtherKey = "_feedid", ThisKey = "Id", DeleteRule = "CASCADE")]
        public EntitySet<PodcastEpisode> Episodes
        {
            get
            {
                return this._episodes;
            }
            set
            {
                this._episodes.Assign(value);
            }
        }

    }
}

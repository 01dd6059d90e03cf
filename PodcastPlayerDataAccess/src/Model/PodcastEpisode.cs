using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using PodcastPlayer.DataAccess.Model;
using Microsoft.Phone.Data.Linq.Mapping;

namespace PodcastPlayer.DataAccess.Model
{
    [Table]
    [Index(Columns = "NewEpisode", IsUnique = false, Name = "newepisode_value")]
    [Index(Columns = "EpisodeDate", IsUnique = false, Name = "episodedate_value")]
    public class PodcastEpisode
    {
        public enum PodcastEpisodePlayerState
        {
            NOTPLAYED,
            UNFINISHED,
            FINISHED
        }

        public enum EpisodeType
        {

            AUDIO,
            VIDEO,
            OTHER
        }

        // Foreign key column pointing to the owning feed (used by the association)
        [Column]
        internal int _feedid;

        // Entity reference, to identify the PodcastFeed table
        // "Object Relational Designer" generates this kind of fields automatically.
        private EntityRef<PodcastFeed> _podcastfeed;

        // Version column aids in update resolution; 
        // Define it as a "version" column as follows if and only if
        // entities need update check the database
        [Column(IsVersion = true)]
        private Binary _version;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }

        // A GUID that comes from the episodes XML feed. Can be null. 
        [Column]
        public string GUID { get; set; }

        [Column]
        public string Title { get; set; }

        // Content URL. 
        [Column]
        public string EpisodeUri { get; set; }

        // Content data type. If no value is given, the content type is derived from the URL. 
        [Column]
        public string EpisodeDataType { get; set; }

        [Column]
        public long EpisodeSizeBytes { get; set; }


        // Default except that the setter ignores values not later than the default value
        private DateTime _episodedate = PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE;
        [Column]
        public DateTime EpisodeDate
        {
            get { return _episodedate; }
            set
            {
                if (_episodedate != value)
                {
                    if (PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE.CompareTo(value) < 0)
                    {
                        _episodedate = value;
                    }
                }
            }
        }

        [Column]
        public string DescriptionFilePath { get; set; }

        // Full path to the local podcast file. 
        [Column]
        public string EpisodeFilePath { get; set; }

        [Column]
        public DateTime? EpisodeDownloaded { get; set; }

        // The actual HTML link from the RSS feed, not a URL link. 
        [Column]
        public string Link { get; set; }

        [Column]
        public string DurationString { get; set; }

        // The string field stores the enum in the database 
        [Column(Name = "PlayerState")]
        private string _playerstate = PodcastEpisodePlayerState.NOTPLAYED.ToString();

        // THis is a custom type that is mapped to a string in the database. 
        public PodcastEpisodePlayerState PlayerState
        {
            get { return (PodcastEpisodePlayerState)Enum.Parse(typeof(PodcastEpisodePlayerState), _playerstate, true); }
            set { _playerstate = value.ToString(); }
        }

        private DateTime _episodelastplayed = PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE;
        [Column]
        public DateTime EpisodeLastPlayed
        {
            get { return _episodelastplayed; }
            set
            {
                if (_episodelastplayed != value)
                {
                    if (PodcastPlayerDataContext.DATETIME_DEFAULT_VALUE.CompareTo(value) < 0)
                    {
                        _episodelastplayed = value;
                    }
                }
            }
        }

        [Column]
        public int PlayerPositionSeconds { get; set; }

        [Column]
        public int EpisodeDurationSeconds { get; set; }

        [Column]
        public bool NewEpisode { get; set; }

        [Column]
        public bool AutomaticallyDownloaded { get; set; }

        // Define a property, PodcastFeed, which reads the value set 
        // by using the associated entity reference.
        [Association(Storage = "_podcastfeed", ThisKey = "_feedid", OtherKey = "Id", IsForeignKey = true)]
        public PodcastFeed PodcastFeed
        {
            get { return this._podcastfeed.Entity; }
            set { 
                this._podcastfeed.Entity = value;
                if (value != null)
                {
                    this._feedid = value.Id;
                }
            }
        }

        // EpisodeDataType can be audio/mp3, audio/m4a, video or null
        // If it is null, the URL extension decides between audio and other.
        public EpisodeType EpisodeContentType 
        {
            get
            {
                if (string.IsNullOrEmpty(EpisodeDataType))
                {
                    if (!string.IsNullOrEmpty(this.EpisodeUri))
                    {
                        if (this.EpisodeUri.EndsWith("mp3") || this.EpisodeUri.EndsWith("m4a"))
                        {
                            return EpisodeType.AUDIO;
                        }
                    }

                    return EpisodeType.OTHER;
                }
                else
                {
                    if (this.EpisodeDataType.Contains("audio") || this.EpisodeDataType.Contains("mp3"))
                    {
                        return EpisodeType.AUDIO;
                    }
                    else if (this.EpisodeDataType.Contains("video"))
                    {
                        return EpisodeType.VIDEO;
                    }
                    return EpisodeType.OTHER;
                }
            }
        }
    }
}

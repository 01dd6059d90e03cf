using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using PodcastPlayer.DataAccess.Model;
using Microsoft.Phone.Data.Linq;


namespace PodcastPlayer.DataAccess
{
    /*
     * Application model object. Which maps tables to C# 
     * classes
     */
    public class PodcastPlayerDataContext : DataContext
    {
        public static readonly DateTime DATETIME_DEFAULT_VALUE = DateTime.Parse("8/7/1983", System.Globalization.CultureInfo.InvariantCulture);

        public PodcastPlayerDataContext() : base("Data Source=isostore:/PodcastPlayer.sdf") { }

        // Define a table for the collection of PodcastFeed objects
        public Table<PodcastFeed> Feeds;

        // Define a table for the collection of PodcastEpisode objects
        public Table<PodcastEpisode> Episodes;
    }
}

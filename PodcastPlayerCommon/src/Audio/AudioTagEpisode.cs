/*
 * One queue entry: an episode id, a playback position and duration, and the media and display data
 * needed to play and show it, stored as JSON with short keys.
 */
using Newtonsoft.Json;

namespace PodcastPlayer.Common.Audio
{
    [JsonObject]
    public class AudioTagEpisode
    {
        public AudioTagEpisode(int episodeId,int duration,int position,string playUri,string title,string artist,string album,string albumArtUri)
        {
            EpisodeId = episodeId;
            DurationSeconds = duration;
            PositionSeconds = position;
            PlayUri = playUri;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArtUri = albumArtUri;
        }

        /// <summary>
        /// AudioTag compares entries only by this id when it finds, removes or deduplicates them.
        /// </summary>
        [JsonProperty("id")]
        public int EpisodeId { get; private set;}

        /// <summary>
        /// Position and duration have public setters so they can change while the entry is queued;
        /// the other values are fixed after construction.
        /// </summary>
        [JsonProperty("pos")]
        public int PositionSeconds { get; set;}

        [JsonProperty("dur")]
        public int DurationSeconds { get; set;}

        [JsonProperty("uri")]
        public string PlayUri { get; private set;}

        [JsonProperty("title")]
        public string Title { get; private set;}

        [JsonProperty("artist")]
        public string Artist { get; private set; }

        [JsonProperty("album")]
        public string Album { get;private set; }

        [JsonProperty("albumart")]
        public string AlbumArtUri { get; private set; }
   }
}

/*
 * One podcast as the gPodder directory lists it, read from the directory's JSON.
 */
using Newtonsoft.Json;

namespace PodcastPlayer.Service
{
    public class GPodderFeed
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("logo_url")]
        public string ImageUrl { get; set; }
    }
}

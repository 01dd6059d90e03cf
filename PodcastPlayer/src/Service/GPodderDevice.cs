/*
 * One device of a gPodder account, read from the account's device list in JSON.
 */
using Newtonsoft.Json;

namespace PodcastPlayer.Service
{
    public class GPodderDevice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("caption")]
        public string Caption { get; set; }
    }
}

/*
 * Converts an AudioTag to and from JSON with Newtonsoft; a null or empty string gives null rather
 * than an exception.
 */
using Newtonsoft.Json;

namespace PodcastPlayer.Common.Audio
{
    public static class AudioTagHelper
    {
        public static string AudioTagToJson(AudioTag tag)
        {
            return JsonConvert.SerializeObject(tag);
        }

        public static AudioTag JsonToAudioTag(string json)
        {
            if(string.IsNullOrEmpty(json))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<AudioTag>(json);
        }
    }
}

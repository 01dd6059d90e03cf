/*
 * Immutable holder for the id and name of one cloud storage item.
 */
namespace PodcastPlayer.Service
{
    public class SkydriveFile
    {
        public SkydriveFile(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }
}

// Stand-in for XNA's Microsoft.Xna.Framework.Media.MediaLibrary: the phone's music library, which the app
// only opens; this machine has none, so it holds nothing.
namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary
    {
    }
}

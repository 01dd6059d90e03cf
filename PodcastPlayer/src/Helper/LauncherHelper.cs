/*
 * Hands a video episode to the phone's media player, which plays it full screen in landscape with
 * Stop and Pause controls.
 */
using System;
using Microsoft.Phone.Tasks;

namespace PodcastPlayer.Helper
{
    public static class LauncherHelper
    {
        /// <summary>
        /// The media is a downloaded file's path in the isolated store or the episode's web
        /// address; RelativeOrAbsolute accepts either form.
        /// </summary>
        public static void PlayVideo(string mediaUri)
        {
            MediaPlayerLauncher mediaPlayerLauncher = new MediaPlayerLauncher();
            mediaPlayerLauncher.Media = new Uri(mediaUri, UriKind.RelativeOrAbsolute);
            mediaPlayerLauncher.Location = MediaLocationType.Data;
            mediaPlayerLauncher.Controls = MediaPlaybackControls.Stop | MediaPlaybackControls.Pause;
            mediaPlayerLauncher.Orientation = MediaPlayerOrientation.Landscape;
            mediaPlayerLauncher.Show();
        }
    }
}

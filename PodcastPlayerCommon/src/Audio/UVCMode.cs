namespace PodcastPlayer.Common.Audio
{
    /// <summary>
    /// What the phone's skip-next button does while an episode plays.
    /// </summary>
    public enum UVCMode
    {
        // Skips to the next queued episode, or forwards 30 seconds when none is queued
        Default,
        SkipNextTrack,
        Forward30
    }
}

namespace Unosquare.FFME.Common
{
    /// <summary>The states of the media, and what LoadedBehavior and UnloadedBehavior go to.</summary>
    public enum MediaPlaybackState
    {
        Manual,
        Play,
        Close,
        Pause,
        Stop
    }
}

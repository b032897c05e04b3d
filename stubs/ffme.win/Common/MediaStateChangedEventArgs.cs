using System;

namespace Unosquare.FFME.Common
{
    /// <summary>Tells the state the media has gone to.</summary>
    public class MediaStateChangedEventArgs : EventArgs
    {
        public MediaStateChangedEventArgs(MediaPlaybackState MediaState)
        {
            this.MediaState = MediaState;
        }

        /// <summary>The new state.</summary>
        public MediaPlaybackState MediaState { get; }
    }
}

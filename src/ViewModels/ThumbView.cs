using System.Windows.Media.Imaging;

namespace Tao.ViewModels
{
    /// <summary>
    /// A captured frame: its image and its position in the video.
    /// </summary>
    public class ThumbView
    {
        /// <summary>The frame; null where none could be decoded.</summary>
        public BitmapSource Image { get; set; }

        /// <summary>The frame's position as hh:mm:ss.</summary>
        public string Position { get; set; }
    }
}

using FFMpegCore;
using FFMpegCore.Pipes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace Tao.ViewModels
{
    /// <summary>
    /// The frame decoding that the playback window's capture uses.
    /// </summary>
    public class MainWindowViewModel
    {
        /// <summary>
        /// Decodes the frame at each requested second with ffmpeg: one item per second, whose Image
        /// is null where no frame could be decoded, as past the end. The token is checked between
        /// frames. The images are frozen, so this may run on a worker thread.
        /// </summary>
        public static List<ThumbView> GetBitmaps(string Filename, List<double> Seconds, CancellationToken Token)
        {
            var result = new List<ThumbView>();
            foreach (double second in Seconds)
            {
                Token.ThrowIfCancellationRequested();
                TimeSpan position = TimeSpan.FromSeconds(second);
                result.Add(CreateThumbView(DecodeFrame(Filename, position), position));
            }
            return result;
        }

        /// <summary>
        /// A ThumbView of Image with Position as hh:mm:ss.
        /// </summary>
        public static ThumbView CreateThumbView(BitmapSource Image, TimeSpan Position)
        {
            return new ThumbView { Image = Image, Position = Position.ToString(@"hh\:mm\:ss") };
        }

        /// <summary>
        /// Seeks to Position and takes one frame as PNG through a pipe; null when ffmpeg gives none.
        /// </summary>
        private static BitmapSource DecodeFrame(string Filename, TimeSpan Position)
        {
            using (var png = new MemoryStream())
            {
                FFMpegArguments
                    .FromFileInput(Filename, false, options => options.WithStartTime(Position))
                    .OutputToPipe(new StreamPipeSink(png), options => options
                        .WithFrameCount(1)
                        .ForceFormat("image2pipe")
                        .WithVideoCodec("png"))
                    .ProcessSynchronously(false);
                if (png.Length == 0)
                {
                    return null;
                }

                png.Position = 0;
                BitmapSource frame = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }
    }
}

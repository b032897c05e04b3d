/*
 * Takes a Bgra32 copy of an image's pixels once, at construction, and returns the average colour
 * of a pixel rectangle; the mosaic asks for this once per block. Later changes to the image do not
 * reach the copy.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Tao.Views.Editor
{
    /// <summary>底图像素的只读副本（Bgra32），供马赛克取平均色</summary>
    public class PixelSource
    {
        private readonly byte[] _pixels;
        private readonly int _width;
        private readonly int _height;
        private readonly int _stride;

        /// <summary>Copies the image's pixels once, as Bgra32.</summary>
        public PixelSource(BitmapSource Image)
        {
            // Other pixel formats are converted first, so each pixel is four bytes in blue, green,
            // red, alpha order.
            BitmapSource Source = Image.Format == PixelFormats.Bgra32
                ? Image
                : new FormatConvertedBitmap(Image, PixelFormats.Bgra32, null, 0);
            _width = Source.PixelWidth;
            _height = Source.PixelHeight;
            // Rows are packed with no padding, so row Y starts at byte Y × width × 4.
            _stride = _width * 4;
            _pixels = new byte[_stride * _height];
            Source.CopyPixels(_pixels, _stride, 0);
        }

        /// <summary>像素矩形的平均色，先裁到图像内；完全在图像外时为 null</summary>
        public Color? Average(Int32Rect Rect)
        {
            int Left = Math.Max(0, Rect.X);
            int Top = Math.Max(0, Rect.Y);
            int Right = Math.Min(_width, Rect.X + Rect.Width);
            int Bottom = Math.Min(_height, Rect.Y + Rect.Height);
            // On a 100×80 image, a 10×10 rectangle at 95,70 is clipped to 95..100 by 70..80, which
            // is 50 pixels. A rectangle wholly past the edges gives null.
            if (Right <= Left || Bottom <= Top) return null;

            long B = 0, G = 0, R = 0, A = 0;
            for (int Y = Top; Y < Bottom; Y++)
            {
                for (int I = Y * _stride + Left * 4, End = Y * _stride + Right * 4; I < End; I += 4)
                {
                    B += _pixels[I];
                    G += _pixels[I + 1];
                    R += _pixels[I + 2];
                    A += _pixels[I + 3];
                }
            }
            // Rounded to the nearest value rather than down.
            long N = (long)(Right - Left) * (Bottom - Top);
            // Adding N/2 before dividing rounds to the nearest value: a sum of 3 over N = 2 gives
            // (3+1)/2 = 2 rather than 1.
            return Color.FromArgb((byte)((A + N / 2) / N), (byte)((R + N / 2) / N),
                                  (byte)((G + N / 2) / N), (byte)((B + N / 2) / N));
        }
    }
}

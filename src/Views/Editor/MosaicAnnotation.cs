using System;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>马赛克：把 Rect 下的底图按 BlockSize 分块，每块填平均色</summary>
    public class MosaicAnnotation : Annotation
    {
        public PixelSource Source { get; set; }
        public Rect Rect { get; set; }
        public double BlockSize { get; set; }

        public override bool SupportsColor => false;

        public override Rect Bounds => Rect;

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            int Block = Math.Max(1, (int)Math.Round(BlockSize));
            // Blocks sit on whole pixels, starting at the area's top-left pixel.
            int Left = (int)Math.Floor(Rect.Left);
            int Top = (int)Math.Floor(Rect.Top);
            int Right = (int)Math.Ceiling(Rect.Right);
            int Bottom = (int)Math.Ceiling(Rect.Bottom);
            for (int Y = Top; Y < Bottom; Y += Block)
            {
                for (int X = Left; X < Right; X += Block)
                {
                    int W = Math.Min(Block, Right - X);
                    int H = Math.Min(Block, Bottom - Y);
                    Color? Average = Source.Average(new Int32Rect(X, Y, W, H));
                    if (Average == null) continue; // 块在图像外
                    var Brush = new SolidColorBrush(Average.Value);
                    Brush.Freeze();
                    // Each block reaches one pixel into the next one, which is drawn over it, so no
                    // seam shows between blocks when the view is scaled.
                    Dc.DrawRectangle(Brush, null, new Rect(X, Y, Math.Min(W + 1, Right - X), Math.Min(H + 1, Bottom - Y)));
                }
            }
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            Rect R = Rect;
            R.Inflate(Tolerance, Tolerance);
            return R.Contains(P);
        }

        public override void Move(Vector V) => Rect = Rect.Offset(Rect, V);

        public override void ApplyLevel(int Level, EditorSizes Sizes) => BlockSize = Sizes.MosaicBlock(Level);
    }
}

/*
 * Draws a rectangle or ellipse outline of Rect with a plain pen of Thickness, and is hit only near
 * that outline.
 */
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>矩形或椭圆边框</summary>
    public class BoxAnnotation : Annotation
    {
        public Rect Rect { get; set; }
        public bool IsEllipse { get; set; }
        public double Thickness { get; set; }

        private Geometry Outline()
            => IsEllipse ? new EllipseGeometry(Rect) : (Geometry)new RectangleGeometry(Rect);

        public override Rect Bounds
        {
            get
            {
                Rect R = Rect;
                // The pen is centred on the outline, so half its width lies outside Rect: Rect
                // 10,10,100,50 with Thickness 4 gives bounds 8,8,104,54.
                R.Inflate(Thickness / 2, Thickness / 2);
                return R;
            }
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip)
            => Dc.DrawGeometry(null, new Pen(ColorBrush(), Thickness), Outline());

        /// <summary>只命中边框，不命中内部</summary>
        public override bool HitTest(Point P, double Tolerance)
            => NearStroke(Outline(), Thickness, P, Tolerance);

        /// <summary>
        /// Rect.Offset returns a moved copy, which is stored back because Rect is a struct.
        /// </summary>
        public override void Move(Vector V) => Rect = Rect.Offset(Rect, V);

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Thickness = Sizes.Stroke(Level);
    }
}

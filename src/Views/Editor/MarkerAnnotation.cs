/*
 * Draws a filled circle of Radius around Center with Number in bold at its middle, in black or
 * white depending on the circle's brightness.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>序号标记：实心圆，中间是序号</summary>
    public class MarkerAnnotation : Annotation
    {
        public Point Center { get; set; }
        public int Number { get; set; }
        public double Radius { get; set; }

        public override Rect Bounds => new Rect(Center.X - Radius, Center.Y - Radius, 2 * Radius, 2 * Radius);

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            Dc.DrawEllipse(ColorBrush(), null, Center, Radius, Radius);
            // Light circles (white, yellow) get a dark number so it stays readable.
            double Luminance = 0.299 * Color.R + 0.587 * Color.G + 0.114 * Color.B;
            // Yellow (255,255,0) gives 0.299·255 + 0.587·255 ≈ 226, which is above 160, so its
            // text is black. Red gives about 76, so its text is white. The invariant culture keeps
            // the digits plain, and the font size is 1.1 times the radius.
            var Text = new FormattedText(Number.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(TextAnnotation.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                Radius * 1.1, Luminance > 160 ? Brushes.Black : Brushes.White, PixelsPerDip);
            // The text is offset by half its laid-out width and height, so numbers with two or
            // more digits also stay centred.
            Dc.DrawText(Text, new Point(Center.X - Text.Width / 2, Center.Y - Text.Height / 2));
        }

        /// <summary>
        /// A point anywhere inside the circle, widened by the tolerance, is a hit.
        /// </summary>
        public override bool HitTest(Point P, double Tolerance) => (P - Center).Length <= Radius + Tolerance;

        public override void Move(Vector V) => Center += V;

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Radius = Sizes.MarkerRadius(Level);
    }
}

/*
 * Measures, draws and hit-tests text by building a FormattedText from Text, FontSize and the
 * shared system message font on every call. Edits to these therefore show at once, and a null Text
 * lays out as empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>文字，可多行；左上角在 Position</summary>
    public class TextAnnotation : Annotation
    {
        /// <summary>标注文字与编辑框共用的字体</summary>
        public static FontFamily Font { get; } = SystemFonts.MessageFontFamily;

        public Point Position { get; set; }
        public string Text { get; set; }
        public double FontSize { get; set; }

        private FormattedText Layout(double PixelsPerDip)
            => new FormattedText(Text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                 new Typeface(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                 FontSize, ColorBrush(), PixelsPerDip);

        public override Rect Bounds
        {
            get
            {
                // Bounds lays the text out at one pixel per DIP. Its width counts trailing spaces,
                // so a line ending in spaces still has a box that covers them.
                FormattedText L = Layout(1);
                return new Rect(Position, new Size(L.WidthIncludingTrailingWhitespace, L.Height));
            }
        }

        public override void Render(DrawingContext Dc, double PixelsPerDip) => Dc.DrawText(Layout(PixelsPerDip), Position);

        public override bool HitTest(Point P, double Tolerance)
        {
            // A hit is any point inside the whole text box widened by Tolerance, not only points
            // on the glyphs.
            Rect R = Bounds;
            R.Inflate(Tolerance, Tolerance);
            return R.Contains(P);
        }

        public override void Move(Vector V) => Position += V;

        /// <summary>
        /// Only the size changes and Position stays fixed, so the text grows right and down.
        /// </summary>
        public override void ApplyLevel(int Level, EditorSizes Sizes) => FontSize = Sizes.FontSize(Level);
    }
}

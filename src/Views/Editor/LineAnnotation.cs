/*
 * A straight line from Start to End, drawn in the object's colour with a round pen, with an
 * optional filled head at End. Shape builds the geometry afresh on every call, and Bounds, Render
 * and HitTest all use it. Moving the points or changing Thickness therefore shows at once.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>直线；IsArrow 时在 End 画箭头</summary>
    public class LineAnnotation : Annotation
    {
        public Point Start { get; set; }
        public Point End { get; set; }
        public bool IsArrow { get; set; }
        public double Thickness { get; set; }

        /// <summary>
        /// The line, and for an arrow a filled head at End; the line stops at the head's base so
        /// its cap does not poke through the tip.
        /// </summary>
        private Geometry Shape()
        {
            Vector D = End - Start;
            double Length = D.Length;
            // A line shorter than 1e-6 gets no head, since its direction cannot be normalised.
            if (!IsArrow || Length < 1e-6) return new LineGeometry(Start, End);

            D /= Length;
            // With Thickness 4 on a 100-pixel line, the head is 18 long and 16.2 wide (8.1 on each
            // side). On a 10-pixel line, the head is cut to 10, the whole length.
            double Head = Math.Min(Thickness * 3 + 6, Length);
            Point Base = End - D * Head;
            Vector Side = new Vector(-D.Y, D.X) * (Head * 0.45);
            var Geometry = new StreamGeometry();
            using (StreamGeometryContext Ctx = Geometry.Open())
            {
                // The shaft figure is open and unfilled. The head figure is filled and closed, so
                // the pen also traces its edges.
                Ctx.BeginFigure(Start, false, false);
                Ctx.LineTo(Base, true, false);
                Ctx.BeginFigure(End, true, true);
                Ctx.LineTo(Base + Side, true, false);
                Ctx.LineTo(Base - Side, true, false);
            }
            Geometry.Freeze();
            return Geometry;
        }

        public override Rect Bounds => Shape().GetRenderBounds(RoundPen(Brushes.Black, Thickness));

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            Brush Brush = ColorBrush();
            Dc.DrawGeometry(Brush, RoundPen(Brush, Thickness), Shape());
        }

        public override bool HitTest(Point P, double Tolerance)
        {
            Geometry G = Shape();
            // FillContains catches clicks inside a large arrow head, where the stroke test alone
            // would miss.
            return NearStroke(G, Thickness, P, Tolerance) || G.FillContains(P);
        }

        public override void Move(Vector V)
        {
            Start += V;
            End += V;
        }

        public override void ApplyLevel(int Level, EditorSizes Sizes) => Thickness = Sizes.Stroke(Level);
    }
}

/*
 * A freehand stroke through Points, drawn as one polyline with a round pen. As a highlighter it is
 * wider and part-transparent. Shape, Bounds, HitTest and Render all rebuild the geometry from
 * Points on every call. Points must hold at least one point, because Shape reads Points[0].
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>自由笔迹；荧光笔更宽且半透明</summary>
    public class PenAnnotation : Annotation
    {
        /// <summary>
        /// The list itself is exposed, so points added to it show on the next render; only Clone
        /// replaces the list.
        /// </summary>
        public List<Point> Points { get; private set; } = new List<Point>();
        public bool IsHighlighter { get; set; }
        public double Thickness { get; set; }

        /// <summary>Points are copied, so undo and redo never share a stroke.</summary>
        public override Annotation Clone()
        {
            var Copy = (PenAnnotation)base.Clone();
            Copy.Points = new List<Point>(Points);
            return Copy;
        }

        private Geometry Shape()
        {
            var Geometry = new StreamGeometry();
            using (StreamGeometryContext Ctx = Geometry.Open())
            {
                // The figure is neither filled nor closed, so the stroke stays an open path.
                Ctx.BeginFigure(Points[0], false, false);
                // A single click still leaves a dot: a tiny segment with round caps.
                IList<Point> Rest = Points.Count > 1 ? Points.Skip(1).ToList()
                                                     : new List<Point> { Points[0] + new Vector(0.01, 0) };
                // Every segment is stroked, with smooth joins between segments.
                Ctx.PolyLineTo(Rest, true, true);
            }
            Geometry.Freeze();
            return Geometry;
        }

        public override Rect Bounds => Shape().GetRenderBounds(RoundPen(Brushes.Black, Thickness));

        public override void Render(DrawingContext Dc, double PixelsPerDip)
        {
            Color C = Color;
            // One geometry is stroked once, so a highlighter crossing itself does not get darker.
            if (IsHighlighter) C.A = 0x66;
            // 0x66 is 102 of 255, about 40% opacity, and it replaces whatever alpha the colour
            // had.
            var Brush = new SolidColorBrush(C);
            Brush.Freeze();
            Dc.DrawGeometry(null, RoundPen(Brush, Thickness), Shape());
        }

        public override bool HitTest(Point P, double Tolerance)
            => NearStroke(Shape(), Thickness, P, Tolerance);

        public override void Move(Vector V)
        {
            // Points are moved in place; a clone taken earlier has its own list and does not move.
            for (int I = 0; I < Points.Count; I++) Points[I] += V;
        }

        /// <summary>
        /// The width comes from the highlighter or the pen table, so changing IsHighlighter later
        /// needs another ApplyLevel to resize the stroke.
        /// </summary>
        public override void ApplyLevel(int Level, EditorSizes Sizes)
            => Thickness = IsHighlighter ? Sizes.HighlighterWidth(Level) : Sizes.PenWidth(Level);
    }
}

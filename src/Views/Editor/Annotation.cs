using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>标注对象基类；坐标均为图像像素</summary>
    public abstract class Annotation
    {
        /// <summary>隐藏的对象不绘制、不参与命中（如正在编辑的文字）</summary>
        public bool Hidden { get; set; }

        /// <summary>颜色；SupportsColor 为 false 时不用</summary>
        public Color Color { get; set; }

        /// <summary>能否改色；马赛克不能</summary>
        public virtual bool SupportsColor => true;

        /// <summary>外框，用于画选择框</summary>
        public abstract Rect Bounds { get; }

        /// <summary>
        /// A copy that shares no mutable state with this one; subclasses with reference-type state
        /// copy it.
        /// </summary>
        public virtual Annotation Clone() => (Annotation)MemberwiseClone();

        /// <summary>画到 Dc；PixelsPerDip 用于文字</summary>
        public abstract void Render(DrawingContext Dc, double PixelsPerDip);

        /// <summary>点 P 是否命中；Tolerance 为内容坐标下的容差</summary>
        public abstract bool HitTest(Point P, double Tolerance);

        /// <summary>平移 V（图像像素）</summary>
        public abstract void Move(Vector V);

        /// <summary>应用 S/M/L 档位的尺寸</summary>
        public abstract void ApplyLevel(int Level, EditorSizes Sizes);

        /// <summary>A frozen brush of the object's colour.</summary>
        protected Brush ColorBrush()
        {
            var Brush = new SolidColorBrush(Color);
            Brush.Freeze();
            return Brush;
        }

        /// <summary>A pen with round caps and joins, for lines and strokes.</summary>
        protected static Pen RoundPen(Brush Brush, double Thickness)
        {
            var Pen = new Pen(Brush, Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            Pen.Freeze();
            return Pen;
        }

        /// <summary>点 P 是否在描边 Tolerance 范围内</summary>
        protected static bool NearStroke(Geometry Shape, double Thickness, Point P, double Tolerance)
            => Shape.StrokeContains(RoundPen(Brushes.Black, Thickness + 2 * Tolerance), P);
    }
}

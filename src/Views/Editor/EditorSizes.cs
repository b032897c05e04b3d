/*
 * Turns a size level into pixel sizes for each kind of annotation by multiplying the level's base
 * value by the DPI scale. Each annotation's ApplyLevel calls the method for its own kind. Level
 * indexes the tables directly, so a level outside 0 to 2 throws.
 */
namespace Tao.Views.Editor
{
    /// <summary>
    /// 各粗细档位（0 = S、1 = M、2 = L）的尺寸，单位为图像像素，随 DPI 缩放变大
    /// </summary>
    public class EditorSizes
    {
        /// <summary>
        /// In every table, index 0 is S, 1 is M and 2 is L.
        /// </summary>
        private static readonly double[] Strokes = { 2, 4, 6 };
        private static readonly double[] FontSizes = { 16, 24, 36 };
        private static readonly double[] MarkerRadii = { 10, 14, 20 };
        private static readonly double[] MosaicBlocks = { 8, 14, 22 };
        private static readonly double[] PenWidths = { 2, 4, 8 };
        private static readonly double[] HighlighterWidths = { 12, 20, 32 };

        /// <summary>The DPI scale, 1 at 96 DPI.</summary>
        private readonly double _dpi;

        /// <param name="Dpi">DPI 缩放，96 DPI 为 1</param>
        public EditorSizes(double Dpi)
        {
            // At scale 1.5, the M stroke is 4 × 1.5 = 6 pixels, and the L mosaic block is Round(22
            // × 1.5) = 33.
            _dpi = Dpi;
        }

        /// <summary>矩形、椭圆、直线、箭头的线宽</summary>
        public double Stroke(int Level) => Strokes[Level] * _dpi;

        /// <summary>文字字号</summary>
        public double FontSize(int Level) => FontSizes[Level] * _dpi;

        /// <summary>序号标记半径</summary>
        public double MarkerRadius(int Level) => MarkerRadii[Level] * _dpi;

        /// <summary>马赛克块边长，取整到像素</summary>
        public double MosaicBlock(int Level) => System.Math.Round(MosaicBlocks[Level] * _dpi);

        /// <summary>画笔线宽</summary>
        public double PenWidth(int Level) => PenWidths[Level] * _dpi;

        /// <summary>荧光笔线宽</summary>
        public double HighlighterWidth(int Level) => HighlighterWidths[Level] * _dpi;
    }
}

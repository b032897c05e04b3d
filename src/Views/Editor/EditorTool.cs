/*
 * The image editor's tools, one for each toolbar button, from selecting to cropping.
 */
namespace Tao.Views.Editor
{
    /// <summary>编辑器工具；名称与工具按钮的 Tag 一致</summary>
    public enum EditorTool
    {
        Select,
        Rectangle,
        Ellipse,
        Arrow,
        Line,
        Pen,
        Highlighter,
        Text,
        Mosaic,
        Marker,
        Crop
    }
}

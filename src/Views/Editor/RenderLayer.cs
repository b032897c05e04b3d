using System;
using System.Windows;
using System.Windows.Media;

namespace Tao.Views.Editor
{
    /// <summary>绘制层：OnRender 交给 Draw 回调</summary>
    public class RenderLayer : FrameworkElement
    {
        /// <summary>Draws the layer's content; InvalidateVisual calls it again.</summary>
        public Action<DrawingContext> Draw { get; set; }

        protected override void OnRender(DrawingContext Dc)
        {
            Draw?.Invoke(Dc);
        }
    }
}

/*
 * Copies an edited image to the clipboard, asks where to save it and writes it there. AskSavePath
 * only returns a path. Save then picks the encoder from that path's extension alone, so the
 * extension chosen in the dialog decides the file's format.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Tao.Views.Editor
{
    /// <summary>编辑结果的复制与保存</summary>
    public static class EditorImageIO
    {
        public static void CopyToClipboard(BitmapSource Image) => Clipboard.SetImage(Image);

        /// <summary>另存为对话框（PNG、JPEG、BMP），建议文件名为 Name；取消返回 null</summary>
        public static string AskSavePath(Window Owner, string Name)
        {
            // A suggested name that is null or empty becomes the translated untitled text.
            // AddExtension adds an extension to a name typed without one.
            var Dialog = new SaveFileDialog
            {
                Filter = "PNG|*.png|JPEG|*.jpg;*.jpeg|BMP|*.bmp",
                FileName = string.IsNullOrEmpty(Name) ? Tr.Get("EditorUntitled") : Name,
                DefaultExt = ".png",
                AddExtension = true,
            };
            return Dialog.ShowDialog(Owner) == true ? Dialog.FileName : null;
        }

        /// <summary>按扩展名选编码器：.jpg/.jpeg JPEG，.bmp BMP，其余 PNG</summary>
        public static void Save(BitmapSource Image, string Path)
        {
            BitmapEncoder Encoder;
            // Case is ignored, so photo.JPG is written as JPEG. Any other or missing extension,
            // such as .gif, is written as PNG under that name.
            switch (System.IO.Path.GetExtension(Path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": Encoder = new JpegBitmapEncoder(); break;
                case ".bmp": Encoder = new BmpBitmapEncoder(); break;
                default: Encoder = new PngBitmapEncoder(); break;
            }
            Encoder.Frames.Add(BitmapFrame.Create(Image));
            // FileMode.Create replaces an existing file, and the using block closes the stream
            // even when encoding throws.
            using (var Stream = new FileStream(Path, FileMode.Create, FileAccess.Write))
            {
                Encoder.Save(Stream);
            }
        }

        /// <summary>有限且大于 0 时原样返回，否则 96</summary>
        public static double ValidDpi(double Dpi)
            => !double.IsNaN(Dpi) && !double.IsInfinity(Dpi) && Dpi > 0 ? Dpi : 96;
    }
}

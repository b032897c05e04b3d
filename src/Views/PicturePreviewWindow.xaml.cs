/*
 * Shows a bitmap in a preview that the user can drag to pan and wheel to zoom, and can save it as
 * a PNG. Both gestures edit one TransformGroup resource named "Imageview", whose first child is a
 * ScaleTransform and second a TranslateTransform. A left press on the ContentControl captures the
 * mouse and records a start point, each move shifts the translation by the increment since the
 * last point, and release ends the drag. Saving is refused with the unregistered dialog once the
 * trial has expired.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tao.CustomControl;
using Tao.Helper;

namespace Tao.Views
{
    /// <summary>
    /// PicturePreviewWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PicturePreviewWindow : AppWindow
    {
        /// <summary>
        /// Set on press and cleared on release; DoMouseMove also checks the live button state, so a
        /// release missed outside the window cannot keep a drag going.
        /// </summary>
        bool mouseDown;
        /// <summary>
        /// Last pointer position relative to the dragged ContentControl, replaced on every move so
        /// each step applies only the new increment.
        /// </summary>
        Point mouseXY;

        public PicturePreviewWindow(BitmapSource bitmap)
        {
            InitializeComponent();

            imgPreview.Source = bitmap;
        }



        private void Imageview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var obj = sender as ContentControl;
            if (obj == null)
                return;
            // Capturing keeps move and release events coming to this control while the pointer is
            // outside it.
            obj.CaptureMouse();
            mouseDown = true;

            mouseXY = e.GetPosition(obj);
        }

        private void Imageview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var obj = sender as ContentControl;
            if (obj == null)
                return;
            obj.ReleaseMouseCapture();
            mouseDown = false;
        }

        private void Imageview_MouseMove(object sender, MouseEventArgs e)
        {
            var obj = sender as ContentControl;
            if (obj == null)
                return;

            if (mouseDown)
            {
                DoMouseMove(obj, e);
            }
        }

        private void DoMouseMove(ContentControl obj, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            var transform = (imgPreview.FindResource("Imageview") as TransformGroup).Children[1] as TranslateTransform;

            var point = e.GetPosition(obj);

            // Adds the pointer's movement to the translation: a move from (10,10) to (15,8) shifts
            // the image by +5 in X and -2 in Y.
            transform.X = transform.X - (mouseXY.X - point.X);
            transform.Y = transform.Y - (mouseXY.Y - point.Y);

            mouseXY = point;
        }

        #region 图片缩放

        private void Imageview_MouseWheel(object sender, MouseWheelEventArgs e)
        {

            var obj = sender as ContentControl;
            if (obj == null)
                return;
            var point = e.GetPosition(obj);

            var group = imgPreview.FindResource("Imageview") as TransformGroup;

            // One standard wheel notch of 120 becomes a scale step of 0.12.
            var delta = e.Delta * 0.001;



            DoWheelZoom(group, point, delta);
        }
        private void DoWheelZoom(TransformGroup group, Point point, double delta)
        {
            // Maps the cursor back into unscaled image coordinates so the same image point can be
            // pinned under the cursor after rescaling.
            var inverse = group.Inverse.Transform(point);
            var scale = (ScaleTransform)group.Children[0];

            // A step that would take the scale below 0.1 or above 3 is dropped entirely rather
            // than clamped; only ScaleX is tested because ScaleY always changes with it.
            if ((scale.ScaleX + delta) < 0.1 || (scale.ScaleX + delta) > 3)
                return;

            scale.ScaleX += delta;
            scale.ScaleY += delta;

            var transform = (TranslateTransform)group.Children[1];



            // Sets the translation to point minus inverse times scale: from scale 1 and no offset,
            // cursor (100,50) and delta 0.12 give scale 1.12 and offset (-12,-6), so 100·1.12−12
            // keeps X at 100.
            transform.X = -1 * ((inverse.X * scale.ScaleX) - point.X);
            transform.Y = -1 * ((inverse.Y * scale.ScaleY) - point.Y);


        }


        #endregion


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (imgPreview.Source == null)
                return;

            if (App.IsTrialExpired)
            {
                new UnregisteredWindow { Owner = this }.ShowDialog();
                return;
            }


            try
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "PNG|*.png";

                if (saveFileDialog.ShowDialog() == true)
                {
                    string fileName = saveFileDialog.FileName;
                    // The extension check ignores case, so "a.PNG" is kept as is and "a.jpg"
                    // becomes "a.jpg.png".
                    if (Path.GetExtension(fileName)?.ToLower() != ".png")
                    {
                        fileName += ".png";
                    }
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    BitmapSource source = imgPreview.Source as BitmapSource;
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    // FileMode.Create overwrites an existing file of the same name.
                    using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        encoder.Save(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from the dialog, encoding or writing is reported here instead of
                // escaping the click handler.
                ErrorHelper.ShowError(this, ex, Tr.Get("EditorSaveFailed"));
            }





        }
    }
}

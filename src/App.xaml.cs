using A;
using Microsoft.Win32;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Tao.ViewModels;
using Tao.Views;
using Tao.Views.Editor;

namespace Tao
{
    /// <summary>
    /// The start: pick frames from one video, annotate each captured frame, then preview it.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The product name shown in titles.</summary>
        public const string SoftwareName = "Video Snapshots Genius";

        /// <summary>
        /// True unless the licence library reports a registered copy; saving and copying stop here.
        /// </summary>
        public static bool IsTrialExpired
        {
            get { return !d.A().Registered; }
        }

        /// <summary>
        /// The program's settings from App.config.
        /// </summary>
        public static class AppSetting
        {
            /// <summary>The product's web site (appSettings key HomePage).</summary>
            public static string HomePage
            {
                get { return ConfigurationManager.AppSettings["HomePage"]; }
            }
        }

        /// <summary>
        /// Takes the video from the first argument or a file dialog and runs the windows in turn;
        /// nothing chosen ends the program.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string video = e.Args.Length > 0 ? Path.GetFullPath(e.Args[0]) : AskVideo();
            if (video != null)
            {
                var playback = new PlaybackWindow(video);
                playback.ShowDialog();

                string name = Path.GetFileNameWithoutExtension(video);
                foreach (ThumbView thumb in playback.Thumbs)
                {
                    BitmapSource edited = ImageEditorWindow.Edit(thumb.Image, null, name);
                    new PicturePreviewWindow(edited ?? thumb.Image).ShowDialog();
                }
            }
            Shutdown();
        }

        /// <summary>
        /// The video file chosen in an open dialog, or null when cancelled.
        /// </summary>
        private static string AskVideo()
        {
            var dialog = new OpenFileDialog
            {
                Title = Tr.Get("ChooseVideos"),
                Filter = Tr.Get("FilterVideoFiles")
                         + "|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.flv;*.m4v;*.mpg;*.mpeg;*.ts;*.3gp|"
                         + Tr.Get("FilterAllFiles") + "|*.*",
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}

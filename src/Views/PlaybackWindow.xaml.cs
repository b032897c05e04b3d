/*
 * Plays a media file through an FFME media element, lets the user play, pause and step frame by
 * frame, and captures the current frame into a list of thumbnails. Media state changes set the
 * view model's Can* flags, which drive which actions are available. Captured frames go into
 * Thumbs, whose every change refreshes the count, empty hint and Done button text. Closing is done
 * in two passes: the first close is cancelled while the media is closed asynchronously, then the
 * window closes itself again with _mediaClosed set so the second pass goes through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tao.CustomControl;
using Tao.Helper;
using Tao.ViewModels;
using Unosquare.FFME.Common;
using Key = System.Windows.Input.Key;

namespace Tao.Views
{
    /// <summary>
    /// PlaybackWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PlaybackWindow : AppWindow
    {
        PlaybackWindowViewModel _vm;
        private readonly string _filename;
        /// <summary>
        /// Set once the media has been closed so the repeated Close call in Window_Closing is not
        /// cancelled again.
        /// </summary>
        private bool _mediaClosed;
        /// <summary>
        /// Guards against a second capture starting while one is still extracting its frame.
        /// </summary>
        private bool _capturing;

        /// <summary>
        /// Frames captured during this playback session.
        /// </summary>
        public ObservableCollection<ThumbView> Thumbs { get; set; }

        public PlaybackWindow(string filename)
        {
            InitializeComponent();

            _filename = filename;
            txtFilename.Text = Path.GetFileName(filename);

            Thumbs = new ObservableCollection<ThumbView>();
            Thumbs.CollectionChanged += (sender, e) => UpdateCapturedState();
            capturedList.ItemsSource = Thumbs;
            // Called once directly because CollectionChanged does not fire for the initially empty
            // collection.
            UpdateCapturedState();

            _vm = DataContext as PlaybackWindowViewModel;
            _vm.MediaElement = mainMedia;
        }

        private async void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            await mainMedia.Play();
        }

        private async void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            await mainMedia.Pause();
        }

        private async void BtnStepBack_Click(object sender, RoutedEventArgs e)
        {
            await StepAsync(false);
        }

        private async void BtnStepForward_Click(object sender, RoutedEventArgs e)
        {
            await StepAsync(true);
        }

        private async Task StepAsync(bool forward)
        {
            if (!mainMedia.IsOpen)
                return;

            // Stepping pauses playback first, so a step always leaves the media paused.
            if (mainMedia.IsPlaying)
                await mainMedia.Pause();

            if (forward)
                await mainMedia.StepForward();
            else
                await mainMedia.StepBackward();
        }

        private async Task TogglePlayAsync()
        {
            if (!mainMedia.IsOpen)
                return;

            if (mainMedia.IsPlaying)
                await mainMedia.Pause();
            else
                await mainMedia.Play();
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    // Marking the key handled stops it from also reaching focused controls, for
                    // example Space activating a focused button.
                    e.Handled = true;
                    await TogglePlayAsync();
                    break;
                case Key.Left:
                    e.Handled = true;
                    await StepAsync(false);
                    break;
                case Key.Right:
                    e.Handled = true;
                    await StepAsync(true);
                    break;
                case Key.C:
                    e.Handled = true;
                    // The shortcut follows the capture button's enabled state, so C does nothing
                    // while capture is disabled.
                    if (btnCapture.IsEnabled)
                        BtnCapture_Click(btnCapture, new RoutedEventArgs());
                    break;
            }
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RemoveCaptured_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is ThumbView thumbView)
                Thumbs.Remove(thumbView);
        }

        private void UpdateCapturedState()
        {
            int count = Thumbs.Count;
            txtCount.Text = count.ToString();
            emptyHint.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Zero frames gives "Done", one gives "Add 1 frame", three give "Add 3 frames".
            btnDone.Content = count == 0 ? "Done" : $"Add {count} frame{(count == 1 ? "" : "s")}";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await mainMedia.Open(new Uri(_filename));
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_mediaClosed || mainMedia == null || !mainMedia.IsOpen)
            {
                return;
            }

            // Cancelling this close lets the awaited media close finish; the window closes itself
            // again at the end.
            e.Cancel = true;
            // Disabling the window blocks input while the media is closing.
            IsEnabled = false;

            try
            {
                await mainMedia.Close();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(typeof(PlaybackWindow), ex);
            }

            // Set even when closing failed and was only logged, so the window still closes.
            _mediaClosed = true;
            Close();
        }

        private async void BtnCapture_Click(object sender, RoutedEventArgs e)
        {
            if (_capturing || !mainMedia.IsOpen)
                return;

            _capturing = true;
            try
            {
                var position = mainMedia.Position;
                // Asks for the frame 1 ms before the current position, clamped at zero: 2.5 s
                // requests 2.499 s, and 0 s requests 0 s.
                double seconds = Math.Max(0, position.TotalSeconds - 0.001);
                string filename = _filename;
                // The frame is decoded on a worker thread; after the await the handler continues
                // on the UI thread, where Thumbs can be changed.
                var images = await Task.Run(() =>
                    MainWindowViewModel.GetBitmaps(filename, new List<double> { seconds }, CancellationToken.None));

                if (images.Count > 0 && images[0].Image != null)
                    Thumbs.Add(MainWindowViewModel.CreateThumbView(images[0].Image, position));
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(typeof(PlaybackWindow), ex);
            }
            finally
            {
                _capturing = false;
            }
        }

        private void MainMedia_MediaStateChanged(object sender, MediaStateChangedEventArgs e)
        {
            if (e.MediaState == MediaPlaybackState.Stop)
            {
                _vm.CanStop = false;
                _vm.CanPause = false;
                _vm.CanPlay = true;
                _vm.CanCapture = true;
            }

            if (e.MediaState == MediaPlaybackState.Play)
            {
                _vm.CanStop = true;
                _vm.CanPause = true;
                _vm.CanPlay = false;
                _vm.CanCapture = true;
            }

            if (e.MediaState == MediaPlaybackState.Pause)
            {
                _vm.CanStop = true;
                _vm.CanPause = false;
                _vm.CanPlay = true;
                _vm.CanCapture = true;
            }

            // Closed media disables every action, capture included; states not listed here leave
            // the flags as they were.
            if (e.MediaState == MediaPlaybackState.Close)
            {
                _vm.CanStop = false;
                _vm.CanPause = false;
                _vm.CanPlay = false;
                _vm.CanCapture = false;
            }

            _vm.UpdateActions();
        }
    }
}

// Stand-in for the FFME.Windows media element, which no registry serves. It draws no video (a
// renderer is not rebuilt) but keeps a real clock over the media: Open reads the duration and the
// frame rate with FFMpegCore's FFProbe, Play moves Position on in real time until the end, the
// steps move one frame, and every change of state raises MediaStateChanged.
using FFMpegCore;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Unosquare.FFME.Common;

namespace Unosquare.FFME
{
    /// <summary>A media element with a playback clock and no picture.</summary>
    public class MediaElement : Control
    {
        /// <summary>The playback position; setting it seeks, within the media.</summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(TimeSpan), typeof(MediaElement),
            new FrameworkPropertyMetadata(TimeSpan.Zero, OnPositionChanged, CoercePosition));

        private static readonly DependencyPropertyKey NaturalDurationPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(NaturalDuration), typeof(TimeSpan), typeof(MediaElement), new PropertyMetadata(TimeSpan.Zero));

        /// <summary>The duration of the open media; zero when closed.</summary>
        public static readonly DependencyProperty NaturalDurationProperty = NaturalDurationPropertyKey.DependencyProperty;

        private readonly DispatcherTimer _timer;
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>Where the clock started counting from.</summary>
        private TimeSpan _clockStart;
        /// <summary>Set while the clock itself moves Position, so that is not taken for a seek.</summary>
        private bool _ticking;
        private double _frameRate;

        /// <summary>Creates a closed element; UnloadedBehavior applies when it is unloaded.</summary>
        public MediaElement()
        {
            _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (s, e) => Tick();
            Unloaded += async (s, e) => await GoTo(UnloadedBehavior);
        }

        /// <summary>Raised on every change of state.</summary>
        public event EventHandler<MediaStateChangedEventArgs> MediaStateChanged;

        /// <summary>The playback position; setting it seeks.</summary>
        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>The duration of the open media; zero when closed.</summary>
        public TimeSpan NaturalDuration
        {
            get { return (TimeSpan)GetValue(NaturalDurationProperty); }
            private set { SetValue(NaturalDurationPropertyKey, value); }
        }

        /// <summary>The state Open goes to.</summary>
        public MediaPlaybackState LoadedBehavior { get; set; } = MediaPlaybackState.Play;

        /// <summary>The state the element goes to when it is unloaded; Manual does nothing.</summary>
        public MediaPlaybackState UnloadedBehavior { get; set; } = MediaPlaybackState.Close;

        /// <summary>True while media is open.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>True while the clock runs.</summary>
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// Reads the media's duration and frame rate, then goes to the state LoadedBehavior names.
        /// False when the media cannot be read.
        /// </summary>
        public async Task<bool> Open(Uri Source)
        {
            IMediaAnalysis analysis;
            try
            {
                analysis = await FFProbe.AnalyseAsync(Source.IsFile ? Source.LocalPath : Source.ToString());
            }
            catch (Exception)
            {
                return false;
            }

            double rate = analysis.PrimaryVideoStream?.AverageFrameRate ?? 0;
            // Media without a usable rate steps at 25 frames a second.
            _frameRate = rate > 0 && !double.IsInfinity(rate) ? rate : 25;
            NaturalDuration = analysis.Duration;
            Position = TimeSpan.Zero;
            IsOpen = true;

            // Manual leaves the media stopped at the start.
            return await GoTo(LoadedBehavior == MediaPlaybackState.Manual ? MediaPlaybackState.Stop : LoadedBehavior);
        }

        /// <summary>Starts the clock; from the end, it starts again at zero.</summary>
        public Task<bool> Play() => Run(() =>
        {
            if (Position >= NaturalDuration) Position = TimeSpan.Zero;
            _clockStart = Position;
            _clock.Restart();
            _timer.Start();
            IsPlaying = true;
            SetState(MediaPlaybackState.Play);
        });

        /// <summary>Stops the clock where it is.</summary>
        public Task<bool> Pause() => Run(() =>
        {
            StopClock();
            SetState(MediaPlaybackState.Pause);
        });

        /// <summary>Closes the media.</summary>
        public Task<bool> Close() => Run(() =>
        {
            StopClock();
            IsOpen = false;
            Position = TimeSpan.Zero;
            NaturalDuration = TimeSpan.Zero;
            SetState(MediaPlaybackState.Close);
        });

        /// <summary>Moves one frame on.</summary>
        public Task<bool> StepForward() => Run(() => Position += TimeSpan.FromSeconds(1 / _frameRate));

        /// <summary>Moves one frame back.</summary>
        public Task<bool> StepBackward() => Run(() => Position -= TimeSpan.FromSeconds(1 / _frameRate));

        /// <summary>
        /// Runs a command on open media from the dispatcher's queue, so that, as with a real player,
        /// it finishes after its caller has yielded (PlaybackWindow closes itself again once Close is
        /// done). False when no media is open.
        /// </summary>
        private async Task<bool> Run(Action command)
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                if (!IsOpen) return false;
                command();
                return true;
            });
        }

        private Task<bool> GoTo(MediaPlaybackState state)
        {
            switch (state)
            {
                case MediaPlaybackState.Play: return Play();
                case MediaPlaybackState.Pause: return Pause();
                case MediaPlaybackState.Close: return Close();
                case MediaPlaybackState.Stop: return Run(Stop);
                default: return Task.FromResult(true);
            }
        }

        private void Tick()
        {
            TimeSpan now = _clockStart + _clock.Elapsed;
            _ticking = true;
            Position = now;
            _ticking = false;
            if (now >= NaturalDuration) Stop();
        }

        /// <summary>At the end of the media, or when asked: the clock stops and the state is Stop.</summary>
        private void Stop()
        {
            StopClock();
            SetState(MediaPlaybackState.Stop);
        }

        private void StopClock()
        {
            _timer.Stop();
            _clock.Reset();
            IsPlaying = false;
        }

        private void SetState(MediaPlaybackState state)
        {
            MediaStateChanged?.Invoke(this, new MediaStateChangedEventArgs(state));
        }

        private static object CoercePosition(DependencyObject d, object value)
        {
            var element = (MediaElement)d;
            var position = (TimeSpan)value;
            if (position < TimeSpan.Zero) return TimeSpan.Zero;
            return position > element.NaturalDuration ? element.NaturalDuration : position;
        }

        /// <summary>A seek while playing moves the clock's start to the new position.</summary>
        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (MediaElement)d;
            if (!element._ticking && element.IsPlaying)
            {
                element._clockStart = (TimeSpan)e.NewValue;
                element._clock.Restart();
            }
        }
    }
}

using Unosquare.FFME.Common;

namespace Tao.ViewModels
{
    public class PlaybackWindowViewModel : Mvvm.BindableBase
    {
        /// <summary>
        /// The title starts as the software name until a caller sets it.
        /// </summary>
        string _title = App.SoftwareName;
        /// <summary>
        /// Null until a media element is assigned; readers must allow for that.
        /// </summary>
        Unosquare.FFME.MediaElement _mediaElement;
        /// <summary>
        /// All four flags start false, so play, pause, stop and capture stay disallowed until
        /// something sets them.
        /// </summary>
        bool _canPlay, _canPause, _canStop, _canCapture;

        #region -- Public Properties --

        /// <summary>
        /// Gets or sets the window title.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Gets or sets the media element.
        /// </summary>
        public Unosquare.FFME.MediaElement MediaElement
        {
            get { return _mediaElement; }
            set { SetProperty(ref _mediaElement, value); }
        }
        
        #endregion

        #region -- Constructors --

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaybackWindowViewModel"/> class.
        /// </summary>
        public PlaybackWindowViewModel() { }
        #endregion

        #region -- PlayBack Statuses --

        /// <summary>
        /// Gets or sets a value indicating whether this instance can play.
        /// </summary>
        public bool CanPlay
        {
            get { return _canPlay; }
            set { SetProperty(ref _canPlay, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can pause.
        /// </summary>
        public bool CanPause
        {
            get { return _canPause; }
            set { SetProperty(ref _canPause, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can stop.
        /// </summary>
        public bool CanStop
        {
            get { return _canStop; }
            set { SetProperty(ref _canStop, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can capture.
        /// </summary>
        public bool CanCapture
        {
            get { return _canCapture; }
            set { SetProperty(ref _canCapture, value); }
        }

        #endregion

        #region -- Methods --

        /// <summary>
        /// Raises change notifications for all four flags without assigning them, so bound controls
        /// re-read their current values. Each string must match its property name exactly, or that
        /// binding will not refresh.
        /// </summary>
        internal void UpdateActions()
        {
            RaisePropertyChanged("CanPlay");
            RaisePropertyChanged("CanPause");
            RaisePropertyChanged("CanStop");
            RaisePropertyChanged("CanCapture");
        }
        #endregion
    }
}

/*
 * Plays a video from a URL in a modal window over a dimmed parent, with play/pause, mute, volume
 * and seek controls bound through vmVideoControl. ShowVideo keeps the parent and the window in
 * static fields and blocks until the window closes. On load, three System.Timers timers start, and
 * their work is marshalled to the UI thread. One polls until the media's duration is known, then
 * starts a 200 ms timer that updates the clock text and seek slider. A 30-second watchdog closes
 * the window and shows an error if the position has not moved. Failure, media end or the close
 * button restore the parent's opacity and close the window. Unloading releases the media and
 * disposes the timers.
 */
using EvviLio.ClassExtentions;
using EvviLio.Classes.ViewModel;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Logger.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Timers;


namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for VideoControl.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class VideoControl : IDisposable
    {
        #region Members

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly vmVideoControl ViewModel;

        /// <summary>
        /// Static so that the static ShowVideo and the instance's close path share the parent whose
        /// opacity is restored.
        /// </summary>
        private static Window _parentWindow;
        private static VideoControl _newVideoWindow;
        private Timer _currentTimeTimer;
        private Timer _maxLengthTimer;
        private Timer _timeoutTimer;
        /// <summary>
        /// Volume saved when muting so that unmuting can restore it. It stays 0 until the first
        /// mute.
        /// </summary>
        private double _lastVolume;

        /// <summary>
        /// _entered tracks whether the pointer is over the time slider. _mouseDown tracks whether a
        /// button was pressed while it was there. While _mouseDown is set, the position timer
        /// leaves the slider value alone.
        /// </summary>
        private bool _entered;
        private bool _mouseDown;
        /// <summary>
        /// Position text from the last update, which the watchdog compares with the current
        /// position to detect stalled playback.
        /// </summary>
        private string _currentProgress;

        #endregion

        public VideoControl(string url)
        {
            InitializeComponent();
            ViewModel = new vmVideoControl(url);
            DataContext = ViewModel;
        }

        public static void ShowVideo(Window parentLocation, string url)
        {
            _newVideoWindow = new VideoControl(url);
            _parentWindow = parentLocation;
            // Owner must be set before ShowDialog so the window is tied to the parent. ShowDialog
            // then blocks the caller until the video window closes.
            _newVideoWindow.Owner = _parentWindow;
            _parentWindow.Opacity = 0.5;
            _newVideoWindow.ShowDialog();
        }

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // One-shot 100 ms timer. Its handler restarts it until the duration is known, so it
            // acts as a poll.
            _maxLengthTimer = new Timer(100) { AutoReset = false };
            _maxLengthTimer.Elapsed += maxLengthTimer_Elapsed;
            _maxLengthTimer.Start();


            // Not started here; maxLengthTimer_Elapsed starts it once the total length is known.
            _currentTimeTimer = new Timer(200) { AutoReset = true };
            _currentTimeTimer.Elapsed += currentTimeTimer_Elapsed;

            // Fires every 30 s. It is stopped while paused, so a paused video is not treated as
            // stalled.
            _timeoutTimer = new Timer(30000) { AutoReset = true };
            _timeoutTimer.Elapsed += timeoutTimer_Elapsed;
            _timeoutTimer.Start();
            

            videoMediaElement.MediaFailed += VideoMediaElementOnMediaFailed;
            videoMediaElement.Play();
            ViewModel.CurrentlyPlaying = true;
            // Baseline position for the first watchdog check.
            _currentProgress = videoMediaElement.Position.ToString();
            _log.Info("Window_Loaded:: Starting video");
        }

        private void VideoMediaElementOnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _log.Error("VideoMediaElementOnMediaFailed:: Media has failed, closing");
            // Closes through the same path as the close button, so the parent's opacity is
            // restored, then shows an error box.
            btnClose_MouseLeftButtonUp(null, null);
            App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.SET_039_01, MainResource.CTA_012);
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            videoMediaElement.MediaFailed -= VideoMediaElementOnMediaFailed;
            // The media is stopped, its source cleared and the element closed before the timers
            // are disposed.
            videoMediaElement.IsEnabled = false;
            videoMediaElement.Stop();
            videoMediaElement.Source = null;
            videoMediaElement.Close();
            Dispose();
        }

        private void btnClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _parentWindow.Opacity = 1;
            Close();
        }

        private void btnPlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The branch follows the view-model flag, which is flipped only after the media call.
            // The watchdog runs only while playing.
            if (ViewModel.CurrentlyPlaying)
            {
                _log.Info("btnPlay_MouseLeftButtonDown:: Pausing video");
                videoMediaElement.Pause();
                _timeoutTimer.Stop();
            }
            else
            {
                _log.Info("btnPlay_MouseLeftButtonDown:: Resuming video");
                videoMediaElement.Play();
                _timeoutTimer.Start();
            }
            ViewModel.CurrentlyPlaying = !ViewModel.CurrentlyPlaying;
        }

        private void btnVolumeControl(object sender, MouseButtonEventArgs e)
        {
            // Muted is set by curVolumeSlider_ValueChanged whenever the volume reaches 0. Unmuting
            // restores _lastVolume. Muting saves the current volume and sets the slider to 0,
            // which in turn updates Muted.
            if (ViewModel.Muted)
            {
                curVolumeSlider.Value = _lastVolume;
                videoMediaElement.Volume = _lastVolume;
            }
            else
            {
                _lastVolume = videoMediaElement.Volume;
                curVolumeSlider.Value = 0;
                videoMediaElement.Volume = 0;
                
            }
        }

        private void curTimeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Seeking stops the position timer on press, so the slider is not moved under the
            // pointer, and restarts it on release.
            _currentTimeTimer.Start();

            // The slider value is in seconds and is rounded to a whole second. For example, 83.6
            // becomes 84, giving position 00:01:24.
            var timeTo = Convert.ToInt32(ViewModel.CurrentTimeSlider);
            videoMediaElement.Position = new TimeSpan(0, 0, 0, timeTo, 0);
        }

        private void curTimeSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _currentTimeTimer.Stop();
        }

        private void curVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            videoMediaElement.Volume = curVolumeSlider.Value;
            // ViewModel is assigned only after InitializeComponent, so a value change raised while
            // the XAML loads would find it null.
            if (ViewModel != null)
                ViewModel.Muted = videoMediaElement.Volume == 0;
        }

        private void CurTimeSlider_OnMouseEnter(object sender, MouseEventArgs e)
        {
            _entered = true;
        }

        private void CurTimeSlider_OnMouseLeave(object sender, MouseEventArgs e)
        {
            _entered = false;
            _mouseDown = false;
        }

        private void VideoControl_OnMouseDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            // A press counts as a slider drag only while the pointer is over the time slider. Both
            // the preview and the bubbling mouse-down events set the flag.
            if (_entered) _mouseDown = true;
        }

        private void VideoControl_OnMouseUp(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            _mouseDown = false;
        }

        private void VideoControl_OnPreviewMouseDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            if (_entered) _mouseDown = true;
        }

        #endregion

        #region Timers

        private void maxLengthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers events fire on thread-pool threads, so media and view-model access is
            // marshalled to the dispatcher with Invoke.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // NaturalDuration has no TimeSpan until the media is opened. Until then the
                // one-shot timer is restarted, which gives a 100 ms poll.
                if (videoMediaElement.NaturalDuration.HasTimeSpan)
                {
                    // The Minutes and Seconds components are padded to two digits, so 1 min 5 s
                    // gives "01:05". The slider range uses TotalSeconds.
                    var tEndMinutes = videoMediaElement.NaturalDuration.TimeSpan.Minutes;
                    var tEndSeconds = videoMediaElement.NaturalDuration.TimeSpan.Seconds;

                    var endMinutes = tEndMinutes > 9
                                         ? tEndMinutes.ToString(CultureInfo.InvariantCulture)
                                         : string.Format("0{0}", tEndMinutes);
                    var endSeconds = tEndSeconds > 9
                                         ? tEndSeconds.ToString(CultureInfo.InvariantCulture)
                                         : string.Format("0{0}", tEndSeconds);

                    ViewModel.TotalTime = string.Format("{0}:{1}", endMinutes, endSeconds);
                    ViewModel.TotalTimeSlider = videoMediaElement.NaturalDuration.TimeSpan.TotalSeconds;
                    ViewModel.CurrentTimeSlider = videoMediaElement.Position.TotalSeconds;
                    _maxLengthTimer.Stop();
                    _currentTimeTimer.Start();
                }
                else
                {
                    _maxLengthTimer.Start();
                }
            }));
        }

        private void currentTimeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var timeCurrent = videoMediaElement.Position;
                _currentProgress = timeCurrent.ToString();
                
                // The spinner is hidden the first time the position has a non-zero millisecond
                // part.
                if (ViewModel.ShowSpinner && timeCurrent.Milliseconds > 0)
                {
                    ViewModel.ShowSpinner = false;
                }

                var curMinutes = timeCurrent.Minutes > 9
                                     ? timeCurrent.Minutes.ToString(CultureInfo.InvariantCulture)
                                     : string.Format("0{0}", timeCurrent.Minutes);
                var curSeconds = timeCurrent.Seconds > 9
                                     ? timeCurrent.Seconds.ToString(CultureInfo.InvariantCulture)
                                     : string.Format("0{0}", timeCurrent.Seconds);

                ViewModel.CurrentTime = string.Format("{0}:{1}", curMinutes, curSeconds);

                // While the mouse is held on the time slider, only the text is updated, so the
                // drag is not overwritten.
                if (!_mouseDown)
                {
                    ViewModel.CurrentTimeSlider = timeCurrent.TotalSeconds;
                }
            }));
        }

        private void timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Error("timeoutTimer_Elapsed:: Checking for video load state");
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The current position is compared with the last recorded one, which
                // currentTimeTimer refreshes every 200 ms once it is running. An unchanged value
                // is taken as stalled playback.
                if (!videoMediaElement.Position.ToString().Equals(_currentProgress))
                    return;
                _log.Error("timeoutTimer_Elapsed:: Timeout has occured, ending");
                // Stopped before closing so the error box is not raised again on a later tick.
                _timeoutTimer.Stop();
                btnClose_MouseLeftButtonUp(null, null);
                App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.SET_039_01, MainResource.CTA_012);
            }));
        }

        #endregion

        private void videoMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            _log.Info("VideoMediaElementOnMediaFailed:: Media has ended, closing");
            // The end of the media closes the window without an error box.
            btnClose_MouseLeftButtonUp(null, null);
        }

        /// <summary>
        /// Unhooks, stops and disposes all three timers. It relies on Window_Loaded having created
        /// them, and Window_Unloaded calls it after the media is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _maxLengthTimer.Elapsed -= maxLengthTimer_Elapsed;
                _currentTimeTimer.Elapsed -= currentTimeTimer_Elapsed;
                _timeoutTimer.Elapsed -= timeoutTimer_Elapsed;

                _maxLengthTimer.Stop();
                _currentTimeTimer.Stop();
                _timeoutTimer.Stop();
                
                _maxLengthTimer.Dispose();
                _currentTimeTimer.Dispose();
                _timeoutTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        }
}

/*
 * Holds bindable playback state for a video player: the source URI, play and mute flags, a spinner
 * flag, current and total time as display strings, slider values and a player position. The class
 * does no playback itself. Each setter only stores its value and raises a change notification, so
 * whatever drives the player must keep these values in step.
 */
using System;
using System.Windows;

namespace EvviLio.Classes.ViewModel
{
    internal class vmVideoControl : vmBase
    {
        #region Private Members

        private bool _currentlyPlaying;
        private bool _muted;
        private bool _showSpinner;
        private string _currentTime;
        private string _totalTime;       
        private double _currentTimeSlider;
        private double _totalTimeSlider;
        private double _videoPlayerPosition;
        private Uri _videoURI;

        #endregion

        #region Constructor

        public vmVideoControl(string URL)
        {
            // new Uri needs an absolute URI string; a relative or malformed string throws
            // UriFormatException and null throws ArgumentNullException, so construction fails
            // before any other state is set.
            VideoURI = new Uri(URL);
            // Both time strings start as a '00:00' placeholder until real times are written.
            CurrentTime = "00:00";
            TotalTime = "00:00";
            // Starts true, so the spinner shows until another caller sets it false.
            ShowSpinner = true;
        }

        #endregion

        #region Properties

        public bool CurrentlyPlaying
        {
            get { return _currentlyPlaying; }
            set 
            { 
                _currentlyPlaying = value;
                NotifyPropertyChanged("CurrentlyPlaying");
            }
        }

        public bool Muted
        {
            get { return _muted; }
            set 
            { 
                _muted = value;
                NotifyPropertyChanged("Muted");
            }
        }

        public bool ShowSpinner
        {
            get { return _showSpinner; }
            set 
            { 
                _showSpinner = value;
                NotifyPropertyChanged("ShowSpinner");
            }
        }

        public string CurrentTime
        {
            get { return _currentTime; }
            set 
            { 
                _currentTime = value;
                NotifyPropertyChanged("CurrentTime");
            }
        }

        public string TotalTime
        {
            get { return _totalTime; }
            set 
            { 
                _totalTime = value;
                NotifyPropertyChanged("TotalTime");
            }
        }

        /// <summary>
        /// Slider values are plain doubles with no link to the time strings or to each other;
        /// updating one never updates the rest.
        /// </summary>
        public double CurrentTimeSlider
        {
            get { return _currentTimeSlider; }
            set 
            { 
                _currentTimeSlider = value;
                NotifyPropertyChanged("CurrentTimeSlider");
            }
        }

        public double TotalTimeSlider
        {
            get { return _totalTimeSlider; }
            set 
            { 
                _totalTimeSlider = value;
                NotifyPropertyChanged("TotalTimeSlider");
            }
        }

        /// <summary>
        /// Stored as given, with no range check against TotalTimeSlider.
        /// </summary>
        public double VideoPlayerPosition
        {
            get { return _videoPlayerPosition; }
            set
            {
                _videoPlayerPosition = value;
                NotifyPropertyChanged("VideoPlayerPosition");
            }
        }

        public Uri VideoURI
        {
            get { return _videoURI; }
            set
            { 
                _videoURI = value;
                // The notification lets a bound player pick up a replaced source.
                NotifyPropertyChanged("VideoURI");
            }
        }

        #endregion

    }
}

/*
 * Holds bindable state for a firmware update screen: an update type, a progress value with its
 * maximum, a status text, an overall in-progress flag, and a pair of flags for each of three
 * stages (downloading, sending and updating). Every settable property except UpdateType raises a
 * change notification on each set, even when the value is unchanged. The class enforces no order
 * between stages, so whatever drives the update must set the flags in sequence.
 */
using System;

namespace EvviLio.Classes.ViewModel
{
    internal class vmFirmware_FirmwareUpdate : vmBase
    {
        #region Enums
        /// <summary>
        /// The class only stores the chosen value and never branches on it; Unknown is available
        /// when none of the other three applies.
        /// </summary>
        public enum UpdateTypeEnum
        {
            Usb,
            Ota,
            Isu,
            Unknown
        }
        #endregion

        #region Private Members

        private float _progress;
        private string _firmwareText;
        private bool _inProgress;
        private bool _downloadingState;
        private bool _downloadingDone;
        private bool _sendingState;
        private bool _sendingDone;
        private bool _updatingState;
        private bool _updatingDone;
        private double _maximum;

        #endregion

        #region Constructor
        public vmFirmware_FirmwareUpdate()
        {
            // Gives progress a 0 to 100 scale by default, so Progress is expected in that range
            // unless Maximum is changed.
            Maximum = 100.0;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Auto-property with no change notification, so bindings only see the value present when
        /// they first read it.
        /// </summary>
        public UpdateTypeEnum UpdateType { get; set; }
        
        /// <summary>
        /// A float while Maximum is a double; the value is stored as given, with no clamping to the
        /// range 0 to Maximum.
        /// </summary>
        public float Progress
        {
            get { return _progress;}
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public string FirmwareText
        {
            get { return _firmwareText; }
            set
            {
                _firmwareText = value;
                NotifyPropertyChanged("FirmwareText");
            }
        }

        public bool InProgress
        {
            get { return _inProgress; }
            set
            {
                _inProgress = value;
                NotifyPropertyChanged("InProgress");
            }
        }

        /// <summary>
        /// Stage flags come in independent State and Done pairs: setting one never changes the
        /// other, and nothing here resets them between updates.
        /// </summary>
        public bool DownloadingState
        {
            get { return _downloadingState; }
            set
            {
                _downloadingState = value;
                NotifyPropertyChanged("DownloadingState");
            }
        }

        public bool DownloadingDone
        {
            get { return _downloadingDone; }
            set
            {
                _downloadingDone = value;
                NotifyPropertyChanged("DownloadingDone");
            }
        }

        public bool SendingState
        {
            get { return _sendingState; }
            set
            {
                _sendingState = value;
                NotifyPropertyChanged("SendingState");
            }
        }

        public bool SendingDone
        {
            get { return _sendingDone; }
            set
            {
                _sendingDone = value;
                NotifyPropertyChanged("SendingDone");
            }
        }

        public bool UpdatingState
        {
            get { return _updatingState; }
            set
            {
                _updatingState = value;
                NotifyPropertyChanged("UpdatingState");
            }
        }

        public bool UpdatingDone
        {
            get { return _updatingDone; }
            set
            {
                _updatingDone = value;
                NotifyPropertyChanged("UpdatingDone");
            }
        }

        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                NotifyPropertyChanged("Maximum");
            }
        }
        #endregion
    }
}

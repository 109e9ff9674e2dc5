/*
 * Holds the state of a three-tab device screen: which tab is checked, the right button's text and
 * enabled state, and whether two buttons are shown. ChangeCurrentTab loads a tab. The device-info
 * and settings tabs enable the right button only when the typed name differs from
 * CurrentDeviceName and is not blank. The firmware tab always enables it and shows two buttons
 * only if FirmwareIsAvailable last reported firmware. Edits to InputDeviceName re-run the name
 * check unless the firmware tab is checked.
 */
using System;
using EvviLio.Common.Enums;
using EvviLio.Resources;

namespace EvviLio.Classes.ViewModel
{
    public class vmDeviceInfo : vmBase
    {
        bool _deviceInfoChecked;
        bool _deviceSettingsChecked;
        bool _firmwareChecked;
        string _rightButtonText;
        bool _rightButtonEnabled;
        bool _closeButtonEnabled;
        bool _twoButton;
        bool _showTwoButtons;
        bool _firmwareIndicator;
        string _firmwareNumber;
        string _currentDeviceName;
        string _inputDeviceName;

        /// <summary>
        /// No tab is checked at first; RightButtonEnabled and ShowTwoButtons stay false until a tab
        /// is loaded.
        /// </summary>
        public vmDeviceInfo()
        {
            DeviceInfoChecked = false;
            DeviceSettingsChecked = false;
            FirmwareChecked = false;
            CloseButtonEnabled = true;
        }

        #region Properties

        public bool DeviceInfoChecked
        {
            get { return _deviceInfoChecked; }
            set
            {
                _deviceInfoChecked = value;
                NotifyPropertyChanged("DeviceInfoChecked");
            }
        }

        public bool DeviceSettingsChecked
        {
            get { return _deviceSettingsChecked; }
            set
            {
                _deviceSettingsChecked = value;
                NotifyPropertyChanged("DeviceSettingsChecked");
            }
        }

        public bool FirmwareChecked
        {
            get { return _firmwareChecked; }
            set
            {
                _firmwareChecked = value;
                NotifyPropertyChanged("FirmwareChecked");
            }
        }

        public string RightButtonText
        {
            get { return _rightButtonText; }
            set
            {
                _rightButtonText = value;
                NotifyPropertyChanged("RightButtonText");
            }
        }

        public bool RightButtonEnabled
        {
            get { return _rightButtonEnabled; }
            set
            {
                _rightButtonEnabled = value;
                NotifyPropertyChanged("RightButtonEnabled");
            }
        }

        public bool CloseButtonEnabled
        {
            get { return _closeButtonEnabled; }
            set
            {
                _closeButtonEnabled = value;
                NotifyPropertyChanged("CloseButtonEnabled");
            }
        }

        /// <summary>
        /// Mirrors the last firmware availability and is copied into ShowTwoButtons only when the
        /// firmware tab loads.
        /// </summary>
        public bool TwoButton
        {
            get { return _twoButton; }
            set
            {
                _twoButton = value;
                NotifyPropertyChanged("TwoButton");
            }
        }

        public bool ShowTwoButtons
        {
            get { return _showTwoButtons; }
            set
            {
                _showTwoButtons = value;
                NotifyPropertyChanged("ShowTwoButtons");
            }
        }

        public bool FirmwareIndicator
        {
            get { return _firmwareIndicator; }
            private set
            {
                _firmwareIndicator = value;
                NotifyPropertyChanged("FirmwareIndicator");
            }
        }

        public string FirmwareNumber
        {
            get { return _firmwareNumber; }
            set
            {
                _firmwareNumber = value;
                NotifyPropertyChanged("FirmwareNumber");
            }
        }

        /// <summary>
        /// Raises no notification and does not re-run the name check, so it should be set before
        /// the user starts typing a new name.
        /// </summary>
        public string CurrentDeviceName
        {
            get { return _currentDeviceName; }
            set { _currentDeviceName = value; }
        }

        public string InputDeviceName
        {
            get
            {
                return _inputDeviceName;
            }
            set
            {
                _inputDeviceName = value;
                // Skipped on the firmware tab, where LoadFirmwareTab has already enabled the right
                // button and name edits must not turn it off.
                if (!FirmwareChecked)
                    InputNameChanged();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Any CurrentView value other than these three leaves the screen unchanged.
        /// </summary>
        public void ChangeCurrentTab(CurrentView view)
        {
            switch (view)
            {
                case CurrentView.DeviceInfo:
                    LoadDeviceInfoTab();
                    break;
                case CurrentView.DeviceSettings:
                    LoadDeviceSettingsTab();
                    break;
                case CurrentView.Firmware:
                    LoadFirmwareTab();
                    break;
            }
        }

        void LoadDeviceInfoTab()
        {
            DeviceInfoChecked = true;
            DeviceSettingsChecked = false;
            FirmwareChecked = false;
            ShowTwoButtons = true;
            // Re-evaluates the right button for the name already typed, so switching back from the
            // firmware tab restores the correct state.
            InputNameChanged();
            RightButtonText = MainResource.CTA_030;
        }

        void LoadDeviceSettingsTab()
        {
            DeviceInfoChecked = false;
            DeviceSettingsChecked = true;
            FirmwareChecked = false;
            ShowTwoButtons = true;
            InputNameChanged();
            RightButtonText = MainResource.CTA_030;
        }

        void LoadFirmwareTab()
        {
            DeviceInfoChecked = false;
            DeviceSettingsChecked = false;
            FirmwareChecked = true;
            RightButtonEnabled = true;
            // Shows two buttons only if FirmwareIsAvailable(true) was the last call before this
            // tab was opened.
            ShowTwoButtons = TwoButton;
            RightButtonText = MainResource.CTA_027;
        }

        /// <summary>
        /// The comparison is case-sensitive. For example, with current "Kitchen", input "Kitchen"
        /// gives false, "kitchen" gives true, "   " gives false, and "Lounge" gives true.
        /// </summary>
        void InputNameChanged()
        {
            var changed = true;
            if (String.Equals(CurrentDeviceName, InputDeviceName, StringComparison.InvariantCulture))
            {
                changed = false;
            }
            else if (String.IsNullOrWhiteSpace(InputDeviceName))
            {
                changed = false;
            }
            RightButtonEnabled = changed;
        }

        /// <summary>
        /// Does not update ShowTwoButtons by itself, so a firmware tab already on screen keeps its
        /// button layout until it is loaded again.
        /// </summary>
        public void FirmwareIsAvailable(bool firmwareAvailable)
        {
            FirmwareIndicator = firmwareAvailable;
            TwoButton = firmwareAvailable;
        }
        #endregion
    }
}

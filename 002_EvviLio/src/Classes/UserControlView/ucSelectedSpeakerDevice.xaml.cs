/*
 * Shows the name and picture of the currently selected speaker and keeps them up to date.
 * InitializeView stores the view item, subscribes to its speaker device's PropertyChanged and sets
 * the first text and image. After that, the handler redraws one element for each matching
 * notification: "Name" and "ForceChangeName" update the text, and "PackageShift" updates the
 * image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenviNix.Classes;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using log4net;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucSelectedSpeakerDevice : UserControl, IDeviceSelectorViewItem
    {
        private ISpeakerDeviceViewItem m_selectedDevice;
        private bool isSelectedForSetup;

        public ucSelectedSpeakerDevice()
        {
            InitializeComponent();
        }

        public bool IsSelectedForSetup
        {
            get { return isSelectedForSetup; }
            set { isSelectedForSetup = value; }
        }

        private void SpeakerDevice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Name":
                    // Dispatcher.Invoke runs the update synchronously on this control's UI thread,
                    // because PropertyChanged may be raised on another thread.
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            txtDeviceName.Text = m_selectedDevice.SpeakerDevice.ShowDeviceName();
                        }));
                    break;

                case "ForceChangeName":
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action) (() =>
                        {
                            // Unlike the "Name" case, which goes through ShowDeviceName, a forced
                            // change writes the raw Name unchanged.
                            txtDeviceName.Text = m_selectedDevice.SpeakerDevice.Name;

                        }));
                    break;

                case "PackageShift":
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            imgSpeakerImage.Source = m_selectedDevice.SpeakerDevice.Image("");

                        })); 
                    break;
            }
        }
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
        {
            m_selectedDevice = selectedDevice;
            // m_selectedDevice is assigned first because the handler reads it whenever a
            // notification arrives.
            m_selectedDevice.SpeakerDevice.PropertyChanged += SpeakerDevice_PropertyChanged;
            // A device in WifiFirmwareUpdate mode shows its Name inserted into the CAR_003_02
            // format; any other connection type shows ShowDeviceName.
            txtDeviceName.Text = m_selectedDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.WifiFirmwareUpdate ? string.Format(MainResource.CAR_003_02, m_selectedDevice.SpeakerDevice.Name) : m_selectedDevice.SpeakerDevice.ShowDeviceName();
            imgSpeakerImage.Source = selectedDevice.SpeakerDevice.Image("");
        }
    }
}

/*
 * Tracks whether the chosen speaker device has become reachable. ConnectToSpeakerDevice subscribes
 * to the device's PropertyChanged and then starts ConnectTo. Available turns true either in the
 * ConnectTo callback, when UpnpDevice was already present, or when the device later reports a
 * "UPnPDevice" change. Dispose removes the subscription.
 */
using System;
using System.ComponentModel;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.ViewModel
{
    class vmAddNewDevice_EnterDeviceInfo : vmBase, IDisposable
    {
        #region Local Varriables

        private Boolean _available;
        private ISpeakerDeviceViewItem _speakerDevice;

        #endregion

        public vmAddNewDevice_EnterDeviceInfo()
        {
            Available = false;
        }

        public Boolean Available
        {
            get { return _available; }
            set { _available = value; NotifyPropertyChanged("Available"); }
        }

        public ISpeakerDeviceViewItem SpeakerDevice
        {
            get { return _speakerDevice; }
            set { _speakerDevice = value; }
        }

        #region Events

        internal void ConnectToSpeakerDevice()
        {
            // Subscribing before ConnectTo means a UPnPDevice change raised during the connection
            // is not missed.
            SpeakerDevice.SpeakerDevice.PropertyChanged += SpeakerDevicePropertyChanged;

            // With no UpnpDevice yet, the callback does nothing, and Available waits for the
            // "UPnPDevice" property change.
            if (SpeakerDevice.SpeakerDevice.UpnpDevice == null)
            {
                SpeakerDevice.SpeakerDevice.ConnectTo(b => { });
            }
            else
            {
                SpeakerDevice.SpeakerDevice.ConnectTo(speakerDevice =>
                {
                    Available = true;
                });
            }
        }
        #endregion

        private void SpeakerDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only that property name counts. Nothing in this class sets Available back to false.
            if (e.PropertyName == "UPnPDevice")
            {
                Available = true;
            }
        }

        /// <summary>
        /// Requires SpeakerDevice and its SpeakerDevice to be set. Unsubscribing stops the device's
        /// event from keeping a reference to this view model through the handler.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                SpeakerDevice.SpeakerDevice.PropertyChanged -= SpeakerDevicePropertyChanged;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

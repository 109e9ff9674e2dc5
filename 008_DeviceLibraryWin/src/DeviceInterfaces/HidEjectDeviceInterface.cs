/*
 * Exposes a HID device as an ejectable interface and hands its raw handle and path to other code
 * through IHidInterface. The constructor copies the handle, path and input report length out of
 * the HID model. Eject first raises DeviceEjected with the path, then sends the service-mode exit
 * command over that handle. The identifier is looked up lazily from the path on first read.
 */
using System;
using DeviceLibrary.Common;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidEjectDeviceInterface : DeviceInterface, IEjectDeviceInterface, IHidInterface
    {
        /// <summary>
        /// Sent as text by Eject, not as a numeric code.
        /// </summary>
        private const string ExitServiceMode = "bt1_exit_serv_mode"; //On bt1_exit_service_mode
        private readonly IHidInteraction _hid;
        private readonly IntPtr _deviceRef;
        private readonly string _path;
        private readonly uint _inputReportLength;

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null until DeviceIdentifier is first read, because this constructor does no
        /// lookup.
        /// </summary>
        private string _deviceIdentifier;

        public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        public HidEjectDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.Debug("Instantiating");

            _hid = hid;
            _deviceRef = hidModel.DeviceReference;
            _path = hidModel.Path;
            _inputReportLength = hidModel.InputReportLength;

            RegisterPriorityForInterface(this, 200); //This is normal priority and should get called before PI
        }

        public override string DeviceIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = _hid.GetLocationId(_path);
                }

                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
        }

        #region EjectDeviceInterface Implementation

        void IEjectDeviceInterface.Eject()
        {
            // Handlers run synchronously before the command is sent, so they learn of the eject
            // before the device receives it.
            RaiseDeviceEjected(_path);
            _hid.SendCommand(_deviceRef, ExitServiceMode, _inputReportLength,1);
        }

        #endregion

        #region IHIDInterface Implementation
        
        IntPtr IHidInterface.DeviceRef
        {
            get { return _deviceRef; }
        }

        string IHidInterface.DevicePath
        {
            get { return _path; }
        }

        #endregion

        void IDeviceInterface.Cleanup()
        {
        }

        #region Raisers

        private void RaiseDeviceEjected(string path)
        {
            // With no subscribers nothing is raised, and Eject still sends the command.
            if (DeviceEjected != null)
            {
                DeviceEjected(this, new DeviceEjectEventArgs(path));
            }
        }

        #endregion
    }
}

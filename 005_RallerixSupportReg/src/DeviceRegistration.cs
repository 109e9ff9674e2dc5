/*
 * Represents one registered speaker and can change its MAC address on the server. Only SerialNo,
 * MacAddress and DeviceID are serialized. Customer and RegistrationCall are set by the code that
 * creates or loads the object, and UpdateMacAddress needs both, since it sends the owner's email
 * and password and uses the shared client. On completion the handler unsubscribes, stores the new
 * address on success and fires one of the two static events.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Logger.Core;
using Rallerix.SupportReg.Interaction;

namespace Rallerix.SupportReg
{
    [Serializable]
    public class DeviceRegistration : ISerializable
    {
        internal DeviceRegistration()
        {
        }
        
        /// <summary>
        /// Constructor for a custom object during serialization
        /// </summary>
        protected DeviceRegistration(SerializationInfo info, StreamingContext ctxt)
        {
            // The serial number is stored under "SerialNumber" rather than its property name, and
            // this key must stay identical in GetObjectData.
            SerialNo = (String)info.GetValue("SerialNumber", typeof(string));
            MacAddress = (String)info.GetValue("MacAddress", typeof(string));
            DeviceID = (String)info.GetValue("DeviceID", typeof(string));
        }

        /// <summary>
        /// Sets the custom data to be serialized to file
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("SerialNumber", SerialNo);
            info.AddValue("MacAddress", MacAddress);
            info.AddValue("DeviceID", DeviceID);
        }

        /// <summary>
        /// Static, so subscribers hear updates for every device and must check the sender to know
        /// which device changed.
        /// </summary>
        public static EventHandler<DdsRegistrationEventArgs> FinishedUpdateDeviceEvent;
        public static EventHandler<DdsRegistrationEventArgs> FailedUpdateDeviceEvent;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal string DeviceID
        {
            get;
            set;
        }
        
        internal RegistrationClient RegistrationCall
        {
            private get;
            set;
        }

        public CustomerRegistration Customer
        {
            get;
            internal set;
        }
        
        public string SerialNo
        {
            get;
            internal set;
        }

        public string MacAddress
        {
            get;
            internal set;
        }

        public void UpdateMacAddress(string macAddress)
        {
            // Throws if Customer was never set, since the email and password come from it.
            UpdateDeviceRequest request = new UpdateDeviceRequest
            {
                DeviceID = this.DeviceID,
                Email = this.Customer.Email,
                MacAddress = macAddress,
                Password = this.Customer.Password,
                SerialNo = this.SerialNo
            };

            RegistrationCall.UpdateDeviceCompleted += Reg_UpdateDeviceCompleted;
            RegistrationCall.UpdateDeviceAsync(request);
        }

        private void Reg_UpdateDeviceCompleted(object sender, UpdateDeviceAsyncCompletedEventArgs e)
        {
            RegistrationCall.UpdateDeviceCompleted -= Reg_UpdateDeviceCompleted;
            if (e.UpdateDeviceResponse.Code == ResponseCode.Success)
            {
                // Takes the address from the request echoed back in UserState. It is stored
                // exactly as passed to UpdateMacAddress, without the trimming that RegisterDevice
                // and IsDeviceRegistered apply.
                MacAddress = ((UpdateDeviceRequest)e.UserState).MacAddress;
                OnFinishedUpdateDevice(e.UpdateDeviceResponse.Code);
            }
            else
            {
                OnFailedUpdateDevice(e.UpdateDeviceResponse.Code);
            }
        }

        protected virtual void OnFinishedUpdateDevice(ResponseCode code)
        {
            _log.Info("DeviceRegistration::OnFinishedUpdateDevice:: Update device success");
            if (FinishedUpdateDeviceEvent != null)
            {
                FinishedUpdateDeviceEvent(this, new DdsRegistrationEventArgs(code));
            }
        }

        protected virtual void OnFailedUpdateDevice(ResponseCode code)
        {
            _log.ErrorFormat("DeviceRegistration::OnFailedUpdateDevice:: Update device failed: Response code - {0}", code);
            if (FailedUpdateDeviceEvent != null)
            {
                FailedUpdateDeviceEvent(this, new DdsRegistrationEventArgs(code));
            }
        }
    }
}

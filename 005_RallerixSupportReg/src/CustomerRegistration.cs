/*
 * Keeps one signed-in customer's credentials and registered speakers, and registers new devices
 * through the shared RegistrationClient. RegisterDevice builds a request, subscribes its
 * completion handler and starts the async call. The handler unsubscribes, appends a
 * DeviceRegistration on success, raises property-change notices through the DDS_Registration
 * singleton and fires one of the two static events. Email, Password, UserID and Speakers are
 * written to and read from serialization under fixed keys. RegistrationCall is not serialized, so
 * it must be set again after loading before RegisterDevice can run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rallerix.SupportReg.Json;
using Logger.Core;
using System.Runtime.Serialization;
using System.Threading;
using Rallerix.SupportReg.Interaction;

namespace Rallerix.SupportReg
{
    [Serializable]
    public class CustomerRegistration : ISerializable
    {
        /// <summary>
        /// Starts with an empty Speakers list so the device handlers can add to it directly.
        /// </summary>
        internal CustomerRegistration()
        {
            Speakers = new List<DeviceRegistration>();
        }
        
        /// <summary>
        /// Constructor for a custom object during serialization
        /// </summary>
        protected CustomerRegistration(SerializationInfo info, StreamingContext ctxt)
        {
            // The keys read here must match those written in GetObjectData, because
            // SerializationInfo.GetValue throws when a key is missing.
            Email = (String)info.GetValue("Email", typeof(string));
            Password = (String)info.GetValue("Password", typeof(string));
            UserID = (String)info.GetValue("UserID", typeof(string));
            Speakers = (List<DeviceRegistration>)info.GetValue("Speakers", typeof(List<DeviceRegistration>));
        }

        /// <summary>
        /// Sets the custom data to be serialized to file
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("Email", Email);
            info.AddValue("Password", Password);
            info.AddValue("UserID", UserID);
            info.AddValue("Speakers", Speakers);
        }

        /// <summary>
        /// Static, so one subscriber list is shared by every customer instance and stays in place
        /// across sign-ins.
        /// </summary>
        public static EventHandler<DdsRegistrationEventArgs> FinishedRegisterDeviceEvent;
        public static EventHandler<DdsRegistrationEventArgs> FailedRegisterDeviceEvent;
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal string UserID
        {
            get;
            set;
        }
        
        internal RegistrationClient RegistrationCall
        {
            private get;
            set;
        }
        
        public string Email
        {
            get;
            internal set;
        }
        
        public string Password
        {
            get;
            internal set;
        }
        
        public List<DeviceRegistration> Speakers
        {
            get;
            internal set;
        }

        public void RegisterDevice(string deviceMac, DateTime date, string serialNo = null)
        {
            // Two-digit day, month and year with no separators, giving six digits.
            string friendlyDate = date.ToString("ddMMyy");

            // Device gets the address with its colons removed and its first six characters
            // dropped. For "00:11:22:33:44:55" the text becomes "001122334455" and then "334455".
            // An address shorter than seven characters after removing colons makes Substring
            // throw.
            RegisterDeviceRequest request = new RegisterDeviceRequest
            {
                Device = deviceMac.Replace(":", "").Substring(6),
                Email = this.Email,
                Locale = Thread.CurrentThread.CurrentUICulture.Name,
                Password = this.Password,
                RegisterDate = friendlyDate,
                SerialNo = serialNo,
                UserID = this.UserID
            };

            // The handler is subscribed before the call starts, so a fast completion is not
            // missed; the handler then removes itself, so each request is handled once.
            RegistrationCall.RegisterDeviceCompleted += Reg_RegisterDeviceCompleted;
            RegistrationCall.RegisterDeviceAsync(request);
        }
        
        private void Reg_RegisterDeviceCompleted(object sender, RegisterDeviceAsyncCompletedEventArgs e)
        {
            RegistrationCall.RegisterDeviceCompleted -= Reg_RegisterDeviceCompleted;
            if (e.RegisterDeviceResponse.Code == ResponseCode.Success)
            {
                // The request is read back from UserState, so this relies on the client returning
                // the original request there. Its trimmed Device becomes the stored MacAddress,
                // which is the form IsDeviceRegistered compares against.
                RegisterDeviceRequest request = (RegisterDeviceRequest)e.UserState;
                DeviceRegistration device = new DeviceRegistration
                {
                    Customer = this,
                    DeviceID = e.RegisterDeviceResponse.DeviceID,
                    MacAddress = request.Device,
                    SerialNo = e.RegisterDeviceResponse.SerialNo,
                    RegistrationCall = this.RegistrationCall
                };

                Speakers.Add(device);

                // Raised on the singleton rather than on this object, so listeners bound to
                // DDS_Registration see the customer's device list change.
                NotifyPropertyChanged("IsRegistered");
                NotifyPropertyChanged("Speakers");

                OnFinishedRegisterDeviceEvent(e.RegisterDeviceResponse.Code);
            }
            else
            {
                OnFailedRegisterDeviceEvent(e.RegisterDeviceResponse.Code);
            }
        }

        protected virtual void OnFinishedRegisterDeviceEvent(ResponseCode code)
        {
            _log.Info("CustomerRegistration::OnFinishedRegisterDevice:: Register device success");
            if (FinishedRegisterDeviceEvent != null)
            {
                FinishedRegisterDeviceEvent(this, new DdsRegistrationEventArgs(code));
            }
        }

        protected virtual void OnFailedRegisterDeviceEvent(ResponseCode code)
        {
            _log.ErrorFormat("CustomerRegistration::OnFailedRegisterDeviceEvent:: Register device failed: Response code - {0}", code);
            if (FailedRegisterDeviceEvent != null)
            {
                FailedRegisterDeviceEvent(this, new DdsRegistrationEventArgs(code));
            }
        }

        public bool IsDeviceRegistered(string deviceMac)
        {
            // Trims the address the same way as RegisterDevice so that it can equal the MacAddress
            // values stored there. The match is exact and case-sensitive, and an empty list gives
            // false.
            string mac = deviceMac.Replace(":", "").Substring(6);
            bool isRegistered = false;

            foreach (DeviceRegistration spk in Speakers)
            {
                if (mac == spk.MacAddress)
                {
                    isRegistered = true;
                    break;
                }
            }

            return isRegistered;
        }

        private void NotifyPropertyChanged(String info)
        {
            DDS_Registration.Instance.NotifyPropertyChanged(info);
        }
    }

    public class DdsRegistrationEventArgs : EventArgs
    {
        public ResponseCode code
        {
            get;
            private set;
        }

        public DdsRegistrationEventArgs(ResponseCode inputCode)
        {
            code = inputCode;
        }
    }
}

namespace Rallerix.SupportReg
{
    public class SignInRequest
    {
        public string email
        {
            get;
            set;
        }

        public string password
        {
            get;
            set;
        }
    }

    public class SignInResponse : ResponseBase
    {
        public string ClientID
        {
            get;
            set;
        }

        /// <summary>
        /// The customer's registered devices.
        /// </summary>
        public Devices[] Device
        {
            get;
            set;
        }
    }

    public class Devices
    {
        public string DeviceID
        {
            get;
            set;
        }

        /// <summary>
        /// The short MAC address the device was registered with (the last six hex digits).
        /// </summary>
        public string DeviceMacAddress
        {
            get;
            set;
        }

        public string DeviceSerial
        {
            get;
            set;
        }
    }
}

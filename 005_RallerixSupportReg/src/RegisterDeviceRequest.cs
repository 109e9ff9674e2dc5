/*
 * Request to register a device for a customer, and the server's reply with the assigned device id
 * and serial number.
 */
namespace Rallerix.SupportReg
{
    public class RegisterDeviceRequest
    {
        public string UserID
        {
            get;
            set;
        }

        public string Email
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the address as RegisterDevice trims it: colons removed and the first six
        /// characters dropped.
        /// </summary>
        public string Device
        {
            get;
            set;
        }

        /// <summary>
        /// Six digits: day, month and two-digit year.
        /// </summary>
        public string RegisterDate
        {
            get;
            set;
        }

        public string Locale
        {
            get;
            set;
        }

        public string SerialNo
        {
            get;
            set;
        }
    }

    public class RegisterDeviceResponse : ResponseBase
    {
        public string DeviceID
        {
            get;
            set;
        }
        
        public string SerialNo
        {
            get;
            set;
        }
    }
}

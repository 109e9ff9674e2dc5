/*
 * Request that changes a device's MAC address, sent with the owner's email and password, and the
 * reply that returns a device id.
 */
namespace Rallerix.SupportReg
{
    public class UpdateDeviceRequest
    {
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
        
        public string DeviceID
        {
            get;
            set;
        }
        
        /// <summary>
        /// The new address, which is stored on the device unchanged once the server reports
        /// success.
        /// </summary>
        public string MacAddress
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

    public class UpdateDeviceResponse : ResponseBase
    {
        public string DeviceID
        {
            get;
            set;
        }
    }
}

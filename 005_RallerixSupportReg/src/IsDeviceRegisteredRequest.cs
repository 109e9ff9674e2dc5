/*
 * Shapes for a device lookup: the request sends a batch of MAC addresses, and the response sorts
 * them into Registered, NotRegistered and Ignored arrays. The result code comes from ResponseBase,
 * which every response inherits.
 */
namespace Rallerix.SupportReg
{
    public class IsDeviceRegisteredRequest
    {
        public string[] MacAddresses
        {
            get;
            set;
        }
    }

    public class ResponseBase
    {
        public ResponseCode Code
        {
            get;
            set;
        }
    }

    public class IsDeviceRegisteredResponse : ResponseBase
    {
        public string[] Registered
        {
            get;
            set;
        }

        public string[] NotRegistered
        {
            get;
            set;
        }

        public string[] Ignored
        {
            get;
            set;
        }
    }
}

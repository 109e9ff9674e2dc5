/*
 * Carries the result of the synchronous IsDeviceRegistered call: the code passed in beside the
 * response, and the response's Registered array, both read-only to consumers.
 */
using System;

namespace Rallerix.SupportReg
{
    public class IsDeviceRegisteredEventArgs : EventArgs
    {
        public IsDeviceRegisteredEventArgs(ResponseCode code, IsDeviceRegisteredResponse response)
        {
            Code = code;
            Registered = response.Registered;
        }

        public ResponseCode Code
        {
            get;
            private set;
        }

        /// <summary>
        /// The asked MAC addresses that are registered.
        /// </summary>
        public string[] Registered
        {
            get;
            private set;
        }
    }
}

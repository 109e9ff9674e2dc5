/*
 * Carries a device-registration response with the async error, cancellation flag and user state;
 * CustomerRegistration's handler reads the response code and takes the original request from
 * UserState.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class RegisterDeviceAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public RegisterDeviceAsyncCompletedEventArgs(RegisterDeviceResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            RegisterDeviceResponse = response;
        }

        public RegisterDeviceResponse RegisterDeviceResponse
        {
            get;
            set;
        }
    }
}

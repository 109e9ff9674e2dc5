/*
 * Carries a device-lookup response with the async error, cancellation flag and user state; its
 * handler reads the response code and forwards the whole response to subscribers.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class IsDeviceRegisteredAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public IsDeviceRegisteredAsyncCompletedEventArgs(IsDeviceRegisteredResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            IsDeviceRegisteredResponse = response;
        }

        public IsDeviceRegisteredResponse IsDeviceRegisteredResponse
        {
            get;
            set;
        }
    }
}

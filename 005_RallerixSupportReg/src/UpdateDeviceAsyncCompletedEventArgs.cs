/*
 * Carries an update-device response with the async error, cancellation flag and user state; the
 * user state holds the request, so the new address can be read back.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class UpdateDeviceAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public UpdateDeviceAsyncCompletedEventArgs(UpdateDeviceResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            UpdateDeviceResponse = response;
        }

        public UpdateDeviceResponse UpdateDeviceResponse
        {
            get;
            set;
        }
    }
}

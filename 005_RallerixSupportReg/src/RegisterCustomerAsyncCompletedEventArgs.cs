/*
 * Carries a customer-registration response with the async error, cancellation flag and user state;
 * the handler reads its code and takes the original request from UserState.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class RegisterCustomerAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public RegisterCustomerAsyncCompletedEventArgs(RegisterCustomerResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            RegisterCustomerResponse = response;
        }

        public RegisterCustomerResponse RegisterCustomerResponse
        {
            get;
            set;
        }
    }
}

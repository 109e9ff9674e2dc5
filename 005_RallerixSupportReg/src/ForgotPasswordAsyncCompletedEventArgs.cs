/*
 * Carries a forgot-password response together with the async call's error, cancellation flag and
 * user state; OnFinishedRegistrationEvent recognises it by its exact type.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class ForgotPasswordAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public ForgotPasswordAsyncCompletedEventArgs(ForgotPasswordResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            ForgotPasswordResponse = response;
        }

        public ForgotPasswordResponse ForgotPasswordResponse
        {
            get;
            set;
        }
    }
}

/*
 * Completion args for SignInAsync: Send's response, never null, with the caught exception as Error
 * and the request as UserState.
 */
using System;
using System.ComponentModel;

namespace Rallerix.SupportReg
{
    internal class SignInAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {
        public SignInAsyncCompletedEventArgs(SignInResponse response, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            SignInResponse = response;
        }

        public SignInResponse SignInResponse
        {
            get;
            set;
        }
    }
}

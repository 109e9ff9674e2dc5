namespace Rallerix.SupportReg
{
    /// <summary>
    /// Result codes of the registration service. The service names a code in the "Code" member of
    /// its answer. NONE is the one failure code for "no answer": the service could not be reached,
    /// or its answer could not be read or carried no code. NoError and
    /// SignInResponse_FailedConnection are the names some screens use for it; every screen offers
    /// to try again on it.
    /// </summary>
    public enum ResponseCode
    {
        NONE = 0,
        NoError = NONE,
        SignInResponse_FailedConnection = NONE,

        Success = 1,

        /// <summary>The service knows no serial number for the device; the user enters it.</summary>
        serialNumberNotFound,
        EXISTING_EMAIL,

        /// <summary>Forgot password: no customer has this e-mail address.</summary>
        NON_EXISTING_EMAIL,

        /// <summary>The request lacks the e-mail, name or password, or they don't match a customer.</summary>
        DDS_AUTH_INVALID_REGISTRATION_EMAIL_NAME_OR_PASSWORD_PROVIDED,

        /// <summary>Register customer: a customer with this e-mail address exists.</summary>
        DDS_EMAIL_ALREADY_EXISTS,

        /// <summary>Sign in: e-mail and password match no customer.</summary>
        SignInResponse_NoUserName,

        /// <summary>Sign in: no customer has this e-mail address.</summary>
        SignInResponse_EmailNotAvailable,
        SignInResponse_PasswordTooShort
    }
}

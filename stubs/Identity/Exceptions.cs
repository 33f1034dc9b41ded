// Stand-in for Microsoft.Identity.Client (MSAL.NET 4.x): the exceptions that the Microsoft 365 calendar
// source catches. ErrorCode carries MSAL's error codes ("user_null", "no_tokens_found",
// "authentication_canceled").
using System;

namespace Microsoft.Identity.Client
{
    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage) : base(errorMessage)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    /// <summary>A failure on the client's side, such as a sign-in the user cancelled.</summary>
    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }
    }

    /// <summary>The token can't be had without the user: an interactive sign-in is needed.</summary>
    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }
    }
}

// Replacement for the frame application's interface library (PWID.Exceptions).
using System;

namespace PWID.Exceptions
{
    public class QuaneVelException : Exception
    {
        public QuaneVelException(string message) : base(message)
        {
        }
    }

    /// <summary>The user cancelled, or the host refused the operation.</summary>
    public class QuaneVelExceptionUserCancel : QuaneVelException
    {
        public QuaneVelExceptionUserCancel(string message) : base(message)
        {
        }
    }

    public class QuaneVelExceptionInternalError : QuaneVelException
    {
        public QuaneVelExceptionInternalError(string message) : base(message)
        {
        }
    }

    /// <summary>Its message is meant to be shown to the user.</summary>
    public class QuaneVelExceptionUserMessage : QuaneVelException
    {
        public QuaneVelExceptionUserMessage(string message) : base(message)
        {
        }
    }
}

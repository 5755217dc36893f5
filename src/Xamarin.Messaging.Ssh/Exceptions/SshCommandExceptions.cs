/*
 * Defines two exception types that derive from SshCommandException, each with the usual three
 * constructors that pass their arguments straight to the base, so callers can catch them
 * separately or together.
 */
namespace Xamarin.Messaging.Ssh.Exceptions
{
    using System;

    /// <summary>
    /// Both types inherit the settable ErrorCode from SshCommandException, which none of these
    /// constructors assign.
    /// </summary>
    public class SshRootAuthenticationException : SshCommandException
    {
        public SshRootAuthenticationException()
        {
        }

        public SshRootAuthenticationException(string message)
            : base(message)
        {
        }

        public SshRootAuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class UserNotLoggedInException : SshCommandException
    {
        public UserNotLoggedInException()
        {
        }

        public UserNotLoggedInException(string message)
            : base(message)
        {
        }

        public UserNotLoggedInException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

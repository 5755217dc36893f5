/*
 * Signals a user who is not logged in; as an SshCommandException it is caught by that type's
 * handlers, and its constructors only forward their arguments.
 */
using System;

namespace Xamarin.Messaging.Ssh.Exceptions
{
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

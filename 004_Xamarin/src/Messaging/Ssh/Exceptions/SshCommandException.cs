/*
 * Passes its message and inner exception to MessagingException and adds a settable ErrorCode; the
 * two types in SshCommandExceptions.cs derive from it.
 */
namespace Xamarin.Messaging.Ssh.Exceptions
{
    using System;

    using Xamarin.Messaging.Exceptions;

    public class SshCommandException : MessagingException
    {
        public SshCommandException()
        {
        }

        public SshCommandException(string message)
            : base(message)
        {
        }

        public SshCommandException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// No constructor sets this, so it stays 0 unless a caller assigns it after construction.
        /// </summary>
        public int ErrorCode { get; set; }
    }
}

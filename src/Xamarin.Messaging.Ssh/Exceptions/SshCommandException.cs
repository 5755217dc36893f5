/*
 * Messaging exception for failed SSH commands, carrying a settable integer ErrorCode beside the
 * message and cause.
 */
using Xamarin.Messaging.Exceptions;
using System;

namespace Xamarin.Messaging.Ssh.Exceptions
{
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
        /// No constructor sets this, so it stays 0 unless assigned.
        /// </summary>
        public int ErrorCode { get; set; }
    }
}

/*
 * Reports a failed SSH key setup as a MessagingException; the three constructors follow the usual
 * exception pattern and only forward to the base.
 */
using Xamarin.Messaging.Exceptions;
using System;

namespace Xamarin.Messaging.Ssh.Exceptions
{
    public class SshKeysGenerationException : MessagingException
    {
        public SshKeysGenerationException()
        {
        }

        public SshKeysGenerationException(string message)
            : base(message)
        {
        }

        public SshKeysGenerationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

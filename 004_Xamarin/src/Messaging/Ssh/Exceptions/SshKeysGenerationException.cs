/*
 * Derives directly from MessagingException, not from SshCommandException, so catch blocks for
 * SshCommandException miss it; its three constructors only pass their arguments on.
 */
namespace Xamarin.Messaging.Ssh.Exceptions
{
    using System;

    using Xamarin.Messaging.Exceptions;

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

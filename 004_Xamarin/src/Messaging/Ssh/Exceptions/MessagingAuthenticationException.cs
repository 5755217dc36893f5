/*
 * Holds a message and an inner exception, both passed to MessagingException, plus a flag saying
 * whether SSH key authentication was used.
 */
namespace Xamarin.Messaging.Ssh.Exceptions
{
    using System;

    using Xamarin.Messaging.Exceptions;

    public class MessagingAuthenticationException : MessagingException
    {
        public MessagingAuthenticationException(string message, Exception ex, bool usedSSHKeysAuthentication)
            : base(message, ex)
        {
            UsedSSHKeysAuthentication = usedSSHKeysAuthentication;
        }

        /// <summary>
        /// Only the constructor assigns this, so it keeps the value given at creation.
        /// </summary>
        public bool UsedSSHKeysAuthentication { get; private set; }
    }
}

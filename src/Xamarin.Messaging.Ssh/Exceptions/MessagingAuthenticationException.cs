/*
 * Carries an authentication failure as a MessagingException, wrapping the cause and recording
 * whether SSH key authentication was attempted.
 */
using Xamarin.Messaging.Exceptions;
using System;

namespace Xamarin.Messaging.Ssh.Exceptions
{
    public class MessagingAuthenticationException : MessagingException
    {
        public MessagingAuthenticationException(string message, Exception ex, bool usedSSHKeysAuthentication)
            : base(message, ex)
        {
            UsedSSHKeysAuthentication = usedSSHKeysAuthentication;
        }

        /// <summary>
        /// Set only by the constructor, so it cannot change afterwards.
        /// </summary>
        public bool UsedSSHKeysAuthentication { get; private set; }
    }
}

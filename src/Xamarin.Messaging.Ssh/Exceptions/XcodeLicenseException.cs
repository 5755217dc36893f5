/*
 * Derives directly from Exception, not MessagingException, so handlers catching MessagingException
 * do not catch it.
 */
using System;

namespace Xamarin.Messaging.Ssh.Exceptions
{
    public class XcodeLicenseException : Exception
    {
        public XcodeLicenseException(string message)
            : base(message)
        {
        }
    }
}

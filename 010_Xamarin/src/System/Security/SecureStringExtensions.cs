/*
 * Converts between SecureString and plain text. One direction copies the secret through unmanaged
 * memory that is zeroed afterwards into a managed string; the other builds a read-only
 * SecureString from characters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Security
{
    /// <summary>
    /// Convenient extensions methods for <see cref="System.Security.SecureString"/>.
    /// </summary>
    public static class SecureStringExtensions
    {
        /// <summary>
        /// Converts to memory address to the global allocated Unicode string allowing to view its original value.
        /// </summary>
        /// <param name="input">Never <c>null</c>.</param>
        public static string ToUnsecureString(this SecureString input)
        {
            var ptr = IntPtr.Zero;

            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(input);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Runs even if conversion fails and zeroes the unmanaged copy before freeing it;
                // the returned managed string itself is not cleared.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// Converts sequence of characters to an <see cref="SecureString"/>.
        /// </summary>
        public static SecureString ToSecureString(this IEnumerable<char> input)
        {
            if (input == null)
            {
                // A null sequence gives null rather than an empty SecureString, while an empty
                // sequence gives an empty read-only one.
                return null;
            }

            var secureString = new SecureString();

            foreach (char c in input)
            {
                secureString.AppendChar(c);
            }

            // Sealed so that callers cannot append to or change the secret afterwards.
            secureString.MakeReadOnly();

            return secureString;
        }
    }
}

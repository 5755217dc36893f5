/*
 * Converts between SecureString and ordinary strings. One direction copies through an unmanaged
 * buffer that is zeroed on release; the other appends characters one by one and locks the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Security
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString input)
        {
            IntPtr ptr = IntPtr.Zero;

            //this is useful to convert SecureString to string when sending passwords using SSH.
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(input);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Runs even if the copy throws, so the unmanaged plaintext buffer is wiped and
                // freed on every path.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static SecureString ToSecureString(this IEnumerable<char> input)
        {
            // Null input gives null, and empty input gives an empty read-only SecureString.
            if (input == null)
            {
                return null;
            }

            SecureString secure = new SecureString();

            foreach (char c in input)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();

            return secure;
        }
    }
}

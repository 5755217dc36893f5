/*
 * Converts between SecureString and plain text. One direction copies the protected text into an
 * unmanaged buffer, reads it as a managed string, then zeroes and frees the buffer. The other
 * builds a read-only SecureString from any character sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Security
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecureString (this SecureString input)
        {
            IntPtr ptr = IntPtr.Zero;
            try {

                ptr = Marshal.SecureStringToGlobalAllocUnicode (input);
                return Marshal.PtrToStringUni (ptr);


            } finally {
                // Runs even when reading throws, so the unmanaged copy of the text is wiped before
                // release rather than left in memory.
                Marshal.ZeroFreeGlobalAllocUnicode (ptr);
            }
        }

        public static SecureString ToSecureString (this IEnumerable<char> input)
        {
	        if (input == null)
	        	return null;
            SecureString result = new SecureString ();

            foreach (var c in input)
                result.AppendChar (c);
            // After this, further AppendChar calls throw. Null input yields null; empty input
            // yields an empty read-only instance.
            result.MakeReadOnly ();

            return result;
        }
    }
}

/*
 * Hashes a stream from its current position to the end with MD5. It returns lowercase hex, two
 * characters per byte, so 32 characters in all.
 */
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace System.Security.Cryptography
{
    public static class MD5Extensions
    {
        public static string ComputeHashAsString (this MD5 md5, Stream inputStream)
        {
            return string.Concat (md5.ComputeHash (inputStream).Select (x => x.ToString ("x2")));
        }
    }
}

/*
 * Hashes a stream with a caller-supplied MD5 instance and returns the digest as lowercase hex.
 */
using System.IO;
using System.Linq;

namespace System.Security.Cryptography
{
    /// <summary>
    /// <see cref="MD5"/>  class methods extensions class.
    /// </summary>
    public static class MD5Extensions
    {
        /// <summary>
        /// Computes hash value as a <see cref="string"/> for the specified stream.
        /// </summary>
        /// <param name="md5">MD5 crypto context</param>
        /// <param name="inputStream">The input to compute the hash code for.</param>
        /// <returns>The computed hash code in hexadecimal format.</returns>
        public static string ComputeHashAsString(this MD5 md5, Stream inputStream)
        {
            // Each of the 16 digest bytes becomes two hex digits, so byte 10 gives 0a and the
            // result is 32 characters long; the stream is read from its current position to the
            // end.
            return string.Concat(md5.ComputeHash(inputStream).Select(x => x.ToString("x2")));
        }
    }
}

/*
 * Hashes a stream with MD5 and returns the 16-byte digest as 32 lowercase hexadecimal characters.
 */
using System.IO;
using System.Linq;

namespace System.Security.Cryptography
{
    public static class MD5Extensions
    {
        public static string ComputeHashAsString(this MD5 md5, Stream inputStream)
        {
            return string.Concat(md5.ComputeHash(inputStream).Select(x => x.ToString("x2")));
        }
    }
}

/*
 * Converts UTF-8 text to and from Base64, and gives a file's MD5 digest as lowercase hex so it can
 * be compared directly with the hash the server lists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JaldeNia
{
    public class CryptoAndCodecs
    {
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Throws FormatException when the input is not valid Base64; bytes that are not valid
            // UTF-8 become replacement characters rather than an error.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedData));
        }

        /// <summary>The file's MD5 as lowercase hex, as the server sends md5_hash.</summary>
        public static string ComputeMD5Checksum(string path)
        {
            // The file is opened read-only and both the stream and the hasher are disposed, even
            // if hashing throws.
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter gives upper-case pairs joined by dashes, e.g. "AB-0F"; removing the
                // dashes and lowering gives "ab0f", the 32-character form used for comparison.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

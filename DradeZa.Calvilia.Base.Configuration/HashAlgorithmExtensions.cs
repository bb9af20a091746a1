/*
 * Hashes a byte array with the given algorithm and returns the digest as lowercase hexadecimal
 * text, two characters per byte.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DradeZa.Calvilia.Base.Configuration
{
    internal static class HashAlgorithmExtensions
    {
        public static string ComputeStringHash(this HashAlgorithm algorithm, byte[] input)
        {
            var hashData = algorithm.ComputeHash(input);
            var stringBuilder = new StringBuilder(hashData.Length * 2);
            foreach (var t in hashData)
            {
                // "x2" pads each byte to two lowercase digits, so 0x0A becomes "0a" and the length
                // matches the builder's capacity.
                stringBuilder.Append(t.ToString("x2", CultureInfo.InvariantCulture));
            }
            return stringBuilder.ToString();
        }
    }
}

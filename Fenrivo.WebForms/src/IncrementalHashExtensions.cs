/*
 * Adds incremental-hash style calls to HashAlgorithm by wrapping TransformBlock and
 * TransformFinalBlock.
 */
using System.Security.Cryptography;

namespace Fenrivo.WebForms
{
    internal static class IncrementalHashExtensions
    {
        public static void AppendData(this HashAlgorithm hash, byte[] data)
        {
            hash.TransformBlock(data, 0, data.Length, null, 0);
        }

        public static void AppendData(this HashAlgorithm hash, byte[] data, int offset, int length)
        {
            hash.TransformBlock(data, offset, length, null, 0);
        }

        public static byte[] GetHashAndReset(this HashAlgorithm hash)
        {
            // An empty final block completes the hash over everything appended so far, after which
            // Hash holds the digest.
            hash.TransformFinalBlock(System.Array.Empty<byte>(), 0, 0);

            return hash.Hash;
        }
    }
}

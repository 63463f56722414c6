/*
 * Authenticated encryption of small tokens: AES-256-CBC with PKCS7 padding, then an HMAC over the
 * header, IV and cipher text. Layout: [AeCipher byte][AeMac byte][IV 16 bytes][cipher text][tag].
 * The AES and HMAC keys are derived from the one 32-byte key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fenrivo.WebForms
{
    public static class SafeEncryptor
    {
        /// <summary>
        /// The plain bytes; throws CryptographicException when the data is not authentic.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (data.Length < 2 || (AeCipher)data[0] != AeCipher.Aes256CbcPkcs7)
            {
                throw new CryptographicException("Unknown cipher.");
            }
            HMAC mac;
            var macKey = DeriveKey(key, "mac");
            switch ((AeMac)data[1])
            {
                case AeMac.HMACSHA256:
                    mac = new HMACSHA256(macKey);
                    break;
                case AeMac.HMACSHA384:
                    mac = new HMACSHA384(macKey);
                    break;
                default:
                    throw new CryptographicException("Unknown MAC.");
            }
            using (mac)
            {
                int tagLength = mac.HashSize / 8;
                if (data.Length < 2 + 16 + 16 + tagLength)
                {
                    throw new CryptographicException("Data too short.");
                }
                var tag = mac.ComputeHash(data, 0, data.Length - tagLength);
                int diff = 0;
                for (int i = 0; i < tagLength; i++)
                {
                    diff |= tag[i] ^ data[data.Length - tagLength + i];
                }
                if (diff != 0)
                {
                    throw new CryptographicException("Data not authentic.");
                }
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = DeriveKey(key, "enc");
                    aes.IV = data.Skip(2).Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(data, 18, data.Length - 18 - tagLength);
                    }
                }
            }
        }

        static byte[] DeriveKey(byte[] key, string purpose)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(purpose));
            }
        }
    }
}

/*
 * Encrypts and decrypts UTF-8 strings with AES in ECB mode, producing and reading Base64 text. The
 * cipher adds no padding of its own, so Encrypt first pads the bytes in ISO/IEC 7816-4 style to a
 * multiple of 16. Decrypt removes that padding after the block transform. The static helpers
 * create a short-lived instance for each call and decode a Base64 key first when it is given as a
 * string. Each instance holds one algorithm object, which Dispose releases.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fenrivo.WebForms.QI
{
    public class QISecurity : IDisposable
    {
        private AesManaged _alg;
        private byte[] _key;

        public QISecurity(string key) : this(Convert.FromBase64String(key))
        { }

        public QISecurity(byte[] key)
        {
            _key = key;
            _alg = new AesManaged();
            _alg.Padding = PaddingMode.None;
            _alg.Mode = CipherMode.ECB;
            // A key of a wrong length throws rather than leaving a random key in use.
            if (key != null) _alg.Key = key;
        }

        public static byte[] RemoveISO7816d4Padding(byte[] input)
        {
            if (input == null || input.Length == 0) return (input);

            // Steps back over trailing zero bytes to the last nonzero byte, which must be the 0x80
            // marker, and keeps only the bytes before it. For example, 41 80 00 00 becomes 41.
            // Null or empty input is returned as it is.
            var pad_idx = input.Length - 1;

            while (pad_idx > 0 && input[pad_idx] == 0x00) { pad_idx--; }
            if (input[pad_idx] != 0x80) { throw new Exception("pad block corrupted"); }

            Array.Resize(ref input, pad_idx);

            return (input);
        }

        public static byte[] AddISO7816d4Padding(byte[] input)
        {
            if (input == null || input.Length == 0) return (input);

            // Places a 0x80 marker after the data and fills zeros up to the next multiple of 16.
            // Data that already fills whole blocks gets one extra block, so 5 bytes become 16 and
            // 16 bytes become 32.
            var firstPaddingPos = input.Length + 1;
            var paddingLength = 0;
            while ((firstPaddingPos + paddingLength) % 16 != 0) paddingLength++;

            Array.Resize(ref input, firstPaddingPos + paddingLength);
            input[firstPaddingPos - 1] = 0x80;

            for(int i =0; i < paddingLength; i++)
            {
                input[firstPaddingPos + i] = 0;
            }

            return (input);
        }

        public string Encrypt(string s)
        {
            using var processor = _alg.CreateEncryptor(_alg.Key, _alg.IV);
            var padded = AddISO7816d4Padding(Encoding.UTF8.GetBytes(s));
            var encrypted = processor.TransformFinalBlock(padded, 0, padded.Length);
            return Convert.ToBase64String(encrypted);
        }

        public string Decrypt(string s)
        {
            using var processor = _alg.CreateDecryptor(_alg.Key, _alg.IV);
            var encrypted = Convert.FromBase64String(s);
            var decrypted = RemoveISO7816d4Padding(processor.TransformFinalBlock(encrypted, 0, encrypted.Length));
            return Encoding.UTF8.GetString(decrypted);
        }

        public static string EncryptString(string key, string s)
        {
            return (EncryptString(Convert.FromBase64String(key), s));
        }

        public static string EncryptString(byte[] key, string s)
        {
            using QISecurity qiSec = new QISecurity(key);
            return (qiSec.Encrypt(s));
        }

        public static string DecryptString(string key, string s)
        {
            return (DecryptString(Convert.FromBase64String(key), s));
        }

        public static string DecryptString(byte[] key, string s)
        {
            using QISecurity qiSec = new QISecurity(key);
            return (qiSec.Decrypt(s));
        }

        public virtual void Dispose()
        {
            _alg?.Dispose();
        }
    }
}

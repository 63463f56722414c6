/*
 * Symmetric encryption helpers built on SymmetricAlgorithm and CryptoStream: string helpers that
 * carry the ciphertext as Base64, and byte helpers where a callback writes the plaintext or
 * ciphertext through a BinaryWriter. Each helper uses the Key and IV already set on the algorithm
 * it is given, so an encrypt call and its decrypt call must get algorithms with the same Key, IV,
 * mode and padding. Decryption reads its output through ReadFully, which grows a buffer until the
 * CryptoStream is exhausted. A SHA-256 key derivation from a string and an ISO/IEC 7816-4 style
 * padding helper complete the set.
 */
using System.Drawing.Imaging;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.Caching;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System;

namespace Fenrivo.WebForms
{
    public static class SecurityTools
    {
        #region Cryptography

        public static byte[] CreateKey(string key) => CreateKey(key, System.Text.Encoding.UTF8);

        public static byte[] CreateKey(string key, System.Text.Encoding encoding)
        {
            byte[] keyBytes = encoding.GetBytes(key);
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                // SHA-256 always gives 32 bytes, whatever the length of the input, so any string,
                // even an empty one, yields a key sized for 256-bit AES.
                return sha256.ComputeHash(keyBytes, 0, keyBytes.Length);
            }
        }

        public static string EncryptString(SymmetricAlgorithm aesAlg, string plainText)
        {
            // Create an encryptor to perform the stream transform.
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            byte[] encrypted;
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }
                    // Read after the writer's using block, whose disposal flushes the final padded
                    // block through the CryptoStream; MemoryStream.ToArray still works on a closed
                    // stream.
                    encrypted = msEncrypt.ToArray();
                }
            }
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses EncryptString: it decodes Base64, decrypts with the algorithm's Key and IV, and
        /// reads the result as text with StreamReader's default UTF-8 decoding.
        /// </summary>
        public static string DecryptStringFromBase64(SymmetricAlgorithm aesAlg, string cipherText)
        {
            // Declare the string used to hold the decrypted text.
            string plaintext = null;

            // Create a decryptor to perform the stream transform.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {

                        // Read the decrypted bytes from the decrypting stream and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
            return plaintext;
        }

        /// <summary>
        /// Receives a BinaryWriter over the crypto or cipher stream, so callers can write any mix
        /// of values in one pass.
        /// </summary>
        public delegate void EncryptDataCallback(BinaryWriter bw);

        /// <summary>
        /// Encrypt's data with the specified symmetric algorith
        /// </summary>
        /// <param name="aesAlg"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static byte[] EncryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback callback)
        {
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            MemoryStream msEncrypt = null;
            CryptoStream csStream = null;
            BinaryWriter bwEncrypt = null;
            ICryptoTransform encryptor = null;
            try
            {
                encryptor =
                    aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                msEncrypt =
                    new MemoryStream();

                csStream =
                    new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                bwEncrypt =
                    new BinaryWriter(csStream);

                // Whatever the callback writes is encrypted as one continuous stream.
                callback(bwEncrypt);
                // Needed before ToArray; without it the last block, with its padding, would not
                // yet be in msEncrypt.
                csStream.FlushFinalBlock();
                return msEncrypt.ToArray();
            }
            finally
            {
                if (encryptor != null) encryptor.Dispose();
                if (bwEncrypt != null) { bwEncrypt.Close(); bwEncrypt.Dispose(); }
                if (csStream != null)
                    csStream.Dispose();
                if (msEncrypt != null) msEncrypt.Dispose();
            }
        }

        /// <summary>
        /// Same result as EncryptByteArray, with the arguments in the opposite order.
        /// </summary>
        public static byte[] EncryptData(byte[] dataToEncrypt, SymmetricAlgorithm aesAlg) => EncryptByteArray(dataToEncrypt, aesAlg);

        /// <summary>
        /// BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the ciphertext
        /// covers exactly the input.
        /// </summary>
        public static byte[] EncryptByteArray(byte[] dataToEncrypt, SymmetricAlgorithm aesAlg) => EncryptData(aesAlg, bw => bw.Write(dataToEncrypt));

        public static byte[] DecryptData(byte[] cipherText, SymmetricAlgorithm aesAlg)
        {
            // Writes the raw ciphertext bytes into the buffer that the decrypting overload reads
            // from.
            return DecryptData(aesAlg, bw => bw.Write(cipherText));
        }

        public static byte[] DecryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback encryptedDataWriteCallback)
        {
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            MemoryStream msCipherText = null;
            MemoryStream msGetPlainText = null;
            CryptoStream csData = null;
            ICryptoTransform decryptor = null;
            BinaryWriter bwDecrypt = null;
            try
            {
                decryptor =
                    aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                msCipherText =
                    new MemoryStream();

                bwDecrypt = new BinaryWriter(msCipherText);
                // The callback fills an in-memory ciphertext buffer first, and only then is that
                // buffer decrypted.
                encryptedDataWriteCallback(bwDecrypt);
                bwDecrypt.Flush();
                // Rewinds to the start so the CryptoStream reads the ciphertext from its first
                // byte.
                msCipherText.Position = 0;

                csData =
                    new CryptoStream(msCipherText, decryptor, CryptoStreamMode.Read);

                // A CryptoStream cannot seek, so ReadFully starts with its 32768-byte default and
                // grows from there.
                return new BinaryReader(csData).ReadFully();
            }
            finally
            {
                if (decryptor != null) decryptor.Dispose();

                if (bwDecrypt != null)
                {
                    bwDecrypt.Close();
                    bwDecrypt.Dispose();
                }

                if(csData != null)
                {
                    csData.Close();
                    csData.Dispose();
                }
                if(msCipherText != null)
                {
                    msCipherText.Close();
                    msCipherText.Dispose();
                }
            }
        }

        
        /// <summary>
        /// Reads until the reader returns 0 bytes and returns exactly the bytes read. Example with
        /// a non-seekable stream holding 40000 bytes: a 32768-byte buffer fills, ReadByte finds
        /// more, the buffer doubles to 65536 with that byte at index 32768, the remaining 7231
        /// bytes are read, and the result is trimmed to 40000. An empty stream gives an empty
        /// array.
        /// </summary>
        public static byte[] ReadFully(this BinaryReader reader, long initialLength = 0)
        {
            if (reader == null)            
                throw new ArgumentNullException("reader");
            

            if (initialLength < 1)
            {                
                if (reader.BaseStream != null && reader.BaseStream.CanSeek)
                {                   
                    // A seekable stream reports its full Length, so one read usually fills the
                    // buffer; a zero length falls back to 32768.
                    initialLength = reader.BaseStream.Length;
                    if (reader.BaseStream.Length < 1)                    
                        initialLength = 32768;
                    
                }
                else
                {                  
                    initialLength = 32768;
                }
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;
            int chunk;

            while ((chunk = reader.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;
                
                if (read == buffer.Length)
                {
                    // A one-byte probe tells "exactly full" apart from "more to come" without
                    // allocating a larger buffer first.
                    int nextByte = reader.ReadByte();
                    // End of stream?
                    if (nextByte == -1)
                    {
                        // The stream ended exactly at the buffer size, so the buffer is returned
                        // as it is, without a trimming copy.
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }

            // Copies only the filled part, dropping the unused tail left by doubling.
            byte[] result = new byte[read];
            Array.Copy(buffer, result, read);
            // Buffer is now too big. Shrink it.
            return result;
        }


        /// <summary>
        /// Appends 0x80 and then zeros until the length is a multiple of 16. Example: 20 bytes
        /// become 32, with 0x80 at index 20 and zeros at 21 to 31; 16 bytes become 32; 15 bytes
        /// become 16 with only the 0x80. Null or empty input is returned unchanged.
        /// </summary>
        public static byte[] AddISO7816d4Padding(byte[] input)
        {
            if (input == null || input.Length == 0) return input;
            int firstPaddingPos = input.Length + 1;
            int paddingLength = 0;
            while ((firstPaddingPos + paddingLength) % 16 != 0) paddingLength++;
            // Array.Resize allocates a new array here, since the size always grows, so the
            // caller's array is not modified.
            Array.Resize(ref input, firstPaddingPos + paddingLength);
            input[firstPaddingPos - 1] = 128;
            for (int pc = 0; pc < paddingLength; pc++)
            {
                input[firstPaddingPos + pc] = 0x0;
            }
            return input;
        }



        #endregion
    }
}

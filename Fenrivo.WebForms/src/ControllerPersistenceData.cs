using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using FENDANIA;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Represents permanently data pertaining to a controller
    /// </summary>
    public class ControllerPersistenceData
    {
        /// <summary>
        /// Stored in UTC by the callers and compared with DateTime.UtcNow to decide expiry.
        /// </summary>
        [XmlElement]
        public DateTime LastAccess { get; set; }

        [XmlElement]
        public string SessionTicket { get; set; }

        [XmlElement]
        public string SessionUserName { get; set; }

        [XmlElement]
        public string SessionPassword { get; set; }
        /// <summary>
        /// Serialized SAML2 token from NIA authentication
        /// </summary>
        [XmlElement]
        public string NiaSaml2Token { get; set; }

        /// <summary>
        /// Session index for SAML2 authentication
        /// </summary>
        [XmlElement]
        public string NiaSessionIndex { get; set; }

        /// <summary>
        /// Personal ID extracted from NIA authentication
        /// </summary>
        [XmlElement]
        public string NiaPersonalId { get; set; }

        /// <summary>
        /// Serialized ActAs token for delegation contexts
        /// </summary>
        [XmlElement]
        public string ActAsToken { get; set; }

        [XmlElement]
        public global::FENDANIA.Configuration SessionConfiguration { get; set; }

        /// <summary>
        /// Loads the persistence data of a controller from the specified file, optionally decrypting it with the ICryptoTransform
        /// </summary>
        public static ControllerPersistenceData LoadFromFile(string fileName, ICryptoTransform decryptor)
        {
            ControllerPersistenceData ret;
            XmlSerializer xs = new XmlSerializer(typeof(ControllerPersistenceData));
            using (FileStream fs = File.OpenRead(fileName))
            {
                // A freshly opened stream is already at position 0; the seek changes nothing.
                fs.Seek(0, SeekOrigin.Begin);
                if (decryptor != null)
                {                    
                    // The decryptor may be the one the requests share: one at a time uses it.
                    lock (decryptor)
                    using (var cs = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                    {
                        using (var sr = new StreamReader(cs, System.Text.Encoding.UTF8))
                        {
                            // The as cast yields null only if the root deserializes to another
                            // type; malformed XML throws instead.
                            ret = xs.Deserialize(sr) as ControllerPersistenceData;
                        }
                    }
                }
                else
                {
                    using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        ret = xs.Deserialize(sr) as ControllerPersistenceData;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Saves the current instance of ControllerPersistenceData to the specified file, optionally encrypting it with the passed ICryptoTransform
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="encryptor"></param>
        public void SaveToFile(string fileName, ICryptoTransform encryptor)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ControllerPersistenceData));
            using (FileStream fs = File.Create(fileName))
            {
                if (encryptor != null)
                {
                    // The encryptor may be the one the requests share: one at a time uses it.
                    lock (encryptor)
                    using (var cs = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                    {
                        using (var sw = new StreamWriter(cs, System.Text.Encoding.UTF8))
                        {
                            // The XmlWriter is not disposed explicitly; its content reaches the
                            // file when the StreamWriter is flushed on disposal.
                            var wr = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true });
                            xs.Serialize(wr, this);
                        }
                    }
                }
                else
                {
                    using (var sw = new StreamWriter(fs, System.Text.Encoding.UTF8))
                    {
                        var wr = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true });
                        xs.Serialize(wr, this);
                    }
                }
            }
        }
    }
}

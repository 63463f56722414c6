/*
 * Builds XML records of signed data and checks RSA signatures. Both record builders create a
 * SignedData element stamped with the local time. They strip one pair of surrounding double quotes
 * from the file name and serialize through Utf8StringWriter, so the XML declaration names UTF-8.
 * The NIA variant drops the Signature and PublicCert elements. In their place it adds a Nia block
 * of identity-check fields and, when present, the authenticated user's attributes. VerifySignature
 * hashes with SHA-256, and the GetHash extensions do too unless another algorithm is passed.
 */
using Dingo.Authentication.Nia;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Fenrivo.WebForms
{
    public static class DataSignature
    {
        public static string GetSignedDataString(GetData.SignatureDto dto)
        {
            var signedData = new XElement("SignedData",
                new XAttribute("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            var fileName = dto.fileName;
            // Quotes are removed only when both ends carry one, so a name sent as "report.pdf"
            // with its quotes is stored as report.pdf, while a lone leading quote is kept.
            if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith("\"") && fileName.EndsWith("\""))
                fileName = fileName.Substring(1, fileName.Length - 2);
            signedData.Add(new XElement("Data", dto.data));
            signedData.Add(new XElement("FileName", fileName));
            signedData.Add(new XElement("Hash", dto.hash));
            signedData.Add(new XElement("Signature", dto.signature));
            signedData.Add(new XElement("PublicCert", dto.publicCert));
            string str;
            using (var writer = new Utf8StringWriter())
            {
                signedData.Save(writer);
                str = writer.ToString();
            }

            return str;
        }

        public static string GetSignedDataStringNia(GetData.NiaSignatureDto dto, NiaAuthResult auth)
        {
            var signedData = new XElement("SignedData",
                new XAttribute("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            var fileName = dto.fileName;
            if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith("\"") && fileName.EndsWith("\""))
                fileName = fileName.Substring(1, fileName.Length - 2);
            signedData.Add(new XElement("Data", dto.data));
            signedData.Add(new XElement("FileName", fileName));
            signedData.Add(new XElement("Hash", dto.hash));

            var sn = new XElement("Nia");
            sn.Add(new XElement("Status", dto.nia.status));
            sn.Add(new XElement("Detail", dto.nia.detail));
            sn.Add(new XElement("IdUkonu", dto.nia.idUkonu));
            sn.Add(new XElement("SePP", dto.nia.sePP));
            sn.Add(new XElement("LoA", dto.nia.loA));
            sn.Add(new XElement("Cas", dto.nia.cas));
            if (auth?.Attributes != null)
            {
                var su = new XElement("User");
                // Each attribute becomes a child element named after attr.name, so names must be
                // valid XML names or the XElement constructor throws; several values are joined
                // with commas, e.g. a and b give a,b.
                foreach (var attr in auth.Attributes)
                {
                    su.Add(new XElement(attr.name, string.Join(",", attr.values)));
                }

                sn.Add(su);
            }

            signedData.Add(sn);

            string str;
            using (var writer = new Utf8StringWriter())
            {
                signedData.Save(writer);
                str = writer.ToString();
            }

            return str;
        }

        public static bool VerifySignature(byte[] data, byte[] signature, byte[] certificate)
        {
            // Hashes data with SHA-256 and checks the signature as PKCS#1 v1.5 against the
            // certificate's public key, so the certificate must carry an RSA key and the signature
            // must cover a SHA-256 digest of the same bytes.
            var cert = new X509Certificate2(certificate);
            var sha256 = new SHA256Managed();
            var hash = sha256.ComputeHash(data);
            var publicKey = cert.PublicKey.Key;
            var rsaDeformatter = new RSAPKCS1SignatureDeformatter(publicKey);
            rsaDeformatter.SetHashAlgorithm("SHA256");
            return rsaDeformatter.VerifySignature(hash, signature);
        }

        public static byte[] GetHash(this string data, HashAlgorithm hashAlgorithm = null)
        {
            return GetHash(System.Text.Encoding.UTF8.GetBytes(data), hashAlgorithm);
        }

        public static byte[] GetHash(this byte[] data, HashAlgorithm hashAlgorithm = null)
        {
            // A null algorithm falls back to SHA-256; the string overload encodes UTF-8 first, so
            // "abc" hashes three bytes into a 32-byte digest.
            return (hashAlgorithm ?? new SHA256Managed()).ComputeHash(data);
        }
    }

    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// StringWriter reports UTF-16 by default, which XElement.Save writes into the XML
        /// declaration; this override makes the declaration say UTF-8.
        /// </summary>
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}

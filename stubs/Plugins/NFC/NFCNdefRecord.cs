/*
 * Stands in for Plugin.NFC's NFCNdefRecord and NFCNdefTypeFormat (package Plugin.NFC, not served
 * here). The phone UI's EditDataContext writes a Mime "text/plain" record and reads the payload
 * back. The enum values are the NDEF type name formats (TNF).
 */
namespace Plugin.NFC
{
    /// <summary>
    /// One record of an NDEF message.
    /// </summary>
    public class NFCNdefRecord
    {
        /// <summary>How <see cref="MimeType"/> and <see cref="Payload"/> are to be read.</summary>
        public NFCNdefTypeFormat TypeFormat { get; set; }

        /// <summary>The MIME type of a <see cref="NFCNdefTypeFormat.Mime"/> record, e.g. "text/plain".</summary>
        public string MimeType { get; set; }

        /// <summary>The record's content.</summary>
        public byte[] Payload { get; set; }
    }

    /// <summary>
    /// NDEF type name format of a record.
    /// </summary>
    public enum NFCNdefTypeFormat
    {
        /// <summary>No type and no payload.</summary>
        Empty = 0,

        /// <summary>An NFC Forum well-known type (text, URI, …).</summary>
        WellKnown = 1,

        /// <summary>A MIME media type.</summary>
        Mime = 2,

        /// <summary>An absolute URI.</summary>
        Uri = 3,

        /// <summary>An NFC Forum external type.</summary>
        External = 4,

        /// <summary>Unknown type.</summary>
        Unknown = 5,

        /// <summary>A chunk continuing the previous record.</summary>
        Unchanged = 6,

        /// <summary>Reserved.</summary>
        Reserved = 7
    }
}

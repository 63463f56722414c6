/*
 * Stands in for Plugin.NFC's ITagInfo (package Plugin.NFC, not served here): a tag near the phone
 * and its NDEF records. The phone UI reads Records[0].Payload (EditDataContext) and sets Records
 * before publishing (NFCManager).
 */
namespace Plugin.NFC
{
    /// <summary>
    /// An NFC tag and its NDEF message.
    /// </summary>
    public interface ITagInfo
    {
        /// <summary>
        /// The tag's records; set them before <see cref="INFC.PublishMessage"/> to write them.
        /// </summary>
        NFCNdefRecord[] Records { get; set; }
    }
}

/*
 * Stands in for Plugin.NFC's entry point CrossNFC (package Plugin.NFC, not served here). 002's
 * NFCManager checks IsSupported and works through Current. The phone of this project always has
 * NFC, switched on and able to write.
 */
namespace Plugin.NFC
{
    /// <summary>
    /// Access to the phone's NFC.
    /// </summary>
    public static class CrossNFC
    {
        static readonly INFC current = new PhoneNfc();

        /// <summary>
        /// Whether NFC can be used on this platform.
        /// </summary>
        public static bool IsSupported => true;

        /// <summary>
        /// The phone's NFC.
        /// </summary>
        public static INFC Current => current;
    }
}

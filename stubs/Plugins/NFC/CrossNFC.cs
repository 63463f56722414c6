/*
 * Stands in for Plugin.NFC's entry point CrossNFC (package Plugin.NFC, not served here). The phone
 * UI's NFCManager checks IsSupported and works through Current. The phone of this project always
 * has NFC, switched on and able to write. As on Android, Current cannot be used before the activity
 * called CrossNFC.Init(this) in its OnCreate; Init, OnResume and OnNewIntent, which take Android's
 * types, are added to this class by the phone stand-in (stubs/Android/Libraries/Plugins.cs).
 */
using System;

namespace Plugin.NFC
{
    /// <summary>
    /// Access to the phone's NFC.
    /// </summary>
    public static class CrossNFC
    {
        static INFC current;

        /// <summary>
        /// Whether NFC can be used on this platform.
        /// </summary>
        public static bool IsSupported => true;

        /// <summary>
        /// The phone's NFC; throws before the activity called Init.
        /// </summary>
        public static INFC Current => current ?? throw new InvalidOperationException("Plugin.NFC: call CrossNFC.Init(this) in the activity's OnCreate first.");

        /// <summary>
        /// Makes <see cref="Current"/> usable (for the Android half's Init).
        /// </summary>
        internal static void Initialize()
        {
            current = current ?? new PhoneNfc();
        }
    }
}

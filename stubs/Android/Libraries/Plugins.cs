/*
 * Stands in for the Android halves of the plugins MainActivity starts: Xamarin.Essentials.Platform
 * (Init and OnRequestPermissionsResult; it keeps the activity), App Center (retired as a service:
 * Start only records the secret and services), Plugin.CurrentActivity (keeps the activity),
 * ZXing.Net.Mobile.Forms' Android renderer (Init does nothing) and Plugin.NFC's CrossNFC.Init,
 * OnResume and OnNewIntent (a tag comes to the activity as an intent and is passed on to the
 * plugin).
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Xamarin.Essentials on Android.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// The activity Essentials was set up with, or null.
        /// </summary>
        public static Activity CurrentActivity { get; private set; }

        /// <summary>
        /// Sets Essentials up for an activity.
        /// </summary>
        /// <param name="activity">The activity.</param>
        /// <param name="bundle">Its saved state.</param>
        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>
        /// Passes the answer to a permission request on to Essentials (no request is ever
        /// pending on the stand-in phone).
        /// </summary>
        /// <param name="requestCode">The request code.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="grantResults">The answers.</param>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Microsoft.AppCenter
{
    /// <summary>
    /// Microsoft App Center (retired): crash and usage reporting.
    /// </summary>
    public static class AppCenter
    {
        static readonly List<Type> services = new List<Type>();

        /// <summary>
        /// Whether <see cref="Start"/> was called.
        /// </summary>
        public static bool Configured { get; private set; }

        /// <summary>
        /// Records the app's secret and the services asked for; nothing is reported.
        /// </summary>
        /// <param name="appSecret">The app's secret.</param>
        /// <param name="services">The services, e.g. typeof(Analytics).</param>
        public static void Start(string appSecret, params Type[] services)
        {
            lock (AppCenter.services)
            {
                AppCenter.services.AddRange(services ?? Type.EmptyTypes);
            }
            Configured = true;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>
    /// App Center's usage reporting.
    /// </summary>
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// App Center's crash reporting.
    /// </summary>
    public static class Crashes
    {
    }
}

namespace Plugin.CurrentActivity
{
    /// <summary>
    /// Keeps the activity in the foreground.
    /// </summary>
    public interface ICurrentActivity
    {
        /// <summary>
        /// The activity in the foreground.
        /// </summary>
        Activity Activity { get; set; }
    }

    /// <summary>
    /// The current activity plugin.
    /// </summary>
    public static class CrossCurrentActivity
    {
        /// <summary>
        /// The plugin.
        /// </summary>
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        sealed class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    /// <summary>
    /// The Android renderer of ZXing.Net.Mobile.Forms' scanner view.
    /// </summary>
    public class ZXingScannerViewRenderer
    {
        ZXingScannerViewRenderer()
        {
        }

        /// <summary>
        /// Keeps the renderer from being linked away; does nothing here.
        /// </summary>
        public static void Init()
        {
        }
    }
}

namespace Plugin.NFC
{
    /// <summary>
    /// The Android members of Plugin.NFC's CrossNFC that MainActivity calls. The netstandard
    /// stand-in (stubs/Plugins) cannot name Android's types, so they are added to its CrossNFC here.
    /// </summary>
    public static class CrossNFCAndroid
    {
        extension(CrossNFC)
        {
            /// <summary>
            /// Sets the plugin up for the activity (in its OnCreate); CrossNFC.Current can be used
            /// from then on.
            /// </summary>
            /// <param name="activity">The activity.</param>
            public static void Init(Activity activity)
            {
                CrossNFC.Initialize();
            }

            /// <summary>
            /// Called from the activity's OnResume.
            /// </summary>
            public static void OnResume()
            {
                ((PhoneNfc)CrossNFC.Current).HandleOnResume();
            }

            /// <summary>
            /// Called from the activity's OnNewIntent: a tag found comes in an NDEF_DISCOVERED
            /// intent; other intents are not the plugin's.
            /// </summary>
            /// <param name="intent">The new intent.</param>
            public static void OnNewIntent(Android.Content.Intent intent)
            {
                if (intent?.Action == Android.Nfc.NfcAdapter.ActionNdefDiscovered)
                {
                    ((PhoneNfc)CrossNFC.Current).HandleNewIntent(intent.GetStringExtra(Android.Nfc.NfcAdapter.ExtraTag));
                }
            }
        }
    }
}

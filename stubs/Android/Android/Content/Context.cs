/*
 * Stands in for Android.Content.Context and ContextWrapper of Mono.Android: the app's view of the
 * phone. The Android head starts other apps' activities through it (dial, SMS, e-mail, maps,
 * calendar, share choosers), asks for system services (clipboard, power, notifications), reads the
 * package manager, package name, resources and external cache folder. There is one phone: the
 * system services, package manager and resources are shared by every context, as on a device.
 * Starting an activity tells the host what was started through Stubs.Phone.Show.
 */
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Stubs;

namespace Android.Content
{
    /// <summary>
    /// What the app knows of its surroundings on the phone.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        /// <summary>
        /// The name of the clipboard service (<see cref="ClipboardManager"/>).
        /// </summary>
        public const string ClipboardService = "clipboard";

        /// <summary>
        /// The name of the power service (<see cref="Android.OS.PowerManager"/>).
        /// </summary>
        public const string PowerService = "power";

        /// <summary>
        /// The name of the notification service (<see cref="NotificationManager"/>).
        /// </summary>
        public const string NotificationService = "notification";

        static readonly PackageManager packageManager = new PackageManager();
        static readonly Resources resources = new Resources();
        static readonly ClipboardManager clipboardManager = new ClipboardManager();
        static readonly PowerManager powerManager = new PowerManager();
        static readonly NotificationManager notificationManager = new NotificationManager();

        /// <summary>
        /// The phone's package manager.
        /// </summary>
        public virtual PackageManager PackageManager => packageManager;

        /// <summary>
        /// The app's package name, "cz.fenrivo.QI".
        /// </summary>
        public virtual string PackageName => "cz.fenrivo.QI";

        /// <summary>
        /// The app's resources.
        /// </summary>
        public virtual Resources Resources => resources;

        /// <summary>
        /// The app's cache folder on external storage: Android/data/PACKAGE/cache under the
        /// phone's storage ($HOME), created when first asked for.
        /// </summary>
        public virtual Java.IO.File ExternalCacheDir
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Android", "data", PackageName, "cache");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        /// <summary>
        /// Starts another activity. The host is told through <see cref="Phone.Show"/>:
        /// "start activity " and the intent as text, or "chooser: " and the offered intent for an
        /// intent made by <see cref="Intent.CreateChooser"/>.
        /// </summary>
        /// <param name="intent">What to start.</param>
        public virtual void StartActivity(Intent intent)
        {
            if (intent == null)
            {
                throw new ArgumentNullException(nameof(intent));
            }

            if (intent.IsChooser)
            {
                Phone.Show(intent.ToString());
            }
            else
            {
                Phone.Show("start activity " + intent);
            }
        }

        /// <summary>
        /// A system service by name: <see cref="ClipboardService"/>, <see cref="PowerService"/>
        /// or <see cref="NotificationService"/>; null for any other name.
        /// </summary>
        /// <param name="name">The service's name.</param>
        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case ClipboardService:
                    return clipboardManager;
                case PowerService:
                    return powerManager;
                case NotificationService:
                    return notificationManager;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A context that is the app's own (the base of activities and services).
    /// </summary>
    public class ContextWrapper : Context
    {
    }
}

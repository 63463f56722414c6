/*
 * Stands in for the Android.OS part of Mono.Android that the Android head uses: Bundle (saved
 * state, always empty here), IBinder (a service's interface), IParcelable (what an intent extra may
 * carry), Build.VERSION.SdkInt (the phone runs API 33, Android 13) and PowerManager with its wake
 * locks, which tell the host "wake lock acquired" and "wake lock released".
 */
using System;
using Stubs;

namespace Android.OS
{
    /// <summary>
    /// State saved between two instances of an activity.
    /// </summary>
    public class Bundle : Java.Lang.Object
    {
    }

    /// <summary>
    /// The interface a bound service gives its clients.
    /// </summary>
    public interface IBinder
    {
    }

    /// <summary>
    /// Something an intent can carry as an extra.
    /// </summary>
    public interface IParcelable
    {
    }

    /// <summary>
    /// What the phone is.
    /// </summary>
    public static class Build
    {
        /// <summary>
        /// The phone's Android version.
        /// </summary>
        public static class VERSION
        {
            /// <summary>
            /// The API level: 33 (Android 13).
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    /// <summary>
    /// Android API levels.
    /// </summary>
    public enum BuildVersionCodes
    {
        /// <summary>Android 5.0.</summary>
        Lollipop = 21,

        /// <summary>Android 8.0.</summary>
        O = 26,

        /// <summary>Android 12.</summary>
        S = 31,

        /// <summary>Android 13.</summary>
        Tiramisu = 33,
    }

    /// <summary>
    /// The phone's power state (the <c>Context.PowerService</c> system service).
    /// </summary>
    public class PowerManager : Java.Lang.Object
    {
        internal PowerManager()
        {
        }

        /// <summary>
        /// A new wake lock (not yet acquired).
        /// </summary>
        /// <param name="levelAndFlags">What it keeps on.</param>
        /// <param name="tag">Its name, for debugging.</param>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            return new WakeLock(levelAndFlags, tag);
        }

        /// <summary>
        /// Keeps the phone (or its screen) on while held.
        /// </summary>
        public class WakeLock : Java.Lang.Object
        {
            internal WakeLock(WakeLockFlags flags, string tag)
            {
                Flags = flags;
                Tag = tag;
            }

            /// <summary>What it keeps on.</summary>
            public WakeLockFlags Flags { get; }

            /// <summary>Its name.</summary>
            public string Tag { get; }

            /// <summary>Whether it is held.</summary>
            public bool IsHeld { get; private set; }

            /// <summary>
            /// Takes the lock; the host is told "wake lock acquired".
            /// </summary>
            public void Acquire()
            {
                IsHeld = true;
                Phone.Show("wake lock acquired");
            }

            /// <summary>
            /// Lets the lock go; the host is told "wake lock released".
            /// </summary>
            public void Release()
            {
                IsHeld = false;
                Phone.Show("wake lock released");
            }
        }
    }

    /// <summary>
    /// What a wake lock keeps on.
    /// </summary>
    [Flags]
    public enum WakeLockFlags
    {
        /// <summary>The processor.</summary>
        Partial = 0x1,

        /// <summary>The processor and a dimmed screen.</summary>
        [Obsolete("deprecated")]
        ScreenDim = 0x6,

        /// <summary>The processor and a bright screen.</summary>
        [Obsolete("deprecated")]
        ScreenBright = 0xA,
    }
}

/*
 * Stands in for Android.Content.PM of Mono.Android: the package manager that the Android head asks
 * whether the phone has a camera or telephony (it has both), which activities handle an intent
 * (none are listed) and the app's version (1.0, code 1); and the enums the Android head puts in its
 * [Activity] attribute (ConfigChanges, LaunchMode) and receives with permission results
 * (Permission).
 */
using System;
using System.Collections.Generic;

namespace Android.Content.PM
{
    /// <summary>
    /// What the phone knows of its features and installed packages.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The feature name of a camera.</summary>
        public const string FeatureCamera = "android.hardware.camera";

        /// <summary>The feature name of telephony.</summary>
        public const string FeatureTelephony = "android.hardware.telephony";

        internal PackageManager()
        {
        }

        /// <summary>
        /// Whether the phone has a feature: true for <see cref="FeatureCamera"/> and
        /// <see cref="FeatureTelephony"/>, false otherwise.
        /// </summary>
        /// <param name="name">The feature name.</param>
        public bool HasSystemFeature(string name)
        {
            return name == FeatureCamera || name == FeatureTelephony;
        }

        /// <summary>
        /// The activities that handle an intent: none are listed (the phone still starts every
        /// intent).
        /// </summary>
        /// <param name="intent">The intent.</param>
        /// <param name="flags">What to include.</param>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            return new List<ResolveInfo>();
        }

        /// <summary>
        /// A package's information: version name "1.0", version code 1.
        /// </summary>
        /// <param name="packageName">The package.</param>
        /// <param name="flags">What to include.</param>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return new PackageInfo(packageName, "1.0", 1);
        }
    }

    /// <summary>
    /// A package's name and version.
    /// </summary>
    public class PackageInfo : Java.Lang.Object
    {
        readonly int versionCode;

        internal PackageInfo(string packageName, string versionName, int versionCode)
        {
            PackageName = packageName;
            VersionName = versionName;
            this.versionCode = versionCode;
        }

        /// <summary>The package name.</summary>
        public string PackageName { get; }

        /// <summary>The version shown to users.</summary>
        public string VersionName { get; }

        /// <summary>The internal version number.</summary>
        [Obsolete("deprecated")]
        public int VersionCode => versionCode;
    }

    /// <summary>
    /// An activity that handles an intent.
    /// </summary>
    public class ResolveInfo : Java.Lang.Object
    {
        internal ResolveInfo()
        {
        }

        /// <summary>The activity.</summary>
        public ActivityInfo ActivityInfo { get; internal set; }
    }

    /// <summary>
    /// An activity's package and class.
    /// </summary>
    public class ActivityInfo : Java.Lang.Object
    {
        internal ActivityInfo()
        {
        }

        /// <summary>The package.</summary>
        public string PackageName { get; internal set; }

        /// <summary>The class name.</summary>
        public string Name { get; internal set; }
    }

    /// <summary>
    /// What a package query includes.
    /// </summary>
    [Flags]
    public enum PackageInfoFlags
    {
        /// <summary>The package's activities.</summary>
        Activities = 0x1,

        /// <summary>The package's meta-data.</summary>
        MetaData = 0x80,
    }

    /// <summary>
    /// Configuration changes an activity handles itself.
    /// </summary>
    [Flags]
    public enum ConfigChanges
    {
        /// <summary>The screen orientation.</summary>
        Orientation = 0x80,

        /// <summary>The available screen size.</summary>
        ScreenSize = 0x400,
    }

    /// <summary>
    /// How an activity is launched.
    /// </summary>
    public enum LaunchMode
    {
        /// <summary>A new instance each time.</summary>
        Multiple = 0,

        /// <summary>Reuse the top instance.</summary>
        SingleTop = 1,

        /// <summary>One instance, as the root of its task.</summary>
        SingleTask = 2,

        /// <summary>One instance, alone in its task.</summary>
        SingleInstance = 3,
    }

    /// <summary>
    /// The result of a runtime permission request.
    /// </summary>
    public enum Permission
    {
        /// <summary>Denied.</summary>
        Denied = -1,

        /// <summary>Granted.</summary>
        Granted = 0,
    }
}

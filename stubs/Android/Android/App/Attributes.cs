/*
 * Stands in for the manifest attributes of Android.App in Mono.Android ([Activity], [IntentFilter],
 * [Service]): on a phone the build writes them into AndroidManifest.xml; here they are only kept on
 * the classes, where the host may read them.
 */
using System;
using Android.Content.PM;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Declares an activity in the manifest.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        /// <summary>The label shown to the user.</summary>
        public string Label { get; set; }

        /// <summary>Whether the launcher starts it.</summary>
        public bool MainLauncher { get; set; }

        /// <summary>The theme, e.g. "@style/MyTheme.Splash".</summary>
        public string Theme { get; set; }

        /// <summary>The configuration changes it handles itself.</summary>
        public ConfigChanges ConfigurationChanges { get; set; }

        /// <summary>How its window meets the soft keyboard.</summary>
        public SoftInput WindowSoftInputMode { get; set; }

        /// <summary>How it is launched.</summary>
        public LaunchMode LaunchMode { get; set; }
    }

    /// <summary>
    /// Declares the intents an activity handles (e.g. links to a web address).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        /// <summary>
        /// Declares a filter of some actions.
        /// </summary>
        /// <param name="actions">The actions.</param>
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        /// <summary>The actions.</summary>
        public string[] Actions { get; }

        /// <summary>The categories.</summary>
        public string[] Categories { get; set; }

        /// <summary>The data's scheme, e.g. "https".</summary>
        public string DataScheme { get; set; }

        /// <summary>The data's host.</summary>
        public string DataHost { get; set; }

        /// <summary>The start of the data's path.</summary>
        public string DataPathPrefix { get; set; }
    }

    /// <summary>
    /// Declares a service in the manifest.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
        /// <summary>Whether other apps may start it.</summary>
        public bool Exported { get; set; }
    }
}

/*
 * Stands in for Android.Content.Intent and ActivityFlags of Mono.Android: the description of
 * something to start (view a tel:/sms:/geo: address, send an e-mail or a share, insert a contact or
 * calendar event, open MainActivity from a notification). It keeps its action, type, data, package,
 * target class, flags and extras (in a dictionary), and writes them as one line of text, which the
 * phone shows the host when the intent is started. The host builds result intents with it too. The constants are compile-time constants, as
 * The Android head puts some of them in attribute arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// Something the app asks the phone to start.
    /// </summary>
    public class Intent : Java.Lang.Object
    {
        /// <summary>Edit the given data ("android.intent.action.EDIT").</summary>
        public const string ActionEdit = "android.intent.action.EDIT";

        /// <summary>Show the given data ("android.intent.action.VIEW").</summary>
        public const string ActionView = "android.intent.action.VIEW";

        /// <summary>Send data to someone ("android.intent.action.SEND").</summary>
        public const string ActionSend = "android.intent.action.SEND";

        /// <summary>Insert a new item ("android.intent.action.INSERT").</summary>
        public const string ActionInsert = "android.intent.action.INSERT";

        /// <summary>Let the user choose the app ("android.intent.action.CHOOSER").</summary>
        public const string ActionChooser = "android.intent.action.CHOOSER";

        /// <summary>The e-mail addresses of a send.</summary>
        public const string ExtraEmail = "android.intent.extra.EMAIL";

        /// <summary>The content URI of the data of a send.</summary>
        public const string ExtraStream = "android.intent.extra.STREAM";

        /// <summary>The subject of a send.</summary>
        public const string ExtraSubject = "android.intent.extra.SUBJECT";

        /// <summary>The text of a send.</summary>
        public const string ExtraText = "android.intent.extra.TEXT";

        /// <summary>The intent a chooser offers.</summary>
        public const string ExtraIntent = "android.intent.extra.INTENT";

        /// <summary>The title of a chooser.</summary>
        public const string ExtraTitle = "android.intent.extra.TITLE";

        /// <summary>The default category of an intent filter.</summary>
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        /// <summary>The category of an activity a browser may open.</summary>
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        /// <summary>
        /// An empty intent (e.g. the data of an activity's result).
        /// </summary>
        public Intent()
        {
        }

        /// <summary>
        /// An intent with an action.
        /// </summary>
        /// <param name="action">What to do, e.g. <see cref="ActionView"/>.</param>
        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// An intent with an action on some data.
        /// </summary>
        /// <param name="action">What to do.</param>
        /// <param name="uri">The data to do it on.</param>
        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// An intent that starts one of the app's own classes.
        /// </summary>
        /// <param name="packageContext">The app's context.</param>
        /// <param name="type">The activity or service class.</param>
        public Intent(Context packageContext, Type type)
        {
            Component = type?.FullName;
        }

        /// <summary>The action, or null.</summary>
        public string Action { get; }

        /// <summary>The data, or null.</summary>
        public Android.Net.Uri Data { get; private set; }

        /// <summary>The MIME type, or null.</summary>
        public string Type { get; private set; }

        /// <summary>The package that must handle the intent, or null.</summary>
        public string Package { get; private set; }

        /// <summary>The class the intent starts (full .NET name), or null.</summary>
        public string Component { get; }

        /// <summary>The flags added.</summary>
        public ActivityFlags Flags { get; private set; }

        internal bool IsChooser => Action == ActionChooser;

        /// <summary>
        /// Sets the MIME type. As on Android, this clears the data.
        /// </summary>
        /// <param name="type">The MIME type.</param>
        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        /// <summary>
        /// Sets the data. As on Android, this clears the MIME type.
        /// </summary>
        /// <param name="data">The data.</param>
        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        /// <summary>
        /// Limits the intent to one package.
        /// </summary>
        /// <param name="packageName">The package.</param>
        public Intent SetPackage(string packageName)
        {
            Package = packageName;
            return this;
        }

        /// <summary>
        /// Adds flags.
        /// </summary>
        /// <param name="flags">The flags to add.</param>
        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        /// <summary>Adds a text extra.</summary>
        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>Adds a boolean extra.</summary>
        public Intent PutExtra(string name, bool value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>Adds a number extra.</summary>
        public Intent PutExtra(string name, long value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>Adds a text array extra.</summary>
        public Intent PutExtra(string name, string[] value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>Adds a parcelable extra (a URI or an intent).</summary>
        public Intent PutExtra(string name, IParcelable value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>
        /// The text extra with a name, or null when there is none or it is not a text.
        /// </summary>
        /// <param name="name">The extra's name.</param>
        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out var value) ? value as string : null;
        }

        /// <summary>
        /// An intent that lets the user choose the app that handles <paramref name="target"/>.
        /// Started, it is shown to the host as "chooser: " and the offered intent.
        /// </summary>
        /// <param name="target">The intent offered.</param>
        /// <param name="title">The chooser's title, or null.</param>
        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.extras[ExtraIntent] = target;
            if (title != null)
            {
                chooser.extras[ExtraTitle] = title;
            }
            return chooser;
        }

        /// <summary>
        /// The intent as one line: the action, then type, data, package, class and flags where
        /// set, then the extras in braces. A chooser is "chooser: " and its title (in quotes) and
        /// offered intent.
        /// </summary>
        public override string ToString()
        {
            if (IsChooser)
            {
                var text = new StringBuilder("chooser: ");
                if (extras.TryGetValue(ExtraTitle, out var title))
                {
                    text.Append('"').Append(title).Append("\" ");
                }
                extras.TryGetValue(ExtraIntent, out var offered);
                text.Append(offered);
                return text.ToString();
            }

            var parts = new List<string>();
            if (Action != null)
            {
                parts.Add(Action);
            }
            if (Type != null)
            {
                parts.Add("type=" + Type);
            }
            if (Data != null)
            {
                parts.Add("data=" + Data);
            }
            if (Package != null)
            {
                parts.Add("package=" + Package);
            }
            if (Component != null)
            {
                parts.Add("class=" + Component);
            }
            if (Flags != 0)
            {
                parts.Add("flags=" + Flags);
            }
            if (extras.Count > 0)
            {
                parts.Add("{" + string.Join(", ", extras.Select(e => e.Key + "=" + Format(e.Value))) + "}");
            }
            return string.Join(" ", parts);
        }

        static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string[] texts:
                    return "[" + string.Join(", ", texts) + "]";
                case bool flag:
                    return flag ? "true" : "false";
                case IFormattable number:
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }

    /// <summary>
    /// Flags of an intent.
    /// </summary>
    [Flags]
    public enum ActivityFlags
    {
        /// <summary>The receiver may read the URIs of the intent.</summary>
        GrantReadUriPermission = 0x1,

        /// <summary>The receiver may write the URIs of the intent.</summary>
        GrantWriteUriPermission = 0x2,

        /// <summary>Start the activity in a new task.</summary>
        NewTask = 0x10000000,
    }

    /// <summary>
    /// Thrown when no app on the phone handles an intent. The stand-in phone handles every intent,
    /// so it is never thrown here.
    /// </summary>
    public class ActivityNotFoundException : Android.Util.AndroidRuntimeException
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        /// <param name="message">What was not found.</param>
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }
}

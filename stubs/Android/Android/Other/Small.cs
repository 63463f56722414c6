/*
 * Stands in for the small pieces of Mono.Android that the Android head names:
 * Android.Runtime.GeneratedEnum (marks a parameter bound from Java ints) and ResourceDesigner
 * (names the app's resource ids in Resource.designer.cs), Android.Text.InputTypes (the keyboard of
 * an edit field), Android.Webkit.MimeTypeMap (MIME types by file extension),
 * Android.Provider.MediaStore and Android.Util (only imported by the Android head), the framework's
 * resource ids Android.Resource.Color, and the names of the intent by which Android hands an NFC
 * tag to the activity (Android.Nfc).
 */
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    /// <summary>
    /// Marks a parameter or return value whose enum the binding generated from Java ints.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>
    /// Names an assembly's resource id class (Resource.designer.cs); the app's is marked
    /// IsApplication, and the app's resources are looked up by its ids.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        /// <param name="fullName">The full name of the resource id class.</param>
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        /// <summary>The full name of the resource id class.</summary>
        public string FullName { get; }

        /// <summary>Whether the ids are the app's.</summary>
        public bool IsApplication { get; set; }
    }
}

namespace Android.Text
{
    /// <summary>
    /// The kind of text an edit field takes, which picks the soft keyboard.
    /// </summary>
    [Flags]
    public enum InputTypes
    {
        /// <summary>No text.</summary>
        Null = 0,

        /// <summary>Plain text.</summary>
        ClassText = 0x1,

        /// <summary>A number.</summary>
        ClassNumber = 0x2,

        /// <summary>A phone number.</summary>
        ClassPhone = 0x3,

        /// <summary>A number that may be negative.</summary>
        NumberFlagSigned = 0x1000,

        /// <summary>A number that may have decimals.</summary>
        NumberFlagDecimal = 0x2000,
    }
}

namespace Android.Webkit
{
    /// <summary>
    /// MIME types by file extension.
    /// </summary>
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["vcf"] = "text/x-vcard",
            ["ics"] = "text/calendar",
            ["txt"] = "text/plain",
            ["html"] = "text/html",
            ["csv"] = "text/csv",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["png"] = "image/png",
            ["gif"] = "image/gif",
            ["pdf"] = "application/pdf",
            ["zip"] = "application/zip",
            ["mp4"] = "video/mp4",
        };

        MimeTypeMap()
        {
        }

        /// <summary>
        /// The map.
        /// </summary>
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>
        /// The MIME type of a file extension (without the dot), or null when unknown.
        /// </summary>
        /// <param name="extension">The extension, e.g. "vcf".</param>
        public string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && types.TryGetValue(extension, out var type) ? type : null;
        }
    }
}

namespace Android.Provider
{
    /// <summary>
    /// The phone's media store. The Android head only imports it.
    /// </summary>
    public sealed class MediaStore : Java.Lang.Object
    {
        MediaStore()
        {
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// The base of the Android runtime exceptions.
    /// </summary>
    public class AndroidRuntimeException : Java.Lang.Throwable
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        /// <param name="message">What went wrong.</param>
        public AndroidRuntimeException(string message) : base(message)
        {
        }
    }
}

namespace Android.Nfc
{
    /// <summary>
    /// The names of the intent that brings a tag to the activity in the foreground. The phone host
    /// puts the tag's name (what the stand-in's tags are known by) as the tag extra.
    /// </summary>
    public static class NfcAdapter
    {
        /// <summary>A tag with an NDEF message was found ("android.nfc.action.NDEF_DISCOVERED").</summary>
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";

        /// <summary>The tag found.</summary>
        public const string ExtraTag = "android.nfc.extra.TAG";
    }
}

namespace Android
{
    /// <summary>
    /// The framework's resource ids.
    /// </summary>
    public sealed class Resource
    {
        Resource()
        {
        }

        /// <summary>
        /// The framework's colour ids.
        /// </summary>
        public sealed class Color
        {
            /// <summary>Primary text on a light background.</summary>
            public const int PrimaryTextLight = 17170435;

            /// <summary>Secondary text on a light background.</summary>
            public const int SecondaryTextLight = 17170439;

            /// <summary>A dark background.</summary>
            public const int BackgroundDark = 17170446;

            Color()
            {
            }
        }
    }
}

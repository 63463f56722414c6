/*
 * Stands in for Android.Net.Uri of Mono.Android: the address an intent acts on (tel:, sms:, geo:,
 * content:, file: and the https links MainActivity receives). It keeps the text it was made from.
 */
namespace Android.Net
{
    /// <summary>
    /// An address, as text.
    /// </summary>
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// The address written in a text (not checked).
        /// </summary>
        /// <param name="uriString">The address.</param>
        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        /// <summary>
        /// The file: address of a file.
        /// </summary>
        /// <param name="file">The file.</param>
        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.Path);
        }

        /// <summary>
        /// The address as text.
        /// </summary>
        public override string ToString()
        {
            return text;
        }
    }
}

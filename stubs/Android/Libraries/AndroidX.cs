/*
 * Stands in for the AndroidX and Material classes the Android head uses: AppCompatActivity (the
 * base of FormsAppCompatActivity), FileProvider.GetUriForFile (the content: address of a shared
 * image) and Material's FloatingActionButton (an image view, drawn by the Android head's
 * CustomImageButtonRenderer).
 */
using Android.App;
using Android.Content;
using Android.Widget;

namespace AndroidX.AppCompat.App
{
    /// <summary>
    /// An activity with the AppCompat action bar.
    /// </summary>
    public class AppCompatActivity : Activity
    {
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>
    /// Gives other apps content: addresses of the app's files.
    /// </summary>
    public class FileProvider : Java.Lang.Object
    {
        FileProvider()
        {
        }

        /// <summary>
        /// The content: address of a file: "content://", the authority, "/root" and the file's
        /// full path (as a provider with a root path entry gives).
        /// </summary>
        /// <param name="context">The app's context.</param>
        /// <param name="authority">The provider's authority, e.g. "cz.fenrivo.QI.fileprovider".</param>
        /// <param name="file">The file.</param>
        public static global::Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var path = System.IO.Path.GetFullPath(file.Path).Replace('\\', '/');
            return global::Android.Net.Uri.Parse("content://" + authority + "/root" + (path.StartsWith("/") ? path : "/" + path));
        }
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    /// <summary>
    /// Material's round floating button with an icon.
    /// </summary>
    public class FloatingActionButton : ImageView
    {
        /// <summary>
        /// A button in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public FloatingActionButton(Context context) : base(context)
        {
        }
    }
}

/*
 * Stands in for Java.IO.File of Mono.Android: the Android head wraps a path in it to hand it to
 * FileProvider and Uri.FromFile, and reads ExternalCacheDir.Path. It is only a path; nothing is
 * opened.
 */
namespace Java.IO
{
    /// <summary>
    /// A file system path.
    /// </summary>
    public class File : Java.Lang.Object
    {
        /// <summary>
        /// Names the file at a path.
        /// </summary>
        /// <param name="path">The path, as given.</param>
        public File(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The path as given to the constructor.
        /// </summary>
        public string Path { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return Path;
        }
    }
}

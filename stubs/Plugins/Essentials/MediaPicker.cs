/*
 * Stands in for the pickers of Xamarin.Essentials (MediaPicker, FilePicker, FileResult); the served
 * 1.8.1 reference build throws off a phone. The phone UI's ImageDataContext and
 * AttachmentDataContext take photos, videos and files with them. There is no camera or gallery:
 * each picker asks the phone host (Stubs.Phone, kinds "photo", "video", "file", with a prompt
 * saying camera or gallery) and returns the answered file, or null when the host cancels or answers
 * nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Taking or picking photos and videos.
    /// </summary>
    public static class MediaPicker
    {
        /// <summary>
        /// Whether the phone can take photos and videos (the host plays the camera).
        /// </summary>
        public static bool IsCaptureSupported => true;

        /// <summary>Lets the user pick a photo from the gallery; null when cancelled.</summary>
        public static Task<FileResult> PickPhotoAsync()
        {
            return PhonePicker.PickAsync("photo", "Pick a photo from the gallery");
        }

        /// <summary>Lets the user take a photo with the camera; null when cancelled.</summary>
        public static Task<FileResult> CapturePhotoAsync()
        {
            return PhonePicker.PickAsync("photo", "Take a photo with the camera");
        }

        /// <summary>Lets the user pick a video from the gallery; null when cancelled.</summary>
        public static Task<FileResult> PickVideoAsync()
        {
            return PhonePicker.PickAsync("video", "Pick a video from the gallery");
        }

        /// <summary>Lets the user record a video with the camera; null when cancelled.</summary>
        public static Task<FileResult> CaptureVideoAsync()
        {
            return PhonePicker.PickAsync("video", "Record a video with the camera");
        }
    }

    /// <summary>
    /// Picking a file.
    /// </summary>
    public static class FilePicker
    {
        /// <summary>Lets the user pick a file; null when cancelled.</summary>
        public static Task<FileResult> PickAsync()
        {
            return PhonePicker.PickAsync("file", "Pick a file");
        }
    }

    /// <summary>
    /// A file the user picked or took.
    /// </summary>
    public class FileResult
    {
        /// <summary>
        /// Describes a file.
        /// </summary>
        /// <param name="fullPath">Its path; a relative path is taken from the current folder.</param>
        public FileResult(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                throw new ArgumentException("A path is needed.", nameof(fullPath));
            }
            FullPath = Path.GetFullPath(fullPath);
            FileName = Path.GetFileName(FullPath);
            ContentType = ContentTypeOf(FileName);
        }

        /// <summary>The file's full path.</summary>
        public string FullPath { get; }

        /// <summary>The file's name with its extension.</summary>
        public string FileName { get; }

        /// <summary>The MIME type guessed from the extension.</summary>
        public string ContentType { get; }

        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(FullPath));
        }

        static string ContentTypeOf(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                case ".webp":
                    return "image/webp";
                case ".heic":
                    return "image/heic";
                case ".mp4":
                    return "video/mp4";
                case ".mov":
                    return "video/quicktime";
                case ".3gp":
                    return "video/3gpp";
                case ".pdf":
                    return "application/pdf";
                case ".txt":
                    return "text/plain";
                default:
                    return "application/octet-stream";
            }
        }
    }

    /// <summary>
    /// The question every picker puts to the phone host.
    /// </summary>
    internal static class PhonePicker
    {
        /// <summary>
        /// Asks the host for a file path; null when it cancels or answers nothing.
        /// </summary>
        public static async Task<FileResult> PickAsync(string kind, string prompt)
        {
            string path = await Phone.Ask(kind, prompt);
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            return new FileResult(path.Trim());
        }
    }
}

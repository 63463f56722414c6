/*
 * Shares an image, a link or text through the system share chooser. For an image, it copies the
 * caller's stream into a randomly named .jpg file in the external cache folder, exposes that file
 * through a FileProvider content URI and grants the receiving app read access. The text paths
 * place the content in the subject and text extras. If no app can take the intent, the
 * ActivityNotFoundException is caught and only printed.
 */
using System.IO;
using Android.App;
using Android.Content;
using CorePCL;
using Xamarin.Forms;
using static Android.Provider.MediaStore;
using System;

namespace Core.Android
{
    public class PhotoShareService : IShareService
    {
        public PhotoShareService()
        {
        }

        void IShareService.ShareImageStream(Stream s, string title, string description)
        {
            var context = Forms.Context;

            // GetRandomFileName gives each share a fresh file name, so successive shares do not
            // overwrite each other.
            var filePath = Path.Combine(Forms.Context.ExternalCacheDir.Path, Path.GetRandomFileName() + ".jpg");
            using (Stream outputStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // Copies from the stream's current position to its end. The caller keeps
                // ownership, and the input stream is not disposed here.
                s.CopyTo(outputStream);
            }

            // The authority must match a FileProvider declared for the app; otherwise
            // GetUriForFile throws.
            var imageUri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                Forms.Context,
                "cz.fenrivo.QI.fileprovider",
                new Java.IO.File(filePath)
            );

            var intent = new Intent(Intent.ActionSend);
            intent.SetType("image/jpg");
            intent.PutExtra(Intent.ExtraStream, imageUri);
            // Without this flag, the receiving app could not open the content URI.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.PutExtra(Intent.ExtraSubject, title);
            intent.PutExtra(Intent.ExtraText, description);

            try
            {
                context.StartActivity(Intent.CreateChooser(intent, (string)null));
            }
            catch (ActivityNotFoundException ex)
            {
                ex.PrintStackTrace();
            }
        }

        public void ShareLink(string caption, string uri)
        {
            var context = Forms.Context;

            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            intent.PutExtra(Intent.ExtraSubject, caption);
            intent.PutExtra(Intent.ExtraText, uri);

            try
            {
                context.StartActivity(Intent.CreateChooser(intent, (string)null));
            }
            catch (ActivityNotFoundException ex)
            {
                ex.PrintStackTrace();
            }
        }

        public void ShareText(string caption, string text)
        {
            var context = Forms.Context;

            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            intent.PutExtra(Intent.ExtraSubject, caption);
            intent.PutExtra(Intent.ExtraText, text);

            try
            {
                context.StartActivity(Intent.CreateChooser(intent, (string)null));
            }
            catch (ActivityNotFoundException ex)
            {
                ex.PrintStackTrace();
            }
        }
    }
}

using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Webkit;
using Core.Android;

namespace FENDANIA.Android
{
    /// <summary>
    /// Prints a file by handing it to the app the user chooses for printing.
    /// </summary>
    public class PrintingService : IPrintingService
    {
        public Task PrintFile(string fullPath)
        {
            var activity = CoreActivity.Instance;
            var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(activity, activity.PackageName + ".fileprovider", new Java.IO.File(fullPath));
            var intent = new Intent(Intent.ActionSend);
            intent.SetType(MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(fullPath).TrimStart('.')) ?? "application/octet-stream");
            intent.PutExtra(Intent.ExtraStream, uri);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            activity.StartActivity(Intent.CreateChooser(intent, Path.GetFileName(fullPath)));
            return Task.CompletedTask;
        }
    }
}

/*
 * Uploads the attachments stored on the device in one pass and counts those still waiting. Refresh
 * reads the count on construction and after each run. UploadCommand walks the list, deletes only
 * the ones that uploaded, and raises notices for the properties the page shows.
 */
using System.IO;
using System.Text;
using Xamarin.Forms;

namespace FENDANIA
{
    /// <summary>
    /// Backs the Upload attachments page: uploads the attachments kept on the device one by one,
    /// deleting each uploaded one, with progress and a line of log per attachment.
    /// </summary>
    public class UploadAttachmentsDataContext : Core.PCL.DataContext
    {
        readonly AttachmentManager attachmentManager = ((App)Application.Current).QISession.AttachmentManager;
        readonly StringBuilder log = new StringBuilder();
        int waiting;

        public UploadAttachmentsDataContext()
        {
            Refresh();
        }

        async void Refresh()
        {
            // The constructor does not await this, so the status reads 0 until GetAttachments
            // returns.
            waiting = (await attachmentManager.GetAttachments()).Count;
            OnPropertyChanged(nameof(AttachmentsStatus));
        }

        public string AttachmentsStatus => waiting.ToString();

        public double Progress { get; private set; }

        public bool Uploading { get; private set; }

        public string UploadLog => log.ToString();

        public Command UploadCommand => new Command(async () =>
        {
            Uploading = true;
            OnPropertyChanged(nameof(Uploading));
            var attachments = await attachmentManager.GetAttachments();
            for (int i = 0; i < attachments.Count; i++)
            {
                // The key is the file name part of each listed entry.
                var key = Path.GetFileName(attachments[i]);
                bool uploaded = await attachmentManager.UploadAttachment(key);
                if (uploaded)
                {
                    await attachmentManager.DeleteAttachment(key);
                }
                log.AppendLine(key + ": " + (uploaded ? "OK" : "failed"));
                // A fraction of the list: with 4 attachments it reads 0.25, 0.5, 0.75 and then 1.
                // With none, the loop never runs and Progress keeps its old value.
                Progress = (i + 1) / (double)attachments.Count;
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(UploadLog));
            }
            Uploading = false;
            OnPropertyChanged(nameof(Uploading));
            // Failed attachments were not deleted, so they count again here.
            Refresh();
        });
    }
}

/*
 * Copies and reads plain text through the system clipboard, fetching the clipboard manager from
 * Forms.Context on each call.
 */
using System.Threading.Tasks;
using Android.Content;
using CorePCL;
using Xamarin.Forms;

namespace Core.Android
{
	public class ClipboardService : IClipboard
    {
        public ClipboardService()
        {
        }

        public void CopyToClipboard(string text)
        {
            var clipboardManager = (ClipboardManager)Forms.Context.GetSystemService(Context.ClipboardService);
            ClipData clip = ClipData.NewPlainText("text", text);
            clipboardManager.PrimaryClip = clip;
        }

        /// <summary>
        /// Runs synchronously despite returning a Task. It returns null when there is no clip or
        /// the clip has no items; otherwise it returns the first item coerced to text, so a URI or
        /// intent item comes back in text form.
        /// </summary>
        public async Task<string> PasteFromClipboard()
        {
            var clipboardManager = (ClipboardManager)Forms.Context.GetSystemService(Context.ClipboardService);
            if (clipboardManager.HasPrimaryClip && clipboardManager.PrimaryClip.ItemCount > 0)
                return clipboardManager.PrimaryClip.GetItemAt(0).CoerceToText(Forms.Context);
            else
                return null;
        }
    }
}

/*
 * Contract for sharing an image stream, a link or text, each with a title or caption.
 */
using System.IO;

namespace CorePCL
{
    public interface IShareService
    {
        void ShareImageStream(Stream s, string title, string description);
        void ShareLink(string caption, string uri);
        void ShareText(string caption, string text);
    }
}

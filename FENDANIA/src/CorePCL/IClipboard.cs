/*
 * Contract for copying text out and reading it back asynchronously.
 */
using System.Threading.Tasks;

namespace CorePCL
{
    public interface IClipboard
    {
        void CopyToClipboard(string text);
        Task<string> PasteFromClipboard();
    }
}

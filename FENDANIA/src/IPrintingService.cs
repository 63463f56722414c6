/*
 * Contract for printing a file, given its full path, asynchronously.
 */
using System.Threading.Tasks;

namespace FENDANIA
{
    public interface IPrintingService
    {
        Task PrintFile(string fullPath);
    }
}

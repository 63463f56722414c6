using System.IO;
using System.Threading.Tasks;

namespace CorePCL
{
    /// <summary>
    /// Private file storage of the application. Paths are relative to the storage root and may
    /// contain folders; the platform creates the folders on Create.
    /// </summary>
    public interface IIsolatedStorage
    {
        /// <summary>Creates or truncates the file and opens it for writing.</summary>
        Task<Stream> Create(string path);

        Task<Stream> OpenRead(string path);

        Task<Stream> OpenWrite(string path);

        Task<bool> Exists(string path);

        Task<bool> Delete(string path);

        /// <summary>Names of the files in the folder.</summary>
        Task<string[]> GetNames(string folder);
    }
}

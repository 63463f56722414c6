/*
 * Implements the isolated storage interface on plain files under one root directory, resolving
 * every name against it; each method works synchronously and returns an already completed task.
 */
using System.IO;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Fenrivo.WebForms.QI
{
    using IIsolatedStorage = CorePCL.IIsolatedStorage;

    /// <summary>
    /// The isolated storage of the site: files under App_Data/Storage of the site root, which
    /// ASP.NET does not serve.
    /// </summary>
    internal class FileSystemStorage : IIsolatedStorage
    {
        /// <summary>
        /// Resolved once, when the instance is created.
        /// </summary>
        readonly string root = HostingEnvironment.MapPath(Controller.RootDir + "App_Data/Storage/");

        string FullPath(string name) => Path.Combine(root, name ?? string.Empty);

        public Task<Stream> Create(string file)
        {
            // Creates missing parent folders first; File.Create then truncates any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(FullPath(file)));
            return Task.FromResult<Stream>(File.Create(FullPath(file)));
        }

        public Task<Stream> OpenRead(string file) => Task.FromResult<Stream>(File.OpenRead(FullPath(file)));

        /// <summary>
        /// Unlike Create, OpenWrite keeps existing content past what is written.
        /// </summary>
        public Task<Stream> OpenWrite(string file) => Task.FromResult<Stream>(File.OpenWrite(FullPath(file)));

        public Task<bool> Exists(string file) => Task.FromResult(File.Exists(FullPath(file)));

        public Task<bool> Delete(string file)
        {
            if (!File.Exists(FullPath(file)))
            {
                return Task.FromResult(false);
            }
            File.Delete(FullPath(file));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns full paths, not bare names, and an empty array when the folder does not exist.
        /// </summary>
        public Task<string[]> GetNames(string folder) =>
            Task.FromResult(Directory.Exists(FullPath(folder)) ? Directory.GetFiles(FullPath(folder)) : new string[0]);
    }
}

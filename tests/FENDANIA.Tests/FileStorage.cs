/*
 * Backs the app's storage service with a real temporary folder: Register puts one instance into
 * the service locator, and each path the app passes is resolved under Root.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CorePCL;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Isolated storage over a fresh temporary folder, registered as the app's storage.
    /// </summary>
    public sealed class FileStorage : IIsolatedStorage
    {
        /// <summary>
        /// A fresh folder for each instance, so separate registrations do not share files.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("fendania").FullName;

        public static FileStorage Register()
        {
            var storage = new FileStorage();
            ServiceLocator.Instance.Register<IIsolatedStorage>(storage);
            return storage;
        }

        string Full(string path) => Path.Combine(Root, path);

        public Task<Stream> Create(string path)
        {
            // Missing parent folders are created first, because File.Create alone fails on a
            // nested path.
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(File.Create(Full(path)));
        }

        public Task<Stream> OpenRead(string path) => Task.FromResult<Stream>(File.OpenRead(Full(path)));

        public Task<Stream> OpenWrite(string path) => Task.FromResult<Stream>(File.OpenWrite(Full(path)));

        public Task<bool> Exists(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<bool> Delete(string path)
        {
            File.Delete(Full(path));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns full paths, not names relative to Root; a missing folder gives an empty array.
        /// </summary>
        public Task<string[]> GetNames(string folder) =>
            Task.FromResult(Directory.Exists(Full(folder)) ? Directory.GetFiles(Full(folder)).ToArray() : new string[0]);
    }
}

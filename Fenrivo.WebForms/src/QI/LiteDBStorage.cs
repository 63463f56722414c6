/*
 * Stores named binary files for the shared storage interface in one LiteDB database file,
 * FormCache.db, in the web application's root. Each method works synchronously on the database's
 * file storage and wraps its result in a completed task. The file name is used as both the stored
 * id and the file name.
 */
using LiteDB;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Threading.Tasks;

namespace Fenrivo.WebForms.QI
{
    using IIsolatedStorage = CorePCL.IIsolatedStorage;

    internal class LiteDBStorage : IIsolatedStorage
    {
        private readonly LiteDatabase _db;

        public LiteDBStorage()
        {
            _db = new LiteDatabase(HostingEnvironment.MapPath("~/FormCache.db"));
        }

        public Task<Stream> Create(string file)
        {
            // Deleting any earlier file first means Create always starts writing to an empty file.
            _db.FileStorage.Delete(file);
            Stream stream = _db.FileStorage.OpenWrite(file, file);
            return Task.FromResult(stream);
        }

        public Task<bool> Delete(string file)
            => Task.FromResult(_db.FileStorage.Delete(file));

        public Task<bool> Exists(string file)
            => Task.FromResult(_db.FileStorage.Exists(file));

        public Task<string[]> GetNames(string folder)
            => Task.FromResult(_db.FileStorage.FindAll().Where(x => x.Id.StartsWith(folder)).Select(x => x.Id)?.ToArray());

        public Task<Stream> OpenRead(string file)
        {
            Stream stream = _db.FileStorage.OpenRead(file);
            return Task.FromResult(stream);
        }

        public Task<Stream> OpenWrite(string file)
        {
            Stream stream = _db.FileStorage.OpenWrite(file, file);
            return Task.FromResult(stream);
        }
    }
}

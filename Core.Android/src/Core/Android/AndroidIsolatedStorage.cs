/*
 * Implements the shared storage interface on the app's private personal folder. Every name is
 * resolved relative to that folder, the file work runs synchronously on the calling thread, and
 * each result is wrapped in an already completed task.
 */
using System.IO;
using CorePCL;
using System.Threading.Tasks;
using System;

namespace Core.Android
{
	public class AndroidIsolatedStorage : IIsolatedStorage
    {
		readonly string documentsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

		/// <summary>
		/// A null name maps to the base folder itself.
		/// </summary>
		string GetFullPath(string name) => Path.Combine(documentsFolder, name ?? string.Empty);

		Stream DoCreate(string file)
        {
            // Creates any missing parent folder first, so a name such as "forms/a.json" also works
            // when "forms" does not exist yet.
            var dir = Path.GetDirectoryName(GetFullPath(file));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return File.Create(GetFullPath(file));
        }

		/// <summary>
		/// File.Delete does not throw for a missing file, so deleting one still returns true. Only
		/// an IOException becomes false; other exceptions propagate.
		/// </summary>
		bool DoDelete(string file)
		{
			try
			{
				File.Delete(GetFullPath(file));
				return true;
			}
			catch (IOException isoStoreEx)
			{
				Log.WriteLine(isoStoreEx.ToString());
				return false;
			}
		}

		public async Task<string[]> GetNames(string folder)
        {
            var path = GetFullPath(folder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

			// Directory.GetFiles returns full paths, not bare names.
			return await Task.FromResult(Directory.GetFiles(GetFullPath(folder))).ConfigureAwait(continueOnCapturedContext: false);
		}

		public async Task<Stream> Create(string file) => await Task.FromResult(DoCreate(file)).ConfigureAwait(continueOnCapturedContext: false);

		/// <summary>
		/// OpenWrite keeps the existing content, so writing fewer bytes than the file holds leaves
		/// the old tail in place; Create truncates instead.
		/// </summary>
		public async Task<Stream> OpenWrite(string file) => await Task.FromResult(File.OpenWrite(GetFullPath(file))).ConfigureAwait(continueOnCapturedContext: false);

		public async Task<Stream> OpenRead(string file) => await Task.FromResult(File.OpenRead(GetFullPath(file))).ConfigureAwait(continueOnCapturedContext: false);

		public async Task<bool> Exists(string file) => await Task.FromResult(File.Exists(GetFullPath(file))).ConfigureAwait(continueOnCapturedContext: false);

		public async Task<bool> Delete(string file) => await Task.FromResult(DoDelete(file)).ConfigureAwait(continueOnCapturedContext: false);
	}
}

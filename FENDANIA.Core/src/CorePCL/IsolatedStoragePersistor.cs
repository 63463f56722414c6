/*
 * Saves and loads one object per key in the registered IIsolatedStorage, as XML written by
 * XmlSerializer. The key is the file name in the storage.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CorePCL
{
    public class IsolatedStoragePersistor<T> where T : class
    {
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(T));

        IIsolatedStorage Storage => ServiceLocator.Instance.GetService<IIsolatedStorage>();

        /// <summary>
        /// Returns the stored object, or null when the key holds nothing.
        /// </summary>
        public async Task<T> Load(string key)
        {
            if (!await Storage.Exists(key).ConfigureAwait(false))
            {
                return null;
            }
            using (var stream = await Storage.OpenRead(key).ConfigureAwait(false))
            {
                return (T)serializer.Deserialize(stream);
            }
        }

        public async Task Save(string key, T value)
        {
            using (var stream = await Storage.Create(key).ConfigureAwait(false))
            {
                serializer.Serialize(stream, value);
            }
        }

        public Task<bool> Exists(string key) => Storage.Exists(key);

        public Task<bool> Delete(string key) => Storage.Delete(key);
    }
}

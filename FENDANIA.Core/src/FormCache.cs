/*
 * Keeps form definitions and form data of the signed-in user and server in isolated storage.
 * Definitions are stored by function id with the time stamp they were valid for, so a newer
 * definition on the server replaces them; data is stored by function and master id for offline
 * use. Favourites and saved forms are kept beside the cache under keys of their own, so purging
 * the cache leaves them.
 */
using System;
using System.Threading.Tasks;
using CorePCL;
using FENDANIA.DataModel;

namespace FENDANIA
{
    public class FormCache
    {
        readonly AppConfiguration configuration;
        readonly IsolatedStoragePersistor<Form> persistor = new IsolatedStoragePersistor<Form>();

        public FormCache(AppConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public bool ContinueWithCapturedContext { get; set; }

        /// <summary>
        /// When false nothing is stored and nothing is found.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        string Scope => string.Format("{0}_{1}", configuration.SessionUserName, Uri.EscapeDataString(configuration.GetCurrentConnection().GetServerUrl()));

        string Folder => "FormCache_" + Scope + "/";

        public string FavouritesPersistenceKey => "Favourites_" + Scope;

        public string SavedFormsPersistenceKey => "SavedForms_" + Scope;

        string DefinitionKey(string functionId) => Folder + "def_" + Uri.EscapeDataString(functionId ?? string.Empty);

        string DataKey(string functionId, string masterId) =>
            Folder + "data_" + Uri.EscapeDataString(functionId ?? string.Empty) + "_" + Uri.EscapeDataString(masterId ?? string.Empty);

        /// <summary>
        /// The cached definition when it is stored for this time stamp, else null.
        /// </summary>
        public async Task<Form> GetForm(string functionId, string timeStamp)
        {
            if (!IsEnabled)
            {
                return null;
            }
            var form = await persistor.Load(DefinitionKey(functionId)).ConfigureAwait(ContinueWithCapturedContext);
            return form != null && form.TimeStamp == timeStamp ? form : null;
        }

        public async Task UpdateForm(string functionId, string timeStamp, Form form)
        {
            if (!IsEnabled)
            {
                return;
            }
            form.TimeStamp = timeStamp;
            await persistor.Save(DefinitionKey(functionId), form).ConfigureAwait(ContinueWithCapturedContext);
        }

        public async Task UpdateFormData(string functionId, string masterId, Form form)
        {
            if (!IsEnabled)
            {
                return;
            }
            await persistor.Save(DataKey(functionId, masterId), form).ConfigureAwait(ContinueWithCapturedContext);
        }

        public async Task<Form> GetFormData(string functionId, string masterId)
        {
            if (!IsEnabled)
            {
                return null;
            }
            return await persistor.Load(DataKey(functionId, masterId)).ConfigureAwait(ContinueWithCapturedContext);
        }

        public async Task<bool> HasFormData(string functionId, string masterId)
        {
            return IsEnabled && await persistor.Exists(DataKey(functionId, masterId)).ConfigureAwait(ContinueWithCapturedContext);
        }

        /// <summary>
        /// Deletes every cached definition and data of the user and server.
        /// </summary>
        public async Task PurgeCache()
        {
            var storage = ServiceLocator.Instance.GetService<IIsolatedStorage>();
            foreach (var name in await storage.GetNames(Folder).ConfigureAwait(ContinueWithCapturedContext))
            {
                await storage.Delete(name.Contains(Folder) ? name : Folder + name).ConfigureAwait(ContinueWithCapturedContext);
            }
        }
    }
}

/*
 * Base for form providers. A subclass supplies LoadForm, and can add toolbar actions or override
 * how a form is saved offline. The session and the localization are taken from the running App
 * when the provider is constructed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
    public abstract class FormProvider
    {
        public FormProvider()
        {
        }

        /// <summary>
        /// Both initializers read Application.Current as App, so a provider can only be built once
        /// the App and its QISession exist.
        /// </summary>
        public QISession QISession { get; private set; } = ((App)Application.Current).QISession;
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

        public virtual List<ActionAdapter> CreateActionAdapters(MainNavigationPage mainNavigationPage, FormPageAdapter pageAdapter)
        {
            return new List<ActionAdapter>();
        }

        public abstract Task<Form> LoadForm(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress);

        /// <summary>
        /// Persists the form under the new item's Id and then registers the item. The stored form
        /// and the saved-form entry are linked only by that id.
        /// </summary>
        public virtual async Task SaveFormOffline(FormPageAdapter adapter, string title, string subtitle, Form form)
        {
            var saveItem = new SavedFormNavigationItem();
            saveItem.Name = title;
            saveItem.Subtitle = subtitle;

            var persistor = new IsolatedStoragePersistor<Form>();
            persistor.Save(saveItem.Id.ToString(), form);

            await adapter.MainNavigationPage.NavigationContext.AddSavedForm(saveItem);
        }

        /// <summary>
        /// No main dataset by default.
        /// </summary>
        public virtual string MainDSPFID => null;
    }
}

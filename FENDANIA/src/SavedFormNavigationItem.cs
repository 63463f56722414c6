/*
 * Menu entry for a form saved offline. A Guid identifies the entry and is also the storage key of
 * the form data, so the entry can open the form again and delete the data later.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Encoding = System.Text.Encoding;

namespace FENDANIA
{
    public class SavedFormNavigationItem : NavigationItem
    {
        private Guid mId;

        public SavedFormNavigationItem()
        {
            // Each new entry gets a fresh Guid. The setter lets a stored entry keep its original
            // Id when it is loaded back.
            Id = Guid.NewGuid();
        }

        public Guid Id
        {
            get
            {
                return mId;
            }
            set
            {
                if (value != mId)
                {
                    mId = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public override async Task Execute(MainNavigationPage page)
        {
            await page.ShowSavedFormPage(null, this);
        }

        public async Task DeleteData()
        {
            var persistor = new CorePCL.IsolatedStoragePersistor<Form>();
            // Deleting only when the data exists makes repeated calls harmless, as in save-all,
            // which deletes before removing the entry.
            if(await persistor.Exists(Id.ToString()))
                await persistor.Delete(Id.ToString());
        }
    }
}

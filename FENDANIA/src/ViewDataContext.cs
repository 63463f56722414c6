/*
 * Base class for a form field's binding context. It holds the data item and the page adapter and
 * raises property change events for the view. By default it refuses edit, insert and delete,
 * treats the field as valid, and leaves the edit steps empty for derived classes to override.
 */
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public abstract class ViewDataContext<T> : IViewDataContext, INotifyPropertyChanged where T : FENDANIA.DataModel.ContainerItem
    {
        protected bool changed = false;
        public T DataItem { get; private set; }
        public FormPageAdapter PageAdapter { get; private set; }
        /// <summary>
        /// Read from the running App's session when the object is constructed, so the session must
        /// already exist.
        /// </summary>
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

        public abstract bool IsEnabled { get; }
        public abstract bool IsVisible { get; }
        public abstract bool IsRequired { get; }
        public ViewDataContext(FormPageAdapter pageAdapter, T dataItem)
        {
            DataItem = dataItem;
            PageAdapter = pageAdapter;
        }

        public abstract Task RaiseDataPropertiesChanged();

        /// <summary>
        /// Returns null when the form has no data module or the item has no dataset id. Otherwise
        /// it finds the dataset with the item's DSPFID, then the field definition whose name
        /// matches FieldName. Find returns null when no field matches.
        /// </summary>
        protected FENDANIA.DataModel.FieldDef GetFieldDef()
        {
            if (PageAdapter.Form.DataModule == null || string.IsNullOrEmpty(DataItem.DSPFID))
                return null;

            var dataset = PageAdapter.Form.DataModule.Datasets.Find(i => i.DSPFID == DataItem.DSPFID);

            return dataset?.Header.FieldDefs.Find(fd => fd.Name == DataItem.FieldName);
        }

        /// <summary>
        /// Reports the protected changed flag. It starts false and is never set in this class.
        /// </summary>
        public bool IsChanged()
        {
            return changed;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Only raised when a view has subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract bool AllowCurrentRecordNavigation(string DSPFID);

        public virtual bool AllowEdit(string DSPFID)
        {
            return false;
        }

        public virtual bool AllowInsert(string DSPFID)
        {
            return false;
        }

        public virtual bool AllowDelete(string DSPFID)
        {
            return false;
        }

        public virtual async Task BeginEdit()
        {
        }

        public virtual async Task EndEdit()
        {
        }

        public virtual bool IsValid(StringBuilder sb)
        {
            return true;
        }

        public virtual async Task EndingEdit()
        {

        }
    }
}

/*
 * Shared base for field bindings: it tracks the record that is current in the field's dataset and
 * reads and writes the field's value in that record through Text. It also answers validation,
 * visibility, required, and edit, insert and delete permission questions from the field
 * definition, the dataset header and the record. The current record is set on construction and
 * replaced whenever the page's currency manager reports a change for the same dataset id, and each
 * such change raises property notifications so bound views refresh. A DataItem without a dataset
 * id acts as static display, with no value and no editing.
 */
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using FENDANIA.DataModel;
using FENDANIA.Utils;
using CorePCL;


namespace FENDANIA
{
    public abstract class FieldViewDataContext<T> : ViewDataContext<T>, IFieldViewDataContext where T : ContainerItem
    {
        #region Fields

        Record currentRecord;

        #endregion


        #region Constructors

        public FieldViewDataContext(FormPageAdapter pageAdapter, T dataItem)
            : base(pageAdapter, dataItem)
        {
            // The handler receives changes for every dataset, so events for other dataset ids are
            // ignored.
            pageAdapter.CurrencyManager.OnCurrentRecordChanged += (s, e) =>
            {
                if (e.DSPFID == DataItem.DSPFID)
                {
                    CurrentRecord = PageAdapter.CurrencyManager.GetCurrentRecord(DataItem.DSPFID);
                }
            };

            if (DataItem.DSPFID != null)
            {
                // Falls back to the first record when none is current; without a dataset id
                // CurrentRecord stays null.
                CurrentRecord = PageAdapter.CurrencyManager.GetCurrentRecordOrFirst(DataItem.DSPFID);
            }
        }

        #endregion

        #region Properties

        public Record CurrentRecord
        {
            get
            {
                return currentRecord;
            }
            set
            {
                // Compared by reference: assigning the same record again raises nothing, while a
                // different one refreshes every data-bound property.
                if (currentRecord != value)
                {
                    currentRecord = value;
                    RaiseDataPropertiesChanged();
                }
            }
        }

        public override bool IsValid(StringBuilder sb)
        {
            var fieldDef = GetFieldDef();
            // Fields without a definition always pass; a required field fails only when a record
            // exists and its text is null or empty.
            if (fieldDef == null)
            {
                return true;
            }
            if (IsRequired && string.IsNullOrEmpty(Text) && CurrentRecord != null)
            {
                sb.AppendLine(Localization.GetText("ValidationRequiredField", fieldDef.Label));
                return false;
            }
            return true;
        }

        public bool IsFieldValid
        {
            get
            {
                // Validates into a throwaway builder so bindings get just the result; the Text
                // setter raises this name after each accepted change.
                return IsValid(new StringBuilder());
            }
        }

        public override bool IsEnabled
        {
            get
            {
                return Enabled;
            }
        }

        public virtual bool Enabled
        {
            get
            {
                return PageAdapter.EditMode && AllowEdit(DataItem.DSPFID);
            }
        }

        public override bool IsVisible
        {
            get
            {
                // Visible unless the definition's Hidden is non-zero or the record hides the
                // field; a missing definition or record counts as visible.
                return ((GetFieldDef()?.Hidden ?? 0) == 0 && (CurrentRecord?.IsFieldValueVisible(DataItem.FieldName) ?? true));
            }
        }

        public override bool IsRequired
        {
            get
            {
                // Required when the definition sets Required to 1 or the record marks the field
                // required; either source alone is enough.
                return GetFieldDef()?.Required == 1 || CurrentRecord?.IsFieldValueRequired(DataItem.FieldName) == true;
            }
        }

        public string Text
        {
            get
            {
                // Null when the field has no dataset id or no current record.
                if (DataItem.DSPFID != null && CurrentRecord != null)
                {
                    return CurrentRecord?.GetFieldValue(DataItem.FieldName);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Writes are ignored unless the field is enabled and has a record; notifications
                // go out only when SetFieldValue returns true.
                if (IsEnabled && CurrentRecord != null)
                {
                    if (CurrentRecord.SetFieldValue(GetFieldDef(), value))
                    {
                        RaisePropertyChanged("Text");
                        RaisePropertyChanged("IsFieldValid");
                    }
                }
            }
        }
        #endregion

        public override async Task RaiseDataPropertiesChanged()
        {
            RaisePropertyChanged("CurrentRecord");
            RaisePropertyChanged("Text");
            RaisePropertyChanged("Enabled");
            RaisePropertyChanged("IsRequired");
            RaisePropertyChanged("IsVisible");
        }

        /// <summary>
        /// Every condition must hold. The requested id must match this field's, the current dataset
        /// must exist and not be read-only, and the record must exist with Update 1. The definition
        /// must exist and not be read-only, and the record must not mark the field read-only; for
        /// example, a record with Update 0 blocks editing even in a writable dataset.
        /// </summary>
        public override bool AllowEdit(string DSPFID)
        {

            // "static" display does not allow editing
            if (DataItem.DSPFID == null)
            {
                return false;
            }
            var currentDataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);
            var fieldDef = GetFieldDef();

            return (DSPFID == DataItem.DSPFID &&

                    currentDataset != null &&
                    currentDataset.Header.ReadOnly == 0 &&

                    CurrentRecord != null &&

                    CurrentRecord.Update == 1 &&

                    fieldDef != null &&
                    fieldDef.ReadOnly == 0

                    && CurrentRecord.IsFieldReadOnly(DataItem.FieldName) != true);
        }

        /// <summary>
        /// Needs a matching id, a writable dataset whose header has Insert 1, and a writable field
        /// definition; unlike AllowEdit it does not look at the current record.
        /// </summary>
        public override bool AllowInsert(string DSPFID)
        {

            // "static" display does not allow editing
            if (DataItem.DSPFID == null)
            {
                return false;
            }
            var currentDataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);
            var fieldDef = GetFieldDef();

            return (DSPFID == DataItem.DSPFID &&

                    currentDataset != null &&
                    currentDataset.Header.ReadOnly == 0 &&

                    currentDataset.Header != null &&

                    currentDataset.Header.Insert == 1 &&


                    fieldDef != null &&
                    fieldDef.ReadOnly == 0);
        }

        /// <summary>
        /// Needs a matching id, a writable dataset header with Delete 1, and a current record with
        /// Delete 1; the field definition is not consulted.
        /// </summary>
        public override bool AllowDelete(string DSPFID)
        {
            // "static" display does not allow editing
            if (DataItem.DSPFID == null)
            {
                return false;
            }
            var currentDataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);

            return (DSPFID == DataItem.DSPFID &&

                    currentDataset != null &&

                    currentDataset.Header.Delete == 1 &&
                    currentDataset.Header.ReadOnly == 0 &&

                    CurrentRecord != null &&

                    CurrentRecord.Delete == 1);
        }

        public override bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return DataItem.DSPFID == DSPFID;
        }

        /// <summary>
        /// Entering or leaving edit mode changes Enabled and related bindings, so both methods only
        /// refresh.
        /// </summary>
        public override async Task BeginEdit()
        {
            RaiseDataPropertiesChanged();
        }

        public override async Task EndEdit()
        {
            RaiseDataPropertiesChanged();
        }
    }
}

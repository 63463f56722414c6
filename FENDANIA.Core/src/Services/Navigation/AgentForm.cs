using System.Collections.Generic;
using System.Linq;
using FENDANIA.DataModel;
using FENDANIA.Utils;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// One form that an agent has opened and attached to a handle: its data module loaded
    /// into a CurrencyManager, plus agent-view bookkeeping — filters, source links and
    /// unsaved-change state.
    /// </summary>
    public sealed class AgentForm
    {
        public AgentForm(string handle, Form form)
        {
            Handle = handle;
            SetForm(form);
        }

        public string Handle { get; }
        public AgentFormKind Kind { get; set; }
        public Form Form { get; private set; }
        public CurrencyManager CurrencyManager { get; private set; }
        public FormElementIndex Elements { get; private set; }

        /// <summary>PFPFID of the function whose form this is.</summary>
        public string FunctionId { get; set; }

        /// <summary>Master-dataset record the detail form was opened for.</summary>
        public string MasterId { get; set; }

        /// <summary>Handle of the grid the detail was opened from.</summary>
        public string OpenedFrom { get; set; }

        public string ParentHandle { get; set; }

        /// <summary>Handle of a list/choose form this form assigns its result into.</summary>
        public string SourceHandle { get; set; }
        public string SourceElementId { get; set; }
        public string SourceDspfid { get; set; }
        public string SourceFieldName { get; set; }

        public Dictionary<string, string> TextFilters { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> ActiveFilters { get; } = new Dictionary<string, string>();

        public void SetForm(Form form)
        {
            Form = form;
            CurrencyManager = new CurrencyManager();
            CurrencyManager.LoadDataModule(form?.DataModule);
            Elements = FormElementIndex.Build(form);
        }

        public Dataset MainDataset => CurrencyManager.MainDataset;

        /// <summary>
        /// Main dataset that cannot be read but allows inserts (Read=0, Insert=1) — the agent
        /// must type its own key.
        /// </summary>
        public bool IsInsertOnly =>
            MainDataset?.Header is { Read: 0, Insert: 1 };

        public Record MainRecord
            => MainDataset != null ? CurrencyManager.GetCurrentRecordOrFirst(MainDataset.DSPFID) : null;

        public bool UserHasUnsavedChanges { get; set; }

        /// <summary>True while record edits in the form are not saved.</summary>
        public bool HasUnsavedChanges
            => Form?.DataModule?.Datasets != null && FormHelper.IsChanged(Form);

        public Dataset GetDataset(string dspfid)
            => string.IsNullOrEmpty(dspfid) ? null : CurrencyManager.GetCurrentDataset(dspfid);

        public Record GetRecord(string dspfid)
            => string.IsNullOrEmpty(dspfid) ? null : CurrencyManager.GetCurrentRecordOrFirst(dspfid);

        public FieldDef GetFieldDef(ContainerItem item)
            => Form?.DataModule?.Datasets?
                   .Find(d => d.DSPFID == item?.DSPFID)?.Header?.FieldDefs?
                   .Find(fd => fd.Name == item.FieldName);

        public Function FindFunction(string pfpfid)
            => Form?.Functions?.Find(f => f.PFPFID == pfpfid);

        /// <summary>
        /// Record a function is evaluated against: the current record of its own dataset,
        /// else the main record.
        /// </summary>
        public Record RecordForFunction(Function fn)
            => GetRecord(fn.DSPFID) ?? MainRecord;

        public bool IsEnabled(Function fn)
            => fn.IsFunctionEnabledForRecord(RecordForFunction(fn));

        /// <summary>Label of a control: its caption, else the field-def label, else the field name.</summary>
        public static string LabelOf(ContainerItem item, FieldDef fd)
            => !string.IsNullOrEmpty(item.Caption) ? item.Caption
               : !string.IsNullOrEmpty(fd?.Label) ? fd.Label
               : item.FieldName;
    }
}

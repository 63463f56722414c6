/*
 * Builds the list shown by a data grid from the current dataset that the page adapter's currency
 * manager returns for this grid's DSPFID, and filters, selects, inserts, edits and opens records.
 * When the dataset reports more records than are loaded, filtering happens on the server: the
 * filter text goes into the page adapter's DataFilter map and the data is reloaded. Otherwise the
 * loaded records are filtered here by substring match on every visible field. Source holds one
 * GridItemDataContext per shown record, and SelectedItem is worked out from CurrentRecord by
 * looking up the record in Source.
 */
using FENDANIA.DataModel;
using CorePCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class GridDataContext : ViewDataContext<FENDANIA.DataModel.Grid>
    {
        /// <summary>
        /// Last text passed to FilterFor, kept so that SetSource can reapply it when the data
        /// changes; it starts as null, which means no filter.
        /// </summary>
        private String filterText;
		/// <summary>
		/// Set once in the constructor and never changed afterwards, so it picks the local or
		/// server filter path for the life of this context.
		/// </summary>
		private bool filterOnServer;
        private bool mGridIsBusy = false;
        /// <summary>
        /// Backing list for Source; null means nothing to show, which is also how a server reload
        /// clears the grid.
        /// </summary>
        private List<GridItemDataContext> mSource;
        private Record currentRecord;

		public GridDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Grid dataItem) : base(pageAdapter, dataItem)
        {
            var dataset = PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID);
            // Server filtering applies only when the dataset reports a nonzero total that differs
            // from the number of loaded records. For example, a total of 500 with 100 loaded turns
            // it on, while 100 with 100 loaded or a total of 0 leaves it off.
            this.filterOnServer = dataset.RecordCount > 0 && !(dataset.RecordCount == dataset.Records.Count);
            
            this.SetSource(this.filterText);
            this.GridIsBusy = false;
        }

        private void SetSource(String newFilterText)
        {
            var records = this.PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID).Records;
            var fieldDefs = this.PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID).Header.FieldDefs;
            // With server filtering and no loaded records there is nothing to filter, so the grid
            // is cleared.
            if (filterOnServer && records.Count == 0)
            {
                // do not filter nothing if data on the server is not available
                this.Source = null;
                // Raised by hand because the Source setter does nothing when Source is already
                // null.
                this.RaisePropertyChanged(nameof(Source));
            }
            else if(string.IsNullOrEmpty(newFilterText))
            {
                this.Source = records.ConvertAll(r => new GridItemDataContext(this, r));
            } else
            {
                // A record is kept if any field with Hidden == 0 matches the text. The dataset is
                // looked up again for every field that is tested.
                this.Source = records.FindAll(i => fieldDefs.Exists(fd => fd.Hidden == 0 && this.Match(newFilterText, i, fd, PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID)))).ConvertAll(r => new GridItemDataContext(this, r));
            }
        }

		/// <summary>
		/// Sets the filter and rebuilds or reloads the list. An empty or null text clears the
		/// filter in both paths.
		/// </summary>
		public async Task FilterFor(String text)
		{
            this.filterText = text;
			if (filterOnServer)
			{
				// Keeps DataFilter in step with the text: the DSPFID entry is removed on empty
				// text, overwritten when it exists, and added only for non-empty text, so an empty
				// filter never leaves an entry behind.
				if (PageAdapter.DataFilter.ContainsKey(DataItem.DSPFID))
				{
					if (string.IsNullOrEmpty(this.filterText))
						PageAdapter.DataFilter.Remove(DataItem.DSPFID);
					else
						PageAdapter.DataFilter[DataItem.DSPFID] = this.filterText;
				}
				else if (!string.IsNullOrEmpty(this.filterText))
					PageAdapter.DataFilter.Add(DataItem.DSPFID, this.filterText);

                // The list is cleared and the busy flag is held for the length of the reload,
                // which hides the list through ListIsVisible until the reload returns.
                this.Source = null;
                GridIsBusy = true;
                await this.PageAdapter.ReloadData();
                GridIsBusy = false;
            }
            else
                SetSource(text);
        }

        public async override Task RaiseDataPropertiesChanged()
        {
            // Rebuilds Source with new item contexts under the current filter. SelectedItem is
            // then raised again because it is looked up in the new list.
            this.SetSource(this.filterText);
            this.RaisePropertyChanged(nameof(SelectedItem));
        }

        public bool GridIsBusy
        {
            get
            {
                return this.mGridIsBusy;
            }
            set
            {
                if (value != mGridIsBusy)
                {
                    mGridIsBusy = value;
                    // ListIsVisible depends on the busy flag, so it is announced along with it.
                    RaisePropertyChanged(nameof(GridIsBusy));
                    RaisePropertyChanged(nameof(ListIsVisible));
                }
            }
        }

        public bool ListIsVisible
        {
            get
            {
                // Shown only when there is at least one item and no reload is running.
                return this.Source != null && Source.Count > 0 && !GridIsBusy;
            }
        }

        public override bool IsEnabled => true;

        public List<GridItemDataContext> Source
        {
            get
            {
                return this.mSource;
            }
            set
            {
                // Compares by reference, so assigning a new list that has the same items still
                // notifies the bindings.
                if (value != this.mSource)
                {
                    this.mSource = value;
                    this.RaisePropertyChanged(nameof(Source));
                    this.RaisePropertyChanged(nameof(ListIsVisible));
                    // Also notifies bindings of the "GrouppedSource" name whenever the list
                    // changes.
                    this.RaisePropertyChanged("GrouppedSource");
                }
            }
        }

        /// <summary>
        /// Matches when the field's text, trimmed and lower-cased, contains the trimmed,
        /// lower-cased search text. BLOB fields never match. For the other listed types, the record
        /// is run through the matching GridColumnAdapter converter, so the search tests the
        /// converted text instead of the raw stored value. A whitespace-only search text trims to
        /// empty, and empty is contained in any string, so every record matches.
        /// </summary>
        bool Match(string searchText, Record record, FieldDef fieldDef, Dataset dataset)
        {
            FieldValue fieldValue = record.FieldValues.Find(x => x.Name == fieldDef.Name);
            IValueConverter converter = null;
            if (fieldDef != null)
                switch (fieldDef.Type)
                {
                    case FieldDefType.BIT:
                        converter = new GridColumnAdapter.RecordTextToBitStringCaptionConvertor(fieldDef);
                        break;
                    case FieldDefType.ENUM:
                        converter = new GridColumnAdapter.RecordTextToEnumValueConvertor(fieldDef);
                        break;
                    case FieldDefType.SET:
                        converter = new GridColumnAdapter.RecordTextToSetValueConvertor(fieldDef);
                        break;
                    case FieldDefType.BLOB:
                        return false; // not usable for search
                    case FieldDefType.DATETIME:
                        converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(fieldDef, "g");
                        break;
                    case FieldDefType.DATE:
                        converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(fieldDef, "d");
                        break;
                    case FieldDefType.TIME:
                        converter = new GridColumnAdapter.RecordTextToTimeValueConvertor(fieldDef);
                        break;
                }
            // Other field types are searched on their raw value. A field missing from the record
            // gives null, which is searched as an empty string.
            string text = fieldValue?.Value;
            if (converter != null)
                text = (string)converter.Convert(record, typeof(string), fieldDef.Name, null);
            if(fieldDef.Type == FieldDefType.ENUM)
            Log.WriteLine($"Searching in field: {fieldDef.Label} with value: {text} for text: {searchText}");
            if ((text ?? string.Empty).Trim().ToLower().Contains(searchText.Trim().ToLower()))
                return true;
            return false;
        }

		public Record CurrentRecord
		{
			get
			{
				return this.currentRecord;
			}

			set
			{
				if (this.currentRecord != value)
				{
					this.currentRecord = value;
					this.RaisePropertyChanged(nameof(CurrentRecord));
				}
			}

		}

		/// <summary>
		/// Returns the item in Source whose Record is the same reference as CurrentRecord. It
		/// returns null when Source is null or no item holds that record.
		/// </summary>
		public GridItemDataContext SelectedItem
		{ 
			get
			{
                Record r = CurrentRecord;
                if (mSource == null)
                    return null;
                return mSource.ToList().Find(s => s.Record == r);
            }
            set
            {
                var record = value?.Record;
                // Setting null clears CurrentRecord. Setting an item whose record is already
                // current raises nothing.
                if (record != this.CurrentRecord)
                {
                    CurrentRecord = record;
                    RaisePropertyChanged(nameof(SelectedItem));
                }
            }
        }

        public override bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return false;
        }

        public bool AllowInlineInsert
        {
            get
            {
                Dataset dataset = PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID);
                // Inline insert needs a dataset whose header is writable (ReadOnly == 0) and
                // allows inserts (Insert == 1).
                return dataset != null && dataset.Header != null && dataset.Header.ReadOnly == 0 && dataset.Header.Insert == 1;
            }
        }

        public Command InsertCommand
        {
            get
            {
                // Each read of the property creates a new Command that runs DoInsert.
                return new Command(async (x) => await this.DoInsert());
            }
        }

		/// <summary>
		/// Clones the form for a new record and, when online and the page adapter needs it, runs
		/// ProcessData inside a long-operation indicator before the inline editor opens. The last
		/// argument is true here and false in DoEdit.
		/// </summary>
		public async Task DoInsert()
		{
			// clone the form with the current record!
            Form f = FormHelper.CloneFormOnlyForInlineInsert(this.PageAdapter.Form, this.PageAdapter.CurrencyManager, this.DataItem.DSPFID);

            // set record with preparation data (which PreOnInsert calculated on server)
            if (!PageAdapter.MainNavigationPage.NavigationContext.OfflineMode)
            { 
                if(PageAdapter.NeedsProcessDataOnInsert)
                { 
                    PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, Localization.GetText("LoadingPreparation"));
                    await this.PageAdapter.ProcessData(f, Localization.GetText("LoadingPreparation"));
                    PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);
                }
            }

            await this.PageAdapter.MainNavigationPage.ShowInlineEdit(this.PageAdapter, f, this.DataItem, true);
		}

        public async Task DoEdit(Record r)
        {
            //clone form for this record
            await PageAdapter.MainNavigationPage.ShowInlineEdit(this.PageAdapter, 
                FormHelper.CloneFormOnlyForInlineEdit(this.PageAdapter.Form, this.PageAdapter.CurrencyManager, this.DataItem.DSPFID, r), 
                this.DataItem, 
                false);
        }

        public async Task DoShowDetail(Record r)
        {
            // The first function of this grid's dataset that is enabled for the record decides the
            // action. When there is one, its detail form opens. When there is none, the record
            // opens in the inline editor.
            Function f = this.GetShowDetailFunction(r);
            if (f != null)
            {
                // No detail navigation happens while the page is in edit mode.
                if (this.PageAdapter.EditMode)
                    return;
                string fid = f.GetRecordMasterId(r);
                await PageAdapter.MainNavigationPage.ShowFormPage(this.PageAdapter, f.PFPFID, fid);
            }
            else
            {
               await DoEdit(r);
            }
        }

		public async Task HandleSelectedItem(string dSPFID)
		{
            // The page adapter's default action for the grid gets the first chance. Only when it
            // returns false is the selected item's own handling (DoShowDetail) used, and that
            // handling needs SelectedItem to be non-null.
            if (!await this.PageAdapter.ExecuteGridDefaultAction(this.DataItem.DSPFID, this.CurrentRecord))
            {
                await this.SelectedItem.GridItemSelected();
            }
		}

        public bool IsFunctionEnabled(Function f, Record record)
        {
            return f.IsFunctionEnabledForRecord(record);
        }

        public Function GetShowDetailFunction(Record r)
        {
            //find the Page function
            List<Function> functions = PageAdapter.Form.Functions.FindAll(f => f.DSPFID == this.DataItem.DSPFID);
			if (functions != null)
			{
				// FindAll returns a list and not null, so an empty list falls through to Find,
				// which returns null.
				return functions.Find(x => this.IsFunctionEnabled(x, r));
			}
            return null;
        }

		public bool SearchBarVisible
        {
            get 
            {
                Dataset dataset = this.PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID);
                // The search bar is hidden for grids with zero or one record.
                return dataset != null && dataset.RecordCount > 1;
            }
        }

        public override bool IsVisible => true;

        public override bool IsRequired => false;

        public override bool AllowEdit(string DSPFID)
        {
            // Editing is allowed only when the dataset's SaveMode is In_Memory.
            return this.PageAdapter.CurrencyManager.GetCurrentDataset(this.DataItem.DSPFID).Header.SaveMode == SaveMode.In_Memory;
        }

        public override async Task BeginEdit()
        {
            await base.BeginEdit();
            // Clears the selection once the base edit setup has finished.
            this.SelectedItem = null;
        }
    }
}

/*
 * Wraps one record shown in a grid row and forwards row actions to the owning GridDataContext. The
 * action flags come from the current dataset header and the record's own Update and Delete values.
 * Opacity starts at 1. In offline mode the row is dimmed to 0.1 when no form data is cached for
 * the record's detail form.
 */
using System;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
	public class GridItemDataContext : BindableObject
	{
        private GridDataContext gridDataContext;
        private float opacity;

		public Record Record { get; private set; }

		public GridItemDataContext(GridDataContext gridDataContext, Record record)
		{
			this.Record = record;
            this.gridDataContext = gridDataContext;
            // Opacity is set to full first. UpdateOpacity is started without being awaited, so
            // offline dimming can happen after construction, once the cache check ends.
            Opacity = 1;
            UpdateOpacity();
		}

		public bool AllowInlineClone
		{
			get
			{
				// Cloning a row requires that the grid allow inline insert.
				return gridDataContext.AllowInlineInsert && this.Record != null;
			}
		}

		public bool AllowInlineEdit
		{
			get
			{
                Dataset dataset = gridDataContext.PageAdapter.CurrencyManager.GetCurrentDataset(this.gridDataContext.DataItem.DSPFID);
                // Editable only when the header is writable and the record itself has Update == 1.
                return dataset != null && dataset.Header != null && dataset.Header.ReadOnly == 0 && this.Record != null && this.Record.Update == 1;
			}
		}


		public bool AllowDelete
		{
			get
			{
                Dataset dataset = gridDataContext.PageAdapter.CurrencyManager.GetCurrentDataset(this.gridDataContext.DataItem.DSPFID);
                return dataset != null && dataset.Header.ReadOnly == 0 && this.Record != null && this.Record.Delete == 1;
			}
		}

		public bool ActionsVisible
		{
			get
			{
				// The row's action area is shown when at least one of delete, edit or clone is
				// allowed.
				return this.AllowDelete || this.AllowInlineEdit || this.AllowInlineClone;
			}
		}

		public async Task GridItemSelected()
		{
            await gridDataContext.DoShowDetail(this.Record);
        }

        public float Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                opacity = value;
                OnPropertyChanged();
            }
        }

        private async Task UpdateOpacity()
        {
            // Online rows always stay at full opacity. Offline, the row is dimmed only when a
            // detail function exists and the form cache has no data for its PFPFID and the
            // record's master id.
            if (gridDataContext.PageAdapter.MainNavigationPage.NavigationContext.OfflineMode)
            {
                Function f = gridDataContext.GetShowDetailFunction(this.Record);
                if (f != null)
                {
                    string fid = f.GetRecordMasterId(this.Record);
                    bool hasFormData = await ((App)Application.Current).QISession.FormCache.HasFormData(f.PFPFID, fid);
                    Opacity = hasFormData ? 1 : 0.1f;
                }
            }
        }
    }
}

using Xamarin.Forms;
using FENDANIA.DataModel;
using FENDANIA.Utils;
using static FENDANIA.Utils.CurrencyManager;

namespace FENDANIA
{
    /// <summary>
    /// Exposes next and previous commands for the page's main dataset. It raises change
    /// notifications when that dataset's current record moves, so that bound buttons re-evaluate
    /// their CanExecute.
    /// </summary>
    public class RecordNavigationDataContext : BindableObject
    {
        Dataset ds;

        public FormPageAdapter PageAdapter { get; private set; }
        public RecordNavigationDataContext(FormPageAdapter pageAdapter)
        {
            this.PageAdapter = pageAdapter;
            // The main dataset is read once here, and every member below works against this
            // reference.
            this.ds = this.PageAdapter.CurrencyManager.MainDataset;
            pageAdapter.CurrencyManager.OnCurrentRecordChanged += (s, e) =>
            {
                if (ds != null && e.DSPFID == ds.DSPFID)
                {
                    // Each getter returns a new Command. Raising PropertyChanged makes bindings
                    // fetch new commands, which re-evaluate the first and last record checks.
                    this.OnPropertyChanged(nameof(this.NextCommand));
                    this.OnPropertyChanged(nameof(this.PrevCommand));
                }
            };
        }

        /// <summary>
        /// True when no records are loaded even though the dataset reports a positive RecordCount,
        /// and every view adapter allows navigation.
        /// </summary>
        public bool IsNavigationInvalid => (this.ds != null) && (this.ds.Records.Count == 0) && (this.ds.RecordCount > 0) && this.PageAdapter.ViewAdapters.TrueForAll(va => va.DataContext.AllowCurrentRecordNavigation(this.ds.DSPFID));
        /// <summary>
        /// Requires more than one loaded record and the consent of every view adapter, for example
        /// a view that is being edited could refuse.
        /// </summary>
        public bool AllowNavigation => this.ds != null && this.PageAdapter.ViewAdapters.TrueForAll(va => va.DataContext.AllowCurrentRecordNavigation(this.ds.DSPFID)) && this.ds.Records.Count > 1;

        public Command NextCommand => new Command(() => {
            this.PageAdapter.CurrencyManager.MoveNext(this.ds.DSPFID);
        }, () => (this.ds != null) && !this.PageAdapter.CurrencyManager.IsLastRecord(this.ds.DSPFID));

        public Command PrevCommand => new Command(() => {
            this.PageAdapter.CurrencyManager.MovePrevious(this.ds.DSPFID);
        }, () => (this.ds != null) && !this.PageAdapter.CurrencyManager.IsFirstRecord(this.ds.DSPFID));
    }
}

/*
 * Binds a form button to the Function whose PFPFID matches the button's, looking it up again in
 * the form's function list on each read. Enabled, IsVisible and Opacity come from that function,
 * the current record of its data source in the page's CurrencyManager, and the page's edit mode.
 * The constructor subscribes to current-record changes so these values refresh when that data
 * source moves. Pressing the button executes the function through the page adapter. In offline
 * mode an enabled non-embedded button is dimmed unless the form cache holds data for it.
 */
using System;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ButtonDataContext : ViewDataContext<FENDANIA.DataModel.Button>
    {
        float opacity;

        public ButtonDataContext(FormPageAdapter formPage, FENDANIA.DataModel.Button button)
            : base(formPage, button)
        {
            this.Opacity = 1f;
            // The handler refreshes the button only when the changed record belongs to the data
            // source of this button's function. Changes on other data sources are ignored.
            this.PageAdapter.CurrencyManager.OnCurrentRecordChanged += async delegate (object s, FENDANIA.Utils.CurrencyManager.CurrencyManagerEventArgs e)
            {
                Function function = this.PageAdapter.Form.Functions.Find(f => f.PFPFID == this.DataItem.PFPFID);
                if (function != null && e.DSPFID == function.DSPFID)
                {
                    await this.RaiseDataPropertiesChanged();
                }
            };
            // A constructor cannot await, so the offline cache check inside UpdateOpacity may
            // finish later and set Opacity then.
            this.UpdateOpacity();
        }

        /// <summary>
        /// Enabled and IsVisible are re-raised first, then Opacity is recomputed; its setter raises
        /// its own change.
        /// </summary>
        public override async Task RaiseDataPropertiesChanged()
        {
            this.RaisePropertyChanged("Enabled");
            this.RaisePropertyChanged("IsVisible");
            await this.UpdateOpacity();
        }

        public Command Command
        {
            get
            {
                return new Command(async arg =>
                {
                    await PageAdapter.ExecuteFunction(DataItem.PFPFID, this.DataItem.Caption);
                });
            }
        }

        public Color FunctionColor
        {
            get
            {
                // When no function matches, the null-conditional operator passes null as the hex
                // string.
                return Color.FromHex(PageAdapter.Form.Functions.Find(f => f.PFPFID == DataItem.PFPFID)?.FunctionColorHex);
            }
        }

        public float Opacity
        {
            get { return opacity; }
            set
            {
                opacity = value;
                RaisePropertyChanged("Opacity");
            }
        }

        /// <summary>
        /// Buttons never block moving to another current record, whatever the data source.
        /// </summary>
        public override bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return true;
        }

        async Task UpdateOpacity()
        {
            // A disabled button is drawn at 0.1 opacity, and an enabled one starts at full
            // opacity.
            this.Opacity = this.IsEnabled ? 1f : 0.1f;
            if (IsEnabled && PageAdapter.MainNavigationPage.NavigationContext.OfflineMode)
            {
                // IsEnabled returns Enabled, which is false when no function matches, so function
                // is non-null inside this branch.
                Function function = PageAdapter.Form.Functions.Find(f => f.PFPFID == DataItem.PFPFID);
                if (function.FunctionType != FunctionType.EmbeddedCommand)
                {
                    string recordId = null;
                    // The record id is taken only when the function has a data source with a
                    // current record; otherwise the cache is asked with a null id.
                    if (!string.IsNullOrEmpty(function.DSPFID) && PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID) != null)
                    {
                        recordId = function.GetRecordMasterId(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID));
                    }
                    // An enabled button whose form has no cached data is dimmed just like a
                    // disabled one.
                    this.Opacity = await ((App)App.Current).QISession.FormCache.HasFormData(DataItem.PFPFID, recordId) ? 1f : 0.1f;
                }
            }
        }

        public override bool IsEnabled
        {
            get
            {
                return this.Enabled;
            }
        }

        public bool Enabled
        {
            get
            {
                // A button with no matching function is disabled.
                Function function = PageAdapter.Form.Functions.Find(f => f.PFPFID == DataItem.PFPFID);
                if (function == null)
                    return false;
                // With no data source or no current record, the button is enabled. An EnableExpr
                // takes precedence over the function type. Embedded parent navigation and AddChild
                // are enabled only in edit mode, so an AddChild button is disabled when EditMode
                // is false.
                if (!string.IsNullOrEmpty(function.DSPFID) && PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID) != null)
                {
                    if (!string.IsNullOrEmpty(function.EnableExpr))
                        return function.IsFunctionEnabledForRecord(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID));
                    else
                        if (function.FunctionType == FunctionType.DataReferencingCommand)
                    {
                        return true;
                    }
                    else if (function.FunctionType == FunctionType.EmbeddedCommand)
                    {
                        switch (function.SpecFunctionType)
                        {
                            case FunctionType.NavigateToParent:
                                return PageAdapter.EditMode;
                            case FunctionType.NavigateToPrevSibling:
                            case FunctionType.NavigateToNextSibling:
                                return true;
                            case FunctionType.AddChild:
                                return PageAdapter.EditMode;
                        }
                    }
                    return true;
                }
                return true;
            }
        }

        public override bool IsVisible
        {
            get
            {
                Function function = PageAdapter.Form.Functions.Find(f => f.PFPFID == DataItem.PFPFID);
                // The && binds tighter than ||, so any function that is not a FormCommand is
                // always visible. A FormCommand is visible only when it is available and visible
                // for the current record of its data source.
                return function != null && (function.IsAvailable() && function.IsFunctionVisibleForRecord(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID)) 
                    || function.FunctionType != FENDANIA.DataModel.FunctionType.FormCommand);
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                Function function = PageAdapter.Form.Functions.Find(f => f.PFPFID == DataItem.PFPFID);
                if (function != null && function.Icon != null)
                {
                    // The Base64 icon is decoded into a new MemoryStream each time the image
                    // source requests a stream.
                    return ImageSource.FromStream(() =>
                    {
                        return new System.IO.MemoryStream(Convert.FromBase64String(function.Icon));
                    });
                }
                return null;
            }
        }

        public string Caption
        {
            get
            {
                return DataItem.Caption;
            }
        }

        public override bool IsRequired
        {
            // Buttons never count as required fields.
            get { return false; }
        }

        public override async Task BeginEdit()
        {
            await base.BeginEdit();
            await this.RaiseDataPropertiesChanged();
        }

        /// <summary>
        /// This override does not call the base EndEdit; it only refreshes the bound properties.
        /// </summary>
        public async override Task EndEdit()
        {
            await this.RaiseDataPropertiesChanged();
        }
    }
}

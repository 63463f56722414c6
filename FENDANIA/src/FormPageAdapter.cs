/*
 * Drives one form screen: it loads a form through FormProvider, builds a single page or a tabbed
 * page from the form's design containers, and keeps the toolbar, edit mode and view adapters in
 * step with the data. Loaded data goes into the CurrencyManager, and views are refreshed by
 * raising property changes on each view adapter's data context. Editing runs BeginEdit then
 * EndEdit. EndEdit saves either offline through the provider or online through SetData, and an
 * online save flags each ancestor adapter, which reloads the next time its page appears outside
 * edit mode. Server calls repeat while MainNavigationPage.CheckResult answers Retry, and static
 * helpers push a barcode scanner or a signature page whose result arrives through a
 * TaskCompletionSource.
 */
using FENDANIA.DataModel;
using static FENDANIA.QISession;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using Container = FENDANIA.DataModel.Container;
using Grid = Xamarin.Forms.Grid;

namespace FENDANIA
{
    /// <summary>
    /// The page this adapter builds points back to it through PageAdapter, and adapters opened from
    /// it form a chain through ParentPageAdapter that save and delete operations walk upward.
    /// </summary>
    public class FormPageAdapter
    {
        /// <summary>
        /// Created in LoadPage right after Page; SetupToolbarItems uses it outside edit mode, so
        /// toolbar setup outside edit mode can only work after LoadPage has created it.
        /// </summary>
        private RecordNavigationAdapter recordNavigatorAdapter;
        /// <summary>
        /// Null until LoadPage builds a FormPage or FormTabbedPage; RefreshOfflineMode checks it
        /// before touching the toolbar.
        /// </summary>
        public Page Page { get; protected set; }
        /// <summary>
        /// The same object as Page, used as the progress sink for long operations and retry
        /// prompts.
        /// </summary>
        public IOperationProgress OperationProgress { get; protected set; }
        /// <summary>
        /// Set by BeginEdit and cleared only when EndEdit's save succeeds; it chooses the toolbar
        /// layout and blocks the reload on appearing.
        /// </summary>
        public bool EditMode { get; private set; }
        public Form Form { get; protected set; }
        public FormCache FormCache { get; private set; }
        public AppConfiguration Configuration { get; private set; }
        public FENDANIA.Utils.CurrencyManager CurrencyManager { get; private set; }
        public MainNavigationPage MainNavigationPage { get; private set; }
        public List<IViewAdapter> ViewAdapters { get; private set; }
        public List<ActionAdapter> ActionAdapters { get; private set; }
        /// <summary>
        /// Key/value pairs that ReloadData sends as "key=value" lines in the macro data filter.
        /// </summary>
        public Dictionary<string, string> DataFilter { get; set; }
        /// <summary>
        /// Null for a top-level page; otherwise the adapter whose data is reloaded or flagged after
        /// this one saves or deletes.
        /// </summary>
        public FormPageAdapter ParentPageAdapter { get; private set; }
        public FormProvider FormProvider { get; private set; }

        /// <summary>
        /// Raised after PageIsShown has been updated, on both appearing and disappearing.
        /// </summary>
        public event EventHandler OnPageShowChanged;

        public bool PageIsShown { get; private set; }
        /// <summary>
        /// Set by a descendant through SetNeedsReloadParents and cleared at the end of ReloadData,
        /// whether or not the reload returned a form.
        /// </summary>
        public bool NeedsReloadData { get; set; }

        /// <summary>
        /// Field initializer, so it runs before the constructor body; it requires
        /// Application.Current to be the App with a QISession.
        /// </summary>
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

        public FormPageAdapter(MainNavigationPage mainNavigationPage, FormPageAdapter parentPageAdapter, FormProvider formProvider)
        {
            MainNavigationPage = mainNavigationPage;
            FormProvider = formProvider;
            ParentPageAdapter = parentPageAdapter;
            DataFilter = new Dictionary<string, string>();
            FormCache = ((App)Application.Current).QISession.FormCache;
            Configuration = ((App)Application.Current).QISession.Configuration;
            CurrencyManager = new Utils.CurrencyManager();
            ViewAdapters = new List<IViewAdapter>();
            ActionAdapters = new List<ActionAdapter>();
            // Listens on the shared navigation context so that switching offline mode refreshes
            // the views and rebuilds the toolbar.
            MainNavigationPage.NavigationContext.PropertyChanged += OfflineModeChanged;
        }

        /// <summary>
        /// Returns false when no page could be built or when the record navigator reports invalid
        /// navigation; in the second case Page already exists and an alert has been shown.
        /// </summary>
        public async Task<bool> LoadPage(IOperationProgress progress)
        {
            // preload form
            Form = await FormProvider.LoadForm(MainNavigationPage, null, null, null, progress);
            if (Form != null)
            {
                // create tabs determined by containers design
                CurrencyManager.LoadDataModule(Form.DataModule, FormProvider.MainDSPFID);
                var tabs = CreateTabs();
                // Example: one container and no description give one tab, so a plain FormPage. One
                // container plus a description gives two tabs, so a tabbed page. No design and no
                // description give zero tabs, which also ends in the tabbed branch.
                if (tabs.Count == 1)
                {
                    // no tabs
                    var page = new FormPage();
                    page.BindingContext = tabs[0];
                    page.PageAdapter = this;
                    OperationProgress = page;
                    Page = page;
                }
                else
                {
                    // with tabs
                    var tabbedPage = new FormTabbedPage();
                    tabbedPage.SetTabs(tabs);
                    tabbedPage.PageAdapter = this;
                    OperationProgress = tabbedPage;
                    Page = tabbedPage;
                }
                Page.Title = Form.Caption;
                Page.Appearing += PageAppearing;
                Page.Disappearing += PageDisapearing;
                recordNavigatorAdapter = new RecordNavigationAdapter(this);
                SetupToolbarItems();

                // Checked after the toolbar is built, so an invalid navigator still leaves a
                // complete page behind.
                if (recordNavigatorAdapter.IsNavigationInvalid)
                {
                    await MainNavigationPage.DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("TooManyRecordError"), Localization.GetText("AcceptButton"));
                    return false;
                }
                // Header Read 0 with Insert 1 marks an insert-only dataset: the page opens on a
                // fresh record already in edit mode.
                if (CurrencyManager.MainDataset != null && CurrencyManager.MainDataset.Header.Read == 0 && CurrencyManager.MainDataset.Header.Insert == 1)
                {
                    await DoInsert(CurrencyManager.MainDataset.DSPFID);
                }
                // Header Read 2 with Update 1 opens the page directly in edit mode, with focus
                // requested on the first view.
                if (CurrencyManager.MainDataset != null && CurrencyManager.MainDataset.Header.Read == 2 && CurrencyManager.MainDataset.Header.Update == 1)
                {
                    await BeginEdit();
                    RequestInitialFocus();
                }
            }
            return Page != null;
        }

        /// <summary>
        /// Event handlers are async void, so exceptions from ReloadData are not returned to any
        /// caller here.
        /// </summary>
        private async void PageAppearing(object sender, EventArgs e)
        {
            PageIsShown = true;
            if (OnPageShowChanged != null) OnPageShowChanged(this, EventArgs.Empty);

            // A page flagged by a child reloads only when not editing, so unsaved input is not
            // overwritten by server data.
            if (NeedsReloadData && !EditMode)
            {
                // The null-conditional makes a missing data module or dataset list compare as null
                // > 0, which is false, so no reload happens.
                if (Form.DataModule?.Datasets?.Count > 0)
                {
                    MainNavigationPage.BeginLongOperation(OperationProgress, Localization.GetText("LoadingData"));
                    await ReloadData();
                    SetupToolbarItems();
                    MainNavigationPage.EndLongOperation(OperationProgress);
                }
            }

            // One-shot 200 ms timer (the callback returns false), marshalled to the main thread,
            // which focuses the first view without raising the keyboard.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    FocusFirst(true);
                });
                return false;
            });
        }

        private void PageDisapearing(object sender, EventArgs e)
        {
            PageIsShown = false;
            if (OnPageShowChanged != null) OnPageShowChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the OfflineMode property of the navigation context triggers a refresh; other
        /// property changes are ignored.
        /// </summary>
        private async void OfflineModeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MasterNavigationDataContext.OfflineMode))
            {
                await RefreshOfflineMode();
            }
        }

        /// <summary>
        /// Views are refreshed one after another in ViewAdapters order; the toolbar is rebuilt
        /// because the delete action depends on offline mode.
        /// </summary>
        private async Task RefreshOfflineMode()
        {
            foreach (var va in ViewAdapters)
            {
                await va.DataContext.RaiseDataPropertiesChanged();
            }
            if (Page != null)
            {
                SetupToolbarItems();
            }
        }

        /// <summary>
        /// Container 0 acts as a shared header and is repeated in each tab. Example: containers [H,
        /// A, B] give tabs [H+A] and [H+B]. A single container [H] gives one tab [H]. A non-empty
        /// description adds a help tab at the end.
        /// </summary>
        private List<TabAdapter> CreateTabs()
        {
            var result = new List<TabAdapter>();
            if (Form.Design == null)
            {
                return result;
            }
            if (Form.Design.Containers.Count == 1)
            {
                // [Header][Tab][Footer]! 
                result.Add(new FormTabAdapter(this, new List<Container>() { Form.Design.Containers[0] }));
            }
            else
            {
                // [Header][Tab_2]...[Tab_N][Footer]
                for (int i = 1; i < Form.Design.Containers.Count; i++)
                {
                    result.Add(new FormTabAdapter(this, new List<Container>() { Form.Design.Containers[0], Form.Design.Containers[i] }));
                }
            }
            if (!string.IsNullOrEmpty(Form.Description))
            {
                result.Add(new HelpTabAdapter(Form.Description));
            }
            return result;
        }

        protected async Task ShowRequiredFieldsError(Page page, StringBuilder sb)
        {
            await page.DisplayAlert(Localization.GetText("AppTitle"), sb.ToString(), Localization.GetText("AcceptButton"));
        }

        /// <summary>
        /// Uses &amp;= rather than a short-circuit, so each view adapter runs IsValid and appends
        /// its message to sb even after an earlier one failed.
        /// </summary>
        protected bool CheckRequiredFields(StringBuilder sb)
        {
            var result = true;
            ViewAdapters.ForEach((v) =>
            {
                result &= v.IsValid(sb);
            });
            return result;
        }

        /// <summary>
        /// Sends the form and loops while CheckResult answers Retry. It returns false only on
        /// Cancel; any other answer counts as success. On success, server-flagged invalid data
        /// triggers a full reload; otherwise the server's module is merged into the local one and
        /// committed, then currency and views are refreshed.
        /// </summary>
        public async Task<bool> SetData(Form form, string progressText)
        {
            ResultStatusActionEnum action = ResultStatusActionEnum.Cancel;
            FormResult resultData;
            do
            {
                if (OperationProgress != null) OperationProgress.SetMessage(progressText);
                // The progress text is set again before each attempt, so a retry shows the same
                // message as the first try.
                action = await MainNavigationPage.CheckResult(resultData = await ((App)Application.Current).QISession.SetDataAsync(form), OperationProgress);
            } while (action == ResultStatusActionEnum.Retry);
            if (action == ResultStatusActionEnum.Cancel)
            {
                return false;
            }
            else
            {
                if (resultData.Form.DataModule.InvalidData)
                {
                    await ReloadData();
                }
                else
                {
                    FormHelper.MergeDataModules(form.DataModule, resultData.Form.DataModule, true);
                    FormHelper.CommitDataModule(form.DataModule);
                    CurrencyManager.RefreshCurrentRecords();
                    RefreshData();
                }
            }
            return true;
        }

        /// <summary>
        /// Same retry-and-merge flow as SetData, but through ProcessDataAsync; DoInsert uses it to
        /// prepare a new record on the server.
        /// </summary>
        public async Task<bool> ProcessData(Form form, string progressText)
        {
            ResultStatusActionEnum action = ResultStatusActionEnum.Cancel;
            FormResult resultData;
            do
            {
                if (OperationProgress != null) OperationProgress.SetMessage(progressText);
                action = await MainNavigationPage.CheckResult(resultData = await ((App)Application.Current).QISession.ProcessDataAsync(form), OperationProgress);
            } while (action == ResultStatusActionEnum.Retry);
            if (action == ResultStatusActionEnum.Cancel)
            {
                return false;
            }
            else
            {
                if (resultData.Form.DataModule.InvalidData)
                {
                    await ReloadData();
                }
                else
                {
                    FormHelper.MergeDataModules(form.DataModule, resultData.Form.DataModule, true);
                    FormHelper.CommitDataModule(form.DataModule);
                    CurrencyManager.RefreshCurrentRecords();
                    RefreshData();
                }
            }
            return true;
        }

        /// <summary>
        /// The inserted record becomes current first. Only when online and the main header has
        /// InsertMode 1 does the form go through ProcessData, and that happens before the views
        /// refresh and edit mode starts.
        /// </summary>
        public async Task DoInsert(string DSPFID)
        {
            CurrencyManager.SetCurrentRecord(DSPFID, FormHelper.InsertRecord(CurrencyManager, CurrencyManager.GetCurrentDataset(DSPFID)));
            if (!MainNavigationPage.NavigationContext.OfflineMode && NeedsProcessDataOnInsert)
            {
                await ProcessData(Form, Localization.GetText("LoadingPreparation"));
            }
            RefreshData();
            await BeginEdit();
            RequestInitialFocus();
        }

        /// <summary>
        /// Deletes by marking the current record with a Delete event and saving the whole form
        /// through SetData. On success the parent is reloaded and this page is popped.
        /// </summary>
        private async Task DoDelete(string DSPFID)
        {
            var record = CurrencyManager.GetCurrentRecord(DSPFID);
            // The previous event is kept so that a failed save can restore the record exactly as
            // it was.
            var recordEvent = record.Event;
            record.Event = Record.RecordEventEnum.Delete;
            CurrencyManager.SetCurrentRecord(DSPFID, null);
            MainNavigationPage.BeginLongOperation(OperationProgress, Localization.GetText("DeletingRecord"));
            if (!await SetData(Form, Localization.GetText("DeletingRecord")))
            {
                // a refused or cancelled delete keeps the record and the page
                record.Event = recordEvent;
                CurrencyManager.SetCurrentRecord(DSPFID, record);
                MainNavigationPage.EndLongOperation(OperationProgress);
                return;
            }
            // The parent is reloaded at once rather than flagged, because this page is about to be
            // popped and the parent is shown next.
            if (ParentPageAdapter != null)
            {
                await ParentPageAdapter.ReloadData();
            }
            // The progress display is ended before popping, so it does not stay over the parent
            // page.
            MainNavigationPage.EndLongOperation(OperationProgress);
            await MainNavigationPage.PopAsync();
        }

        /// <summary>
        /// The base version handles nothing and returns false; derived adapters can override it.
        /// </summary>
        public virtual async Task<bool> ExecuteGridDefaultAction(string DSPFID, Record record)
        {
            return false;
        }

        /// <summary>
        /// Reloads the form from the provider and merges the result into the existing
        /// Form.DataModule, so views keep their bound objects.
        /// </summary>
        public async Task ReloadData()
        {
            // create the param filter from attributes and values
            string macroDataFilter = null;
            if (DataFilter != null)
            {
                // Example: {"A":"1","B":"2"} becomes "A=1" and "B=2" joined by
                // Environment.NewLine.
                macroDataFilter = String.Join(Environment.NewLine, DataFilter.ToList().ConvertAll<string>(p => { return string.Format("{0}={1}", p.Key, p.Value); }).ToArray());
            }
            // check for insert records
            string insertRecords = null;
            string initialMasterRecID = null;
            // For an insert-only main dataset, the RecIDs of its records, with empty ones skipped,
            // are sent joined by ';' (for example "R1;R3"), along with Form.PFID as the initial
            // master ID.
            if (CurrencyManager.MainDataset != null && CurrencyManager.MainDataset.Header.Read == 0 && CurrencyManager.MainDataset.Header.Insert == 1)
            {
                insertRecords = String.Join(";", CurrencyManager.MainDataset.Records.ConvertAll<string>(r => { return r.RecID; }).FindAll(s => { return !string.IsNullOrEmpty(s); }).ToArray());
                initialMasterRecID = Form.PFID;
            }
            var refreshedForm = await FormProvider.LoadForm(MainNavigationPage, initialMasterRecID, insertRecords, macroDataFilter, null);
            if (refreshedForm != null)
            {
                // Merged with the flag set to false here, whereas the save and macro paths pass
                // true; the currency manager is then reloaded from the merged module.
                FormHelper.MergeDataModules(Form.DataModule, refreshedForm.DataModule, false);
                CurrencyManager.LoadDataModule(Form.DataModule, FormProvider.MainDSPFID);
                RefreshData();
            }
            NeedsReloadData = false;
        }

        /// <summary>
        /// Each action becomes one toolbar item. Only the third OnPlatform argument differs: on
        /// that platform destroy actions go to the secondary area, and everywhere else all actions
        /// are primary.
        /// </summary>
        protected void BuildExpandedToolbar(List<ActionAdapter> actionAdapters)
        {
            actionAdapters.ForEach((aa) =>
            {
                Page.ToolbarItems.Add(new ToolbarItem(aa.Caption, aa.Icon, aa.Execute, ToolbarItemOrder.Default)
                {
                    Order = Device.OnPlatform<ToolbarItemOrder>(ToolbarItemOrder.Primary, ToolbarItemOrder.Primary, aa.IsDestroy ? ToolbarItemOrder.Secondary : ToolbarItemOrder.Primary)
                });
            });
        }

        /// <summary>
        /// Windows desktop gets the expanded layout. Elsewhere, two or more actions collapse into
        /// one button that opens an action sheet, a single action gets its own button, and zero
        /// actions add nothing.
        /// </summary>
        protected void BuildCompactToolbar(List<ActionAdapter> actionAdapters)
        {
            if (Device.OS == TargetPlatform.Windows && Device.Idiom == TargetIdiom.Desktop)
            {
                BuildExpandedToolbar(actionAdapters);
            }
            else
            {
                if (actionAdapters.Count > 1)
                {
                    // add a fake cancel action for displayactionsheet
                    actionAdapters.Add(new ActionAdapter(Localization.GetText("CancelButton"), null, false, null, false, true, null, () => { }));
                    Page.ToolbarItems.Add(new ToolbarItem(Localization.GetText("EditAction"), "Images/actions.png", async () =>
                    {
                        // Only the first destroy action becomes the sheet's destruction button.
                        // The remaining non-cancel, non-destroy actions are listed by caption.
                        var destroyAction = actionAdapters.Find((a) => { return a.IsDestroy; });
                        string result = await Page.DisplayActionSheet(Localization.GetText("ActionsTitle"), actionAdapters.Find(a => a.IsCancel).Caption, destroyAction != null ? destroyAction.Caption : null, actionAdapters.FindAll((i) => { return !i.IsCancel && !i.IsDestroy; }).ConvertAll<string>((i) => { return i.Caption; }).ToArray());
                        // The choice is matched back by caption, so duplicate captions run the
                        // first match. Picking Cancel returns its caption, which finds the no-op
                        // cancel adapter and then rebuilds the toolbar.
                        if (!string.IsNullOrEmpty(result))
                        {
                            actionAdapters.Find((i) => { return i.Caption == result; }).Execute();
                            SetupToolbarItems();
                        }
                    }));
                }
                else
                {
                    if (actionAdapters.Count == 1)
                    {
                        // With one action the button runs it directly and rebuilds the toolbar
                        // after Execute returns.
                        Page.ToolbarItems.Add(new ToolbarItem(actionAdapters[0].Caption, actionAdapters[0].Icon, () =>
                        {
                            actionAdapters[0].Execute();
                            SetupToolbarItems();
                        }, ToolbarItemOrder.Default));
                    }
                }
            }
        }

        /// <summary>
        /// Clears the toolbar first, so repeated calls never duplicate items. In edit mode only
        /// Save is offered, plus debug and function actions. Outside edit mode, insert, edit and
        /// delete are offered according to view permissions, and view adapter items and record
        /// navigation items go straight onto the toolbar.
        /// </summary>
        public virtual void SetupToolbarItems()
        {
            Page.ToolbarItems.Clear();
            var primaryActions = new List<ActionAdapter>();
            var secondaryActions = new List<ActionAdapter>();

            if (Configuration.DebugMode)
            {
                primaryActions.Add(new ActionAdapter(Localization.GetText("DebugTabTitle"), null, false, "Images/debug.png", false, false, null, async () =>
                {
                    await MainNavigationPage.PushAsync(new DebugPage(Form));
                }));
            }

            if (EditMode)
            {
                // save action
                secondaryActions.Add(new ActionAdapter(Localization.GetText("SaveAction"), null, false, "Images/save.png", false, false, null, async () =>
                {
                    await EndEdit();
                }));
            }
            else
            {
                // Insert, edit and delete are offered only for the main dataset; without one, only
                // view items, navigation, debug and function actions remain.
                var ds = CurrencyManager.MainDataset;
                if (ds != null)
                {
                    // insert / edit / delete actions
                    if (AllowInsert(ds.DSPFID))
                    {
                        primaryActions.Add(new ActionAdapter(Localization.GetText("InsertButton"), null, false, "Images/add.png", false, false, null, async () =>
                        {
                            await DoInsert(ds.DSPFID);
                        }));
                    }
                    if (AllowEdit(ds.DSPFID))
                    {
                        secondaryActions.Add(new ActionAdapter(Localization.GetText("EditAction"), null, false, "Images/edit.png", false, false, null, async () =>
                        {
                            await BeginEdit();
                            RequestInitialFocus();
                        }));
                    }
                    // Delete is withheld in offline mode, because DoDelete needs an online
                    // SetData; this is why an offline switch rebuilds the toolbar.
                    if (AllowDelete(ds.DSPFID) && !MainNavigationPage.NavigationContext.OfflineMode)
                    {
                        // The true argument marks this action as destroy, which puts it in the
                        // action sheet's destruction slot or the secondary area on the expanded
                        // Windows layout.
                        primaryActions.Add(new ActionAdapter(Localization.GetText("DeleteAction"), null, false, "Images/delete.png", true, false, null, async () =>
                        {
                            await DoDelete(ds.DSPFID);
                        }));
                    }
                }

                // add toolbar items from view models
                ViewAdapters.ForEach((va) =>
                {
                    var items = va.CreateToolbarItems();
                    if (items != null)
                    {
                        items.ForEach((item) =>
                        {
                            Page.ToolbarItems.Add(item);
                        });
                    }
                });

                // add record navigation actions
                recordNavigatorAdapter.CreateToolbarItems(Page);
            }

            // add function actions
            primaryActions.AddRange(FormProvider.CreateActionAdapters(MainNavigationPage, this));

            // Primary actions are added after the items placed directly above, so the actions
            // button or single action follows them; secondary actions such as Save or Edit come
            // last.
            BuildCompactToolbar(primaryActions);
            BuildExpandedToolbar(secondaryActions);
        }

        /// <summary>
        /// Iterates over a copy of the list, so a change to ViewAdapters during the
        /// property-changed callbacks cannot break the loop.
        /// </summary>
        public void RefreshData()
        {
            // refresh all views
            var adapters = new List<IViewAdapter>(ViewAdapters);
            adapters.ForEach(v => { v.DataContext.RaiseDataPropertiesChanged(); });
        }

        /// <summary>
        /// An unchanged form counts as saved without contacting the server. Failed required-field
        /// checks show the collected messages and return false.
        /// </summary>
        private async Task<bool> SaveForm(Form form)
        {
            // nothing to save
            if (!FormHelper.IsChanged(form))
            {
                return true;
            }
            bool result = false;
            var sb = new StringBuilder();
            if (!CheckRequiredFields(sb))
            {
                await ShowRequiredFieldsError(Page, sb);
            }
            else
            {
                // open a dialog for save online / offline only in offline mode
                var offlineMode = MainNavigationPage.NavigationContext.OfflineMode;
                if (offlineMode)
                {
                    // DisplayAlert returns true for the accept button "OnlineSave", so offlineMode
                    // is negated: choosing online clears it and choosing offline keeps it.
                    offlineMode = !await MainNavigationPage.DisplayAlert(Localization.GetText("OfflineMode"), Localization.GetText("OfflineOrOnlineSaveQuestion"), Localization.GetText("OnlineSave"), Localization.GetText("OfflineSave"));
                }

                if (offlineMode)
                {
                    // An offline save stores a clone under the page title and Subtitle and reports
                    // success, but it does not flag the parent pages for reload.
                    FormProvider.SaveFormOffline(this, Page.Title, Subtitle, FormHelper.CloneForOfflineSave(CurrencyManager, Form));
                    result = true;
                }
                else
                {
                    MainNavigationPage.BeginLongOperation(OperationProgress, Localization.GetText("SavingFormText", Form.Caption));
                    result = await SetData(form, Localization.GetText("SavingFormText", Form.Caption));
                    if (result)
                    {
                        // Only a successful online save marks the ancestors, so they reload the
                        // next time they appear.
                        SetNeedsReloadParents();
                    }
                    MainNavigationPage.EndLongOperation(OperationProgress);
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the whole ancestor chain. Example: saving on a grandchild flags both the parent
        /// and the grandparent.
        /// </summary>
        public void SetNeedsReloadParents()
        {
            var parent = ParentPageAdapter;
            while (parent != null)
            {
                parent.NeedsReloadData = true;
                parent = parent.ParentPageAdapter;
            }
        }

        /// <summary>
        /// EditMode is set and the toolbar rebuilt before the views enter edit mode, so Save
        /// replaces the view-mode actions at once.
        /// </summary>
        public virtual async Task BeginEdit()
        {
            // start editing
            EditMode = true;
            SetupToolbarItems();
            // begin edit on all views
            foreach (var v in ViewAdapters)
            {
                await v.DataContext.BeginEdit();
            }
        }

        /// <summary>
        /// One-shot 200 ms timer, marshalled to the main thread. The keyboard is suppressed
        /// everywhere except Windows, where noKeyboard is false.
        /// </summary>
        public void RequestInitialFocus()
        {
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    FocusFirst(Device.OS != TargetPlatform.Windows);
                });
                return false;
            });
        }

        // focus first focusable view
        public void FocusFirst(bool noKeyboard)
        {
            foreach (var v in ViewAdapters)
            {
                if (v.Focus(noKeyboard))
                {
                    break;
                }
            }
        }

        // focus next focusable view
        public async Task FocusNext(IViewAdapter current)
        {
            if (Device.OS != TargetPlatform.Windows)
            {
                return;
            }
            var found = true;
            foreach (var v in ViewAdapters)
            {
                // wait until locate current
                if (found)
                {
                    if (current == v)
                    {
                        found = false;
                    }
                }
                else
                {
                    if (v.Focus(false))
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Each view gets EndingEdit before the save. EditMode, the views' EndEdit and the toolbar
        /// change only when SaveForm succeeds, so a failed or refused save leaves the page in edit
        /// mode.
        /// </summary>
        public virtual async Task<bool> EndEdit()
        {
            // end editing
            foreach (var v in ViewAdapters)
            {
                await v.DataContext.EndingEdit();
            }
            var result = await SaveForm(Form);
            if (result)
            {
                EditMode = false;
                // end edit on all views
                foreach (var v in ViewAdapters)
                {
                    await v.DataContext.EndEdit();
                }
                SetupToolbarItems();
            }
            return result;
        }

        /// <summary>
        /// True if any view adapter permits the operation on that dataset; with no view adapters
        /// the answer is false. AllowInsert and AllowDelete follow the same rule.
        /// </summary>
        public bool AllowEdit(string DSPFID)
        {
            return ViewAdapters.Exists((va) => { return va.DataContext.AllowEdit(DSPFID); });
        }

        public bool AllowInsert(string DSPFID)
        {
            return ViewAdapters.Exists((va) => { return va.DataContext.AllowInsert(DSPFID); });
        }

        public bool AllowDelete(string DSPFID)
        {
            return ViewAdapters.Exists((va) => { return va.DataContext.AllowDelete(DSPFID); });
        }

        /// <summary>
        /// True only with a main dataset whose header exists and has InsertMode 1; DoInsert then
        /// asks the server to process the new record.
        /// </summary>
        public bool NeedsProcessDataOnInsert
        {
            get
            {
                var ds = CurrencyManager.MainDataset;
                return ds != null && ds.Header != null && ds.Header.InsertMode == 1;
            }
        }

        public string Title
        {
            get
            {
                return Form.Caption;
            }
        }

        /// <summary>
        /// The first non-empty LabelText in ViewAdapters order, or null if there is none; SaveForm
        /// uses it as the offline save subtitle.
        /// </summary>
        public string Subtitle
        {
            get
            {
                foreach (var v in ViewAdapters)
                {
                    if (!string.IsNullOrEmpty(v.LabelText))
                    {
                        return v.LabelText;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the scanned text, or null when the barcode service is unavailable, camera
        /// permission is refused on Android, or the user leaves the scanner page. The scanning flag
        /// makes sure the first of scan or leave decides the result, and it also stops the focus
        /// timer.
        /// </summary>
        public async static Task<string> ScanBarcode(Page parentPage)
        {
            var Localization = ((App)Application.Current).QISession.LocalizationManager;
            if (CorePCL.ServiceLocator.Instance.GetService<CorePCL.IBarcodeService>().IsAvailable())
            {
                if (Device.OS == TargetPlatform.Android)
                {
                    // verify if request is needed
                    if (await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>() != PermissionStatus.Granted)
                    {
                        // Permission is requested only if it is not already granted; a refusal
                        // returns null before any page is pushed.
                        if (await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>() != PermissionStatus.Granted)
                        {
                            return null;
                        }
                    }
                }

                var tcs = new TaskCompletionSource<string>();

                // torch button
                var torchButton = CorePCL.FormFactory.CreateButton(Localization.GetText("FlashText"), null, null, CorePCL.FormFactory.ButtonStyle.Primary);
                torchButton.VerticalOptions = LayoutOptions.End;
                torchButton.HorizontalOptions = LayoutOptions.Center;
                torchButton.Margin = new Thickness(20);
                torchButton.WidthRequest = 120;

                // scan line
                var line = new BoxView()
                {
                    BackgroundColor = Theme.Red,
                    Opacity = 0.6,
                    HeightRequest = 1,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // overlay view
                var overlay = new Grid();
                // The overlay grid stacks the torch button at the bottom center and a thin red
                // line across the middle as an aiming guide.
                overlay.Children.Add(torchButton);
                overlay.Children.Add(line);

                // scanner
                var scanning = true;
                var page = new ZXingScannerPage(null, overlay) { Title = Localization.GetText("BarcodeActionButton") };
                var configuration = ((App)Application.Current).QISession.Configuration;
                page.Appearing += (object sender, EventArgs e) =>
                {
                    // A torch saved as on is switched on again one second after the scanner
                    // appears, on the main thread.
                    if (configuration.BarcodeTorchOn)
                    {
                        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                page.ToggleTorch();
                            });
                            return false;
                        });
                    }
                };
                page.Disappearing += (object sender, EventArgs e) =>
                {
                    if (scanning)
                    {
                        // the closed page stops scanning, so its auto-focus timer ends
                        scanning = false;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // if back button pressed, return null
                            tcs.TrySetResult(null);
                        });
                    }
                };
                // Toggles the device torch and the saved flag together and commits the
                // configuration, so the next scan starts in the same torch state.
                torchButton.Clicked += async (object sender, EventArgs e) =>
                {
                    page.ToggleTorch();
                    // save torch on state
                    configuration.BarcodeTorchOn = !configuration.BarcodeTorchOn;
                    await configuration.Commit();
                };

                // Repeats every 3 seconds: auto-focus runs while scanning, and returning false
                // ends the timer once scanning stops.
                Device.StartTimer(new TimeSpan(0, 0, 0, 3, 000), () =>
                {
                    if (scanning)
                    {
                        page.AutoFocus();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
                // Only the first result counts. Scanning is cleared before completing, so the
                // Disappearing handler raised by the PopAsync below finds it false and does not
                // replace the text with null.
                page.OnScanResult += (r) =>
                {
                    if (scanning)
                    {
                        scanning = false;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            tcs.TrySetResult(r.Text);
                            // leave scanner page
                            await parentPage.Navigation.PopAsync();
                        });
                    }
                };
                await parentPage.Navigation.PushAsync(page);
                // Awaits until a scan or a departure from the scanner page completes the task.
                return await tcs.Task;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Shows a modal page with a square signature pad above equal-width Accept and Cancel
        /// buttons. Accept yields the strokes encoded by SignatureData together with the pad's
        /// size; Cancel yields null. Either button closes the modal.
        /// </summary>
        public async static Task<string> ShowSignaturePage(Page parentPage)
        {
            var tcs = new TaskCompletionSource<string>();
            var Localization = ((App)Application.Current).QISession.LocalizationManager;
            // display signature page
            var signaturePad = new SignaturePad.Forms.SignaturePadView();
            signaturePad.CaptionText = Localization.GetText("SignaturePadPrompt");
            signaturePad.CaptionTextColor = Theme.Blue;
            signaturePad.ClearText = Localization.GetText("SignaturePadClear");
            signaturePad.ClearTextColor = Theme.Red;
            signaturePad.SignatureLineColor = Theme.Blue;
            var squareFrame = new SquareHolderView(
                new Frame()
                {
                    Content = signaturePad,
                    HasShadow = false,
                    CornerRadius = 6,
                    BorderColor = Theme.LightRed,
                    BackgroundColor = Theme.White
                }, 1);
            squareFrame.HorizontalOptions = LayoutOptions.CenterAndExpand;
            squareFrame.VerticalOptions = LayoutOptions.CenterAndExpand;

            var acceptButton = CorePCL.FormFactory.CreateButton(Localization.GetText("AcceptButton"), null, null, CorePCL.FormFactory.ButtonStyle.Primary);
            acceptButton.Clicked += async (object s, EventArgs e) =>
            {
                // Each stroke is turned into a List of points, and the pad's width and height are
                // passed so the strokes can be scaled.
                tcs.TrySetResult(SignatureData.SignaturePadDataToBase64String(signaturePad.Strokes.ToList<IEnumerable<Xamarin.Forms.Point>>().ConvertAll<List<Point>>(x => x.ToList<Point>()), signaturePad.Width, signaturePad.Height));
                await parentPage.Navigation.PopModalAsync();
            };
            var cancelButton = CorePCL.FormFactory.CreateButton(Localization.GetText("CancelButton"), null, null, CorePCL.FormFactory.ButtonStyle.Primary);
            cancelButton.Clicked += async (object s, EventArgs e) =>
             {
                 // a cancelled signature returns null
                 tcs.TrySetResult(null);
                 await parentPage.Navigation.PopModalAsync();
             };

            var buttons = new Grid();
            buttons.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            buttons.Children.Add(acceptButton, 0, 0);
            buttons.Children.Add(cancelButton, 1, 0);
            buttons.ColumnSpacing = 8;

            var signaturePage = new ContentPage();
            signaturePage.Title = Localization.GetText("SignatureActionButton");

            var content = new Grid();
            // The star row gives the pad the remaining height, and the auto row sizes to the
            // button grid.
            content.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            content.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            content.Children.Add(squareFrame, 0, 0);
            content.Children.Add(buttons, 0, 1);
            content.Padding = 8;
            content.RowSpacing = 8;

            signaturePage.Content = content;
            await parentPage.Navigation.PushModalAsync(signaturePage);
            return await tcs.Task;
        }

        /// <summary>
        /// Runs a form function looked up by PFPFID and branches on its FunctionType. Each branch
        /// that has to save first stops when EndEdit fails.
        /// </summary>
        public async Task ExecuteFunction(string PFPFID, string caption)
        {
            var function = Form.Functions.Find((f) => { return f.PFPFID == PFPFID; });
            switch (function.FunctionType)
            {
                case (int)Function.FunctionTypeEnum.Webbrowser:
                    // Unsaved edits are saved before another form page opens; a refused save
                    // cancels the navigation.
                    if (EditMode)
                    {
                        ViewAdapters.ForEach((va) => { va.DataContext.EndingEdit(); });
                        var confirmEdit = await EndEdit();
                        if (!confirmEdit)
                        {
                            return;
                        }
                    }
                    string initialMasterRecID = null;
                    // The master ID comes from the current record of the function's dataset, or
                    // else its first record.
                    if (!string.IsNullOrEmpty(function.DSPFID) && CurrencyManager.GetCurrentRecordOrFirst(function.DSPFID) != null)
                    {
                        initialMasterRecID = function.GetRecordMasterId(CurrencyManager.GetCurrentRecordOrFirst(function.DSPFID));
                    }
                    // The page is marked busy while ShowFormPage runs, with this adapter passed as
                    // the parent.
                    Page.IsBusy = true;
                    await MainNavigationPage.ShowFormPage(this, PFPFID, initialMasterRecID);
                    Page.IsBusy = false;
                    break;
                case (int)Function.FunctionTypeEnum.Macro:
                    ViewAdapters.ForEach((va) => { va.DataContext.EndingEdit(); });
                    // The form is saved first only when the function has SaveDS 1 and the page is
                    // editing; otherwise the macro runs on the unsaved data.
                    if (function.SaveDS == 1 && EditMode)
                    {
                        var confirmEdit = await EndEdit();
                        if (!confirmEdit)
                        {
                            return;
                        }
                    }
                    MainNavigationPage.BeginLongOperation(OperationProgress, caption == null ? Localization.GetText("ExecutingMacro") : caption);
                    var action = ResultStatusActionEnum.Cancel;
                    FormResult resultData = null;
                    // Repeats the macro while CheckResult answers Retry; only Ok applies the
                    // result below.
                    do
                    {
                        action = await MainNavigationPage.CheckResult(resultData = await ((App)Application.Current).QISession.ExecuteFunctionAsync(function.PFPFID, Form, function.DSPFID, CurrencyManager.GetCurrentRecord(function.DSPFID)), OperationProgress);
                        if (action == ResultStatusActionEnum.Cancel)
                        {
                            action = ResultStatusActionEnum.Cancel;
                        }
                    }
                    while (action == ResultStatusActionEnum.Retry);
                    MainNavigationPage.EndLongOperation(OperationProgress);
                    if (action == ResultStatusActionEnum.Ok)
                    {
                        // The result is merged and both modules committed. The current record of
                        // the function's dataset then moves to the first record from the result.
                        var anyChanges = FormHelper.MergeDataModules(Form.DataModule, resultData.Form.DataModule, true);
                        FormHelper.CommitDataModule(Form.DataModule);
                        FormHelper.CommitDataModule(resultData.Form.DataModule);
                        CurrencyManager.SetCurrentRecordToFirstFromDataModule(function.DSPFID, resultData.Form.DataModule);
                        RefreshData();
                        // If the macro left changes, the page enters edit mode so the user can
                        // save them; otherwise an open edit is closed through EndEdit.
                        if (FormHelper.IsChanged(resultData.Form))
                        {
                            await BeginEdit();
                            RequestInitialFocus();
                        }
                        else
                        {
                            if (EditMode)
                            {
                                await EndEdit();
                            }
                        }
                        // Ancestors are flagged only when the merge reported changes.
                        if (anyChanges)
                        {
                            SetNeedsReloadParents();
                        }
                        SetupToolbarItems();
                    }
                    break;
                case (int)Function.FunctionTypeEnum.Special:
                    switch (function.SpecFunctionType)
                    {
                        case (int)Function.SpecFunctionTypeEnum.Back1:
                            // Back1 pops only after any open edit saves successfully.
                            var confirmEdit = EditMode ? await EndEdit() : true;
                            if (confirmEdit)
                            {
                                await MainNavigationPage.PopAsync();
                            }
                            break;
                        case (int)Function.SpecFunctionTypeEnum.Back2:
                            // Back2 pops at once; any unsaved edits are not saved.
                            await MainNavigationPage.PopAsync();
                            break;
                        case (int)Function.SpecFunctionTypeEnum.BackAndInsert:
                            // BackAndInsert saves any open edit, then, if the main dataset is
                            // insert-only (Read 0, Insert 1), starts a new record through
                            // DoInsert.
                            var allowInsert = EditMode ? await EndEdit() : true;
                            if (allowInsert)
                            {
                                var masterDataset = CurrencyManager.MainDataset;
                                if (masterDataset != null && masterDataset.Header.Read == 0 && masterDataset.Header.Insert == 1)
                                {
                                    // insert a row on calling form
                                    await DoInsert(CurrencyManager.MainDataset.DSPFID);
                                }
                            }
                            break;
                        default:
                            // nothing
                            break;
                    }
                    break;
            }
        }
    }
}

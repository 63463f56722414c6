/*
 * Loads forms online or from the offline cache, builds the extra toolbar actions for a form page,
 * and walks a form's child forms recursively, either to cache them for offline use or to open each
 * one in turn. In online loading, a data fetch comes first and its timestamp selects a cached
 * layout. The layout is fetched only when that lookup misses, and the data module is then merged
 * into it. Offline loading reads the same two cache entries in the same order. The caching walk
 * splits a 0–1 progress range across functions, datasets and records, and shares one visited list
 * to skip repeats.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
    /// <summary>
    /// Form provider bound to one function id and master id pair. The navigation context passed in
    /// decides whether loading goes online or offline.
    /// </summary>
    public class DefaultFormProvider : FormProvider
    {
        private string functionId;
        private string masterId;
        private MasterNavigationDataContext navigationDataContext;

        public DefaultFormProvider(string functionId, string masterId, MasterNavigationDataContext navigationDataContext) : base()
        {
            this.functionId = functionId;
            this.masterId = masterId;
            this.navigationDataContext = navigationDataContext;
        }

        /// <summary>
        /// Chooses the offline or online path from the navigation context's OfflineMode. The
        /// override ids and the data filter are used only online. Offline always uses the ids given
        /// to the constructor.
        /// </summary>
        public override async Task<Form> LoadForm(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress)
        {
            if (this.navigationDataContext.OfflineMode)
            {
                return await LoadFormOffline(mainNavigationPage, progress);
            }
            else
            {
                return await LoadFormOnline(mainNavigationPage, overridenFunctionId, overridenMasterId, dataFilter, progress);
            }
        }

        /// <summary>
        /// Runs in two phases. First it fetches the data, which gives the timestamp and data
        /// module. Then it gets the layout for that timestamp from the cache, or fetches it when
        /// missing. It returns null if the user cancels either fetch.
        /// </summary>
        private async Task<Form> LoadFormOnline(MainNavigationPage mainNavigationPage, string overridenFunctionId, string overridenMasterId, string dataFilter, IOperationProgress progress)
        {
            Form form = null;

            if (progress != null)
            {
                progress.SetMessage(this.Localization.GetText("LoadingData"));
            }

            // A null override keeps the id from the constructor, while an empty string still
            // overrides it.
            var functionId = overridenFunctionId != null ? overridenFunctionId : this.functionId;
            var masterId = overridenMasterId != null ? overridenMasterId : this.masterId;

            var status = QISession.ResultStatusActionEnum.Cancel;

            QISession.FormResult resultData;
            // CheckResult decides what happens next. Retry repeats the fetch, Cancel stops
            // loading, and any other status goes on with resultData.
            do
            {
                resultData = await this.QISession.GetFormAsync(functionId, masterId, false, true, dataFilter);

                status = await mainNavigationPage.CheckResult(resultData, progress);
                if (status == QISession.ResultStatusActionEnum.Cancel)
                {
                    return null;
                }
            } while (status == QISession.ResultStatusActionEnum.Retry);

            // Cached before the layout is looked up, so that LoadFormOffline can later find this
            // data under the same function and master ids.
            await this.QISession.FormCache.UpdateFormData(functionId, masterId, resultData.Form);

            if (progress != null)
            {
                progress.SetMessage(this.Localization.GetText("LoadingForm"));
            }

            // In debug mode the cache lookup is skipped, so form stays null and the layout is
            // always fetched fresh.
            if (!this.QISession.Configuration.DebugMode)
            {
                form = await this.QISession.FormCache.GetForm(functionId, resultData.Form.TimeStamp);
            }

            if (form == null)
            {
                QISession.FormResult resultForm;
                do
                {
                    // This second request passes true,false and no data filter, unlike the first
                    // call's false,true and dataFilter. It is stored below under the data result's
                    // timestamp.
                    resultForm = await ((App)Application.Current).QISession.GetFormAsync(functionId, masterId, true, false, null);
                    status = await mainNavigationPage.CheckResult(resultForm, progress);
                    if (status == QISession.ResultStatusActionEnum.Cancel)
                    {
                        return null;
                    }
                } while (status == QISession.ResultStatusActionEnum.Retry);

                await this.QISession.FormCache.UpdateForm(functionId, resultData.Form.TimeStamp, resultForm.Form);

                form = resultForm.Form;

                Log.WriteLine($"form == null, updating cache for {resultData.Form.PFID}");
            }
            else
            {
                Log.WriteLine($"form {form.PFID} found in cache!");
            }

            if (progress != null)
            {
                progress.SetMessage(this.Localization.GetText("LoadingPreparation"));
            }

            // The layout comes from the cache or the second fetch, so the freshly loaded data
            // module from the first call is merged into it.
            FormHelper.MergeDataModules(form.DataModule, resultData.Form.DataModule);

            return form;
        }

        /// <summary>
        /// Returns null when either the cached data or the cached layout is missing, so the caller
        /// has to handle a form that is not available offline.
        /// </summary>
        private async Task<Form> LoadFormOffline(MainNavigationPage mainNavigationPage, IOperationProgress progress)
        {
            if (functionId == null)
            {
                // This sets the field itself, so after this call CreateActionAdapters sees the
                // main menu id and not null.
                functionId = this.QISession.Configuration.SessionConfiguration.MainMenuID;
            }

            var dataForm = await this.QISession.FormCache.GetFormData(functionId, this.masterId);
            if (dataForm == null)
            {
                return null;
            }

            // The layout key uses PFPFID when it is present and falls back to PFID. It must match
            // the key that CacheChild stores layouts under.
            var form = await this.QISession.FormCache.GetForm(dataForm.PFPFID != null ? dataForm.PFPFID : dataForm.PFID, dataForm.TimeStamp);
            if (form == null)
            {
                return null;
            }

            FormHelper.MergeDataModules(form.DataModule, dataForm.DataModule);

            return form;
        }

        /// <summary>
        /// Adds actions to the base list in this order: Refresh when not editing, then a favourite
        /// toggle, ShowAllForms in debug mode, copy link, and, when online, make available offline.
        /// The main menu and a null function id get only Refresh.
        /// </summary>
        public override List<ActionAdapter> CreateActionAdapters(MainNavigationPage mainNavigationPage, FormPageAdapter pageAdapter)
        {
            var result = base.CreateActionAdapters(mainNavigationPage, pageAdapter);

            // Without a session configuration, only the base actions are returned.
            if (this.QISession.Configuration.SessionConfiguration == null)
            {
                return result;
            }

            if (!pageAdapter.EditMode)
            {
                result.Add(
                    new ActionAdapter(
                        this.Localization.GetText("Refresh"),
                        null,
                        false,
                        "Images/refresh.png",
                        false,
                        false,
                        null,
                        async () =>
                        {
                            // The long operation is ended only after the reload and the toolbar
                            // rebuild have finished.
                            mainNavigationPage.BeginLongOperation(pageAdapter.OperationProgress, this.Localization.GetText("LoadingData"));
                            await pageAdapter.ReloadData();
                            pageAdapter.SetupToolbarItems();
                            mainNavigationPage.EndLongOperation(pageAdapter.OperationProgress);
                        }));
            }

            // The main menu form gets no favourite, link or offline actions.
            if (this.functionId == null || this.functionId == this.QISession.Configuration.SessionConfiguration.MainMenuID)
            {
                return result;
            }

            // The choice between add and remove is made only when this list is built. That is why
            // each action calls SetupToolbarItems after changing the favourite.
            if (HasNavigationItem(mainNavigationPage))
            {
                result.Add(
                    new ActionAdapter(
                        this.Localization.GetText("RemoveFavourite"),
                        null,
                        false,
                        "Images/remove_favourite.png",
                        false,
                        false,
                        null,
                        async () =>
                        {
                            await this.RemoveNavigationItem(mainNavigationPage);
                            pageAdapter.SetupToolbarItems();
                        }));
            }
            else
            {
                result.Add(
                    new ActionAdapter(
                        this.Localization.GetText("AddFavourite"),
                        null,
                        false,
                        "Images/add_favourite.png",
                        false,
                        false,
                        null,
                        async () =>
                        {
                            await this.CreateNavigationItem(mainNavigationPage, pageAdapter);
                            pageAdapter.SetupToolbarItems();
                        }));
            }

            if (this.QISession.Configuration.DebugMode)
            {
                result.Add(
                    new ActionAdapter(
                        this.Localization.GetText("ShowAllForms"),
                        null,
                        false,
                        "Images/autotest.png",
                        false,
                        false,
                        null,
                        async () =>
                        {
                            // The screen is kept on while the whole tree of child forms is opened
                            // one after another, and switched back after the walk returns.
                            ServiceLocator.Instance.GetService<CorePCL.ISystemInfoService>().SetKeepScreenOn(true);
                            await ShowAllChilds(pageAdapter.MainNavigationPage, pageAdapter.Form, pageAdapter, new List<string>());
                            ServiceLocator.Instance.GetService<CorePCL.ISystemInfoService>().SetKeepScreenOn(false);
                            await pageAdapter.MainNavigationPage.DisplayAlert(this.Localization.GetText("AppName"), this.Localization.GetText("ShowAllFormsDone"), this.Localization.GetText("AcceptButton"));
                        }));

            }

            result.Add(
                new ActionAdapter(
                    this.Localization.GetText("CopyFormLinkToClipboard"),
                    null,
                    false,
                    "Images/share_form.png",
                    false,
                    false,
                    null,
                    async () =>
                    {
                        // The link is built from the constructor's ids, not from any ids that
                        // overrode them during loading.
                        ServiceLocator.Instance.GetService<CorePCL.IClipboard>().CopyToClipboard(AppUriHelper.GetFormUri(this.functionId, this.masterId, null));
                    }));

            if (!mainNavigationPage.NavigationContext.OfflineMode)
            {
                result.Add(
                    new ActionAdapter(
                        this.Localization.GetText("MakeAvailableOffline"),
                        null,
                        false,
                        "Images/download.png",
                        false,
                        false,
                        null,
                        async () =>
                        {
                            // Checked again when tapped, because the offline mode may have changed
                            // since the action list was built.
                            if (!mainNavigationPage.NavigationContext.OfflineMode)
                            {
                                if (await mainNavigationPage.DisplayAlert(this.Localization.GetText("OfflineMode"), this.Localization.GetText("MakeOfflineAllChildsQuestion"), this.Localization.GetText("Yes"), this.Localization.GetText("No")))
                                {
                                    mainNavigationPage.BeginLongOperation(pageAdapter.OperationProgress, this.Localization.GetText("LoadingAllChildForms"));

                                    // The whole 0–1 progress range is given to the root form's
                                    // children. A fresh visited list means every run starts again
                                    // from scratch.
                                    await this.CacheAllChilds(pageAdapter.Form, new List<string>(), 0.0f, 1.0f, pageAdapter.OperationProgress);

                                    mainNavigationPage.EndLongOperation(pageAdapter.OperationProgress);
                                }
                            }
                        }));
            }

            return result;
        }

        /// <summary>
        /// Favourites are identified by the function id and master id pair held by this provider.
        /// </summary>
        private bool HasNavigationItem(MainNavigationPage mainNavigationPage)
        {
            return mainNavigationPage.NavigationContext.HasFavourite(this.functionId, this.masterId);
        }

        private async Task CreateNavigationItem(MainNavigationPage mainNavigationPage, FormPageAdapter pageAdapter)
        {
            await mainNavigationPage.NavigationContext.AddFavourite(new FormNavigationItem()
            {
                Name = pageAdapter.Title,
                Subtitle = pageAdapter.Subtitle,
                FunctionId = this.functionId,
                MasterId = this.masterId,
            });
        }

        private async Task RemoveNavigationItem(MainNavigationPage mainNavigationPage)
        {
            await mainNavigationPage.NavigationContext.RemoveFavourite(this.functionId, this.masterId);
        }

        /// <summary>
        /// Gives each child a share of the range [progress, progress+step). step is divided by the
        /// count at each level and multiplied back at the end of each iteration, so every iteration
        /// starts from the same step. Example: step 1.0 with 4 functions gives 0.25 each, so
        /// function 2 starts at 0.5. With 2 records in its dataset, record 1 starts at
        /// 0.5+0.125=0.625.
        /// </summary>
        private async Task CacheAllChilds(Form form, List<string> visited, float progress, float step, IOperationProgress textProgress)
        {
            for (int i = 0; i < form.Functions.Count; i++)
            {
                step /= form.Functions.Count;
                var functionProgress = i * step;

                var function = form.Functions[i];
                if (function.FunctionType == FunctionType.FormCommand)
                {
                    // A command with no DSPFID opens one child, using the current form's PFID as
                    // its master id.
                    if (string.IsNullOrEmpty(function.DSPFID))
                    {
                        await CacheChild(function.PFPFID, form.PFID, visited, progress + functionProgress, step, textProgress);
                    }
                    else
                    {
                        for (int j = 0; j < form.DataModule.Datasets.Count; j++)
                        {
                            step /= form.DataModule.Datasets.Count;
                            var datasetProgress = j * step;

                            var ds = form.DataModule.Datasets[j];
                            // Only the dataset whose DSPFID matches the function is walked. Each
                            // enabled record gives its own master id for the child.
                            if (ds.DSPFID == function.DSPFID)
                            {
                                for (int k = 0; k < ds.Records.Count; k++)
                                {
                                    step /= ds.Records.Count;
                                    var recordProgress = k * step;

                                    var record = ds.Records[k];
                                    if (function.IsFunctionEnabledForRecord(record))
                                    {
                                        var masterId = function.GetRecordMasterId(record);

                                        await CacheChild(function.PFPFID, masterId, visited, progress + functionProgress + datasetProgress + recordProgress, step, textProgress);
                                    }

                                    step *= ds.Records.Count;
                                }
                            }

                            step *= form.DataModule.Datasets.Count;
                        }
                    }
                }

                step *= form.Functions.Count;
            }
        }

        private async Task CacheChild(string functionId, string masterId, List<string> visited, float progress, float step, IOperationProgress textProgress)
        {
            // Shows the start of this child's share as a percentage with two decimals, for example
            // 0.625 as 62.50 %.
            textProgress.SetMessage($"{progress:P2}");

            if (textProgress.IsCancelled)
            {
                return;
            }

            // The key uses a comma, and it stops both repeats and cycles, since the visited list
            // is shared by the whole walk.
            var key = $"{functionId},{masterId}";
            if (visited.Contains(key))
            {
                return;
            }

            visited.Add(key);

            QISession.FormResult dataResult;
            // When there is no connection it retries every 5 seconds until the status changes or
            // the user cancels. Any status other than OK then skips this child and its subtree.
            while ((dataResult = await ((App)Application.Current).QISession.GetFormAsync(functionId, masterId, false, true, null)).Status == QISession.ResultStatusEnum.NoInternetConnection)
            {
                if (textProgress.IsCancelled)
                {
                    return;
                }
                await Task.Delay(5000);
            }

            if (dataResult.Status == QISession.ResultStatusEnum.OK)
            {
                await this.QISession.FormCache.UpdateFormData(functionId, masterId, dataResult.Form);

                // Looks up the layout with the same PFPFID/PFID key and timestamp that
                // LoadFormOffline uses.
                var form = await this.QISession.FormCache.GetForm(dataResult.Form.PFPFID != null ? dataResult.Form.PFPFID : dataResult.Form.PFID, dataResult.Form.TimeStamp);
                if (form == null)
                {
                    QISession.FormResult result;
                    while ((result = await ((App)Application.Current).QISession.GetFormAsync(dataResult.Form.PFPFID != null ? dataResult.Form.PFPFID : dataResult.Form.PFID, masterId, true, false, null)).Status == QISession.ResultStatusEnum.NoInternetConnection)
                    {
                        if (textProgress.IsCancelled)
                        {
                            return;
                        }
                        await Task.Delay(5000);
                    }

                    if (result.Status == QISession.ResultStatusEnum.OK)
                    {
                        form = result.Form;
                        await this.QISession.FormCache.UpdateForm(dataResult.Form.PFPFID != null ? dataResult.Form.PFPFID : dataResult.Form.PFID, dataResult.Form.TimeStamp, form);
                    }
                }

                if (form != null)
                {
                    FormHelper.MergeDataModules(form.DataModule, dataResult.Form.DataModule);

                    // Recurses with this child's own progress start and step, so its children
                    // split this child's share.
                    await this.CacheAllChilds(form, visited, progress, step, textProgress);
                }
            }
        }

        /// <summary>
        /// Walks the same children as CacheAllChilds, but only the first record of each matching
        /// dataset, and does not report progress.
        /// </summary>
        private async Task ShowAllChilds(MainNavigationPage navigationPage, Form form, FormPageAdapter parentAdapter, List<string> visited)
        {
            for (int i = 0; i < form.Functions.Count; i++)
            {
                var function = form.Functions[i];
                if (function.FunctionType != FunctionType.FormCommand)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(function.DSPFID))
                {
                    await ShowChild(navigationPage, parentAdapter, function.PFPFID, form.PFID, visited);
                }
                else
                {
                    for (int j = 0; j < form.DataModule.Datasets.Count; j++)
                    {
                        var ds = form.DataModule.Datasets[j];
                        if (ds.DSPFID == function.DSPFID)
                        {
                            for (int k = 0; k < Math.Min(1, ds.Records.Count); k++)
                            {
                                var record = ds.Records[k];
                                if (function.IsFunctionEnabledForRecord(record))
                                {
                                    var masterId = function.GetRecordMasterId(record);
                                    await ShowChild(navigationPage, parentAdapter, function.PFPFID, masterId, visited);
                                }
                            }
                        }
                    }
                }
            }
        }

        private async Task ShowChild(MainNavigationPage navigationPage, FormPageAdapter parentAdapter, string functionId, string masterId, List<string> visited)
        {
            // The key uses " - " and a list separate from the caching walk, and it stops cycles.
            var key = $"{functionId} - {masterId}";
            if (visited.Contains(key))
            {
                return;
            }

            visited.Add(key);

            // The child gets its own provider and adapter, so it loads through LoadForm like any
            // form opened by hand.
            var adapter = new FormPageAdapter(navigationPage, null, new DefaultFormProvider(functionId, masterId, navigationPage.NavigationContext));

            navigationPage.BeginLongOperation(parentAdapter.OperationProgress, Localization.GetText("LoadingText"));
            var loaded = await adapter.LoadPage(null);
            navigationPage.EndLongOperation(parentAdapter.OperationProgress);

            // A failed or cancelled load skips this child and its subtree.
            if (!loaded)
            {
                return;
            }

            await navigationPage.PushAsync(adapter.Page);

            // The delays give each page and tab time to appear before the walk moves on.
            await Task.Delay(millisecondsDelay: 1000);

            var tabbedPage = adapter.Page as FormTabbedPage;
            if (tabbedPage != null)
            {
                // Visits every tab after the first, then returns to the first tab.
                for (int t = 1; t < tabbedPage.Children.Count; t++)
                {
                    tabbedPage.CurrentPage = tabbedPage.Children[t];

                    await Task.Delay(millisecondsDelay: 500);
                }

                tabbedPage.CurrentPage = tabbedPage.Children[0];
            }

            await ShowAllChilds(navigationPage, adapter.Form, adapter, visited);

            // Popped only after all its descendants have been shown, so the stack unwinds
            // depth-first.
            await navigationPage.PopAsync();
        }
    }
}

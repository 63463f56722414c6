/*
 * Hosts the app's master/detail shell: the master is a grouped menu with a footer, and the detail
 * is a navigation page whose stack the INavigation members read and change. Construction builds
 * the menu, and Init then creates the MasterNavigationDataContext that every menu binding and most
 * methods below read, so Init has to run before them. CheckResult turns a session result into Ok,
 * Retry or Cancel, showing alerts and re-login along the way, and keeps one auto-retry counter
 * across calls. The Show methods each build a FormPageAdapter around a provider, load it
 * (optionally wrapped in BeginLongOperation/EndLongOperation), and push the loaded page onto the
 * detail stack.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Diagnostics;
using CorePCL;
using Xamarin.Forms.Internals;
using FENDANIA.DataModel;
using FENDANIA.BindingConverter;
using Grid = Xamarin.Forms.Grid;
using Button = Xamarin.Forms.Button;
using Image = Xamarin.Forms.Image;
using Label = Xamarin.Forms.Label;
using Switch = Xamarin.Forms.Switch;

namespace FENDANIA
{
    /// <summary>
    /// Every INavigation member forwards to Detail.Navigation, so it needs Detail to be set; in
    /// this class Detail is only assigned by ShowMainForm.
    /// </summary>
    public class MainNavigationPage : MasterDetailPage, INavigation
    {
        public MasterNavigationDataContext NavigationContext { get; private set; }
        public NavigationPage CurrentNavigationPage { get; private set; }
        /// <summary>
        /// Read once when the page is constructed, so App.Current must already be the App with its
        /// QISession when the page is created.
        /// </summary>
        public LocalizationManager Localization = ((App)App.Current).QISession.LocalizationManager;

        /// <summary>
        /// Shared by the WaitAndRetry, NoInternetConnection and Timeout branches of CheckResult, so
        /// failures of different kinds use up the same budget; it is reset only when CheckResult
        /// sees an OK result.
        /// </summary>
        private int autoRetryAttempts = DEFAULT_AUTO_RETRY_ATTEMPTS;
        private const int DEFAULT_AUTO_RETRY_ATTEMPTS = 3;

        /// <summary>
        /// The synchronous members act on Detail.Navigation directly, while the async ones below go
        /// through App.PostForegroundAction.
        /// </summary>
        public void RemovePage(Page page)
        {
            Detail.Navigation.RemovePage(page);
        }

        public void InsertPageBefore(Page page, Page before)
        {
            Detail.Navigation.InsertPageBefore(page, before);
        }

        public Task PushAsync(Page page)
        {
            // Each async push or pop is passed as a delegate to App.PostForegroundAction, and the
            // Task or Task<Page> that helper returns is handed back to the caller.
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PushAsync(page); });
        }

        public Task<Page> PopAsync()
        {
            return ((App)App.Current).PostForegroundAction<Page>(() => { return Detail.Navigation.PopAsync(); });
        }

        public Task PopToRootAsync()
        {
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PopToRootAsync(); });
        }

        public Task PushModalAsync(Page page)
        {
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PushModalAsync(page); });
        }

        public Task<Page> PopModalAsync()
        {
            return ((App)App.Current).PostForegroundAction<Page>(() => { return Detail.Navigation.PopModalAsync(); });
        }

        public Task PushAsync(Page page, bool animated)
        {
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PushAsync(page, animated); });
        }

        public Task<Page> PopAsync(bool animated)
        {
            return ((App)App.Current).PostForegroundAction<Page>(() => { return Detail.Navigation.PopAsync(animated); });
        }

        public Task PopToRootAsync(bool animated)
        {
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PopToRootAsync(animated); });
        }

        public Task PushModalAsync(Page page, bool animated)
        {
            return ((App)App.Current).PostForegroundAction(() => { return Detail.Navigation.PushModalAsync(page, animated); });
        }

        public Task<Page> PopModalAsync(bool animated)
        {
            return ((App)App.Current).PostForegroundAction<Page>(() => { return Detail.Navigation.PopModalAsync(animated); });
        }

        /// <summary>
        /// Read from the current Detail on every access, so once ShowMainForm replaces Detail these
        /// report the new page's stacks.
        /// </summary>
        public IReadOnlyList<Page> NavigationStack
        {
            get { return Detail.Navigation.NavigationStack; }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get { return Detail.Navigation.ModalStack; }
        }

        /// <summary>
        /// NavigationContext is still null at this point; the menu's bindings have no source until
        /// Init assigns BindingContext.
        /// </summary>
        public MainNavigationPage()
        {
            Master = CreateMainMenu();
            if (Device.OS == TargetPlatform.Windows && Device.Idiom == TargetIdiom.Desktop)
            {
                MasterBehavior = MasterBehavior.Popover;
            }
        }

        /// <summary>
        /// Sets Popover on every platform, not only on Windows desktop as the constructor does. The
        /// method contains no await, so it finishes synchronously. The page's BindingContext is
        /// inherited by the master menu, which is how its Groups, SaveAllCommand, OfflineMode and
        /// IsLogged bindings find this context.
        /// </summary>
        public async Task Init()
        {
            MasterBehavior = MasterBehavior.Popover;
            NavigationContext = new MasterNavigationDataContext(this);
            this.BindingContext = NavigationContext;
        }

        /// <summary>
        /// Retry tells the caller to repeat its operation, Ok is returned only when the final
        /// status is OK, and every other outcome becomes Cancel.
        /// </summary>
        public async Task<QISession.ResultStatusActionEnum> CheckResult(QISession.Result result, IOperationProgress operationProgress)
        {
            // An expired ticket triggers a new login and may loop: after a successful login the
            // data is refreshed and Retry is returned so the original call is made again with the
            // new session.
            if (result.Status == QISession.ResultStatusEnum.TicketExpired)
            {
                bool retry;
                do
                {
                    retry = false;
                    result = await ((App)App.Current).QISession.LoginAsync(operationProgress);
                    if (result.Status == QISession.ResultStatusEnum.OK)
                    {
                        await NavigationContext?.RaiseRefreshData();
                        return QISession.ResultStatusActionEnum.Retry;
                    }
                    else if (result.Status == QISession.ResultStatusEnum.InvalidCredentials)
                    {
                        // After wrong credentials, retry stays false and the loop ends; result now
                        // holds InvalidCredentials, so the final return gives Cancel.
                        await ((App)App.Current).PostForegroundAction(async () =>
                        {
                            await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("LoginFailedPassword"), Localization.GetText("AcceptButton"));
                        });
                        await ((App)App.Current).ShowLoginForm();
                    }
                    else
                    {
                        // For any other login status the user chooses: Retry (DisplayAlert returns
                        // true) runs LoginAsync again, and Cancel shows the login form and returns
                        // Cancel.
                        if (!await ((App)App.Current).PostForegroundAction(async () =>
                            await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("WaitAndRetryMessage"), Localization.GetText("RetryButton"), Localization.GetText("CancelButton"))))
                        {
                            await ((App)App.Current).ShowLoginForm();
                            return QISession.ResultStatusActionEnum.Cancel;
                        }
                        retry = true;
                    }
                } while (retry);
            }
            else if (result.Status == QISession.ResultStatusEnum.InvalidCredentials)
            {
                // Wrong credentials on the original call always end in Cancel after the message
                // and the login form.
                await ((App)App.Current).PostForegroundAction(async () => await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("LoginFailedPassword"), Localization.GetText("AcceptButton")));
                await ((App)App.Current).ShowLoginForm();
                return QISession.ResultStatusActionEnum.Cancel;
            }
            else if (result.Status == QISession.ResultStatusEnum.SoapError)
            {
                // Retry returns Retry; Cancel falls through to the final return, which gives
                // Cancel because the status is not OK.
                if (await DisplayAlert(Localization.GetText("AppTitle"), result.Exception.Message, Localization.GetText("RetryButton"), Localization.GetText("CancelButton")))
                {
                    return QISession.ResultStatusActionEnum.Retry;
                }
            }
            else if (result.Status == QISession.ResultStatusEnum.InternalError)
            {
                // Here the accept button is labelled with the AcceptButton text, and pressing it
                // returns Retry.
                if (await DisplayAlert(Localization.GetText("AppTitle"), result.Exception.Message, Localization.GetText("AcceptButton"), Localization.GetText("CancelButton")))
                {
                    return QISession.ResultStatusActionEnum.Retry;
                }
            }
            else if (result.Status == QISession.ResultStatusEnum.WaitAndRetry)
            {
                // auto retry three times with a 2 second delay between attempts, then ask user
                if (autoRetryAttempts-- > 0)
                {
                    // Post-decrement: with the counter at 3, calls see 3, 2 and 1, which gives
                    // three silent retries two seconds apart; the fourth call sees 0, leaves the
                    // counter at -1 and asks the user, as do later calls until a reset.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    return QISession.ResultStatusActionEnum.Retry;
                }
                if (await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("WaitAndRetryMessage"), Localization.GetText("RetryButton"), Localization.GetText("CancelButton")))
                {
                    return QISession.ResultStatusActionEnum.Retry;
                }
            }
            else if (result.Status == QISession.ResultStatusEnum.NoInternetConnection)
            {
                // auto retry three times with a 2 second delay between attempts, then ask user
                if (autoRetryAttempts-- > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    return QISession.ResultStatusActionEnum.Retry;
                }
                // The cancel button here is labelled Offline; choosing it switches the context to
                // offline mode and then falls through to Cancel.
                if (await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("NoInternetConnectionMessage"), Localization.GetText("RetryButton"), Localization.GetText("OfflineButton")))
                {
                    return QISession.ResultStatusActionEnum.Retry;
                }
                NavigationContext.OfflineMode = true;
            }
            else if (result.Status == QISession.ResultStatusEnum.Timeout)
            {
                // auto retry three times with a 2 second delay between attempts, then ask user
                if (autoRetryAttempts-- > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    return QISession.ResultStatusActionEnum.Retry;
                }
                if (await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("ConnectionTimeout"), Localization.GetText("RetryButton"), Localization.GetText("CancelButton")))
                {
                    return QISession.ResultStatusActionEnum.Retry;
                }
            }
            // The reset happens only here, so any branch that returns early (for example a Retry)
            // leaves the counter where it is until an OK result comes through.
            if (result.Status == QISession.ResultStatusEnum.OK)
            {
                autoRetryAttempts = DEFAULT_AUTO_RETRY_ATTEMPTS;
            }
            return result.Status == QISession.ResultStatusEnum.OK ? QISession.ResultStatusActionEnum.Ok : QISession.ResultStatusActionEnum.Cancel;
        }

        /// <summary>
        /// Must be paired with EndLongOperation on the same progress object; together they keep the
        /// screen on only for the length of the operation.
        /// </summary>
        public void BeginLongOperation(IOperationProgress operationProgress, string message)
        {
            CorePCL.ServiceLocator.Instance.GetService<ISystemInfoService>().SetKeepScreenOn(true);
            operationProgress.Begin();
            operationProgress.SetMessage(message);
        }

        public void EndLongOperation(IOperationProgress operationProgress)
        {
            operationProgress.End();
            CorePCL.ServiceLocator.Instance.GetService<ISystemInfoService>().SetKeepScreenOn(false);
        }

        /// <summary>
        /// Closes the master flyout everywhere except on Windows desktop (where the constructor
        /// sets Popover), refreshes the menu data, and then runs the login menu item as if it had
        /// been tapped.
        /// </summary>
        public async Task ShowLoginPage()
        {
            if (Device.OS != TargetPlatform.Windows || Device.Idiom != TargetIdiom.Desktop)
            {
                IsPresented = false;
            }
            await NavigationContext.RaiseRefreshData();
            await NavigationContext.LoginNavigationItem.Execute(this);
        }

        /// <summary>
        /// Does nothing when no user is logged in. The main form's function ID comes from the
        /// session configuration.
        /// </summary>
        public async Task ShowMainForm(IOperationProgress progress)
        {
            if (!NavigationContext.IsLogged)
                return;
            await NavigationContext.RaiseRefreshData();
            var adapter = new FormPageAdapter(this, null, new DefaultFormProvider(((App)App.Current).QISession.Configuration.SessionConfiguration.MainMenuID, null, NavigationContext));
            bool loaded = await adapter.LoadPage(progress);
            if (!loaded)
            {
                // A second load is tried only if OfflineMode is true at this point; otherwise
                // loaded stays false and the login page is shown.
                loaded = NavigationContext.OfflineMode && await adapter.LoadPage(progress);
            }
            if (loaded)
            {
                await ((App)App.Current).PostForegroundAction<Page>(async () => 
                {
                    NavigationPage navigationPage;
                    // Replaces the whole detail stack. The same page is stored as
                    // CurrentNavigationPage, where ShowFormPage later looks for a progress
                    // indicator; it is returned only to satisfy the Page-typed overload.
                    Detail = navigationPage = CurrentNavigationPage = new QINavigationPage(adapter.Page);
                    return navigationPage;
                });
            }
            else
            {
                await ShowLoginPage();
            }
        }

        /// <summary>
        /// Returns null when there is no context or no logged-in user. Otherwise it returns the
        /// adapter even when loading failed or was cancelled, so callers must check whether its
        /// page was actually pushed.
        /// </summary>
        public async Task<FormPageAdapter> ShowFormPage(FormPageAdapter parentPageAdapter, string functionId, string masterId)
        {
            if (NavigationContext == null || !NavigationContext.IsLogged)
                return null;
            FormPageAdapter adapter = new FormPageAdapter(this, parentPageAdapter, new DefaultFormProvider(functionId, masterId, NavigationContext));
            if (NavigationContext.OfflineMode)
            {
                // Offline loads run without a progress object or long-operation wrapping, and
                // failure only shows an alert.
                if (await adapter.LoadPage(null))
                {
                    await PushAsync(adapter.Page);
                }
                else
                {
                    await ((App)App.Current).PostForegroundAction(async () =>
                    {
                        await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("OfflineFormNotAvailable"), Localization.GetText("CancelButton"));
                    });
                }
            }
            else
            {
                // The progress comes from the parent adapter if there is one, otherwise from the
                // top page of CurrentNavigationPage if that page implements IOperationProgress;
                // when neither gives one, progress is null and no long-operation UI is shown.
                IOperationProgress progress = parentPageAdapter != null ? parentPageAdapter.OperationProgress : CurrentNavigationPage?.CurrentPage as IOperationProgress;

                if (progress != null)
                {
                    BeginLongOperation(progress, Localization.GetText("LoadingText"));
                }
                bool loaded = await adapter.LoadPage(progress);
                if (progress != null)
                {
                    EndLongOperation(progress);
                }
                // A null progress counts as not cancelled, so without a progress object a
                // successful load is always pushed.
                if (loaded && !(progress?.IsCancelled ?? false))
                {
                    await PushAsync(adapter.Page);
                }
            }
            return adapter;
        }

        /// <summary>
        /// Unlike ShowFormPage, this checks neither login nor offline state and shows no progress;
        /// the page is pushed only if loading succeeds.
        /// </summary>
        public async Task ShowSavedFormPage(FormPageAdapter parentPageAdapter, SavedFormNavigationItem savedFormNavigationItem)
        {
            FormPageAdapter adapter = new FormPageAdapter(this, parentPageAdapter, new SavedFormProvider(savedFormNavigationItem));
            if (await adapter.LoadPage(null))
            {
                await PushAsync(adapter.Page);
            }
        }

        public async Task ShowSelectionForm(FormPageAdapter parentPageAdapter, DataModel.Record currentRecord, string DSPFID, string fieldName)
        {
            if (NavigationContext.OfflineMode)
            {
                await ((App)App.Current).PostForegroundAction(async () =>
                {
                    await DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("SelectionFormNotAvailableOfflinea"), Localization.GetText("CancelButton"));
                });
            }
            else
            {
                // parentPageAdapter is dereferenced here and below, so this path needs a non-null
                // parent with a Form and an OperationProgress.
                FormPageAdapter adapter = new SelectionFormPageAdapter(this, parentPageAdapter, new SelectionFormProvider(DSPFID, fieldName, parentPageAdapter.Form, currentRecord));
                BeginLongOperation(parentPageAdapter.OperationProgress, Localization.GetText("LoadingText"));
                bool loaded = await adapter.LoadPage(parentPageAdapter.OperationProgress);
                EndLongOperation(parentPageAdapter.OperationProgress);
                if (loaded)
                {
                    await PushAsync(adapter.Page);
                }

                // When the selection list holds exactly one record, the grid's default action runs
                // on it straight away; a null MainDataset makes the comparison false and skips
                // this.
                if (adapter.CurrencyManager.MainDataset?.Records.Count == 1)
                {
                    await adapter.ExecuteGridDefaultAction(adapter.CurrencyManager.MainDataset.DSPFID, adapter.CurrencyManager.MainDataset.Records[0]);
                }
            }
        }

        /// <summary>
        /// The page is loaded, optionally put in edit mode before it is shown, pushed, and only
        /// then asked to take initial focus, since focus needs the page to be on screen.
        /// </summary>
        public async Task ShowInlineEdit(FormPageAdapter originalPageAdapter, DataModel.Form form, DataModel.Grid grid, bool showInEdit)
        {
            FormPageAdapter adapter = new FormPageAdapter(this, originalPageAdapter, new InlineEditFormProvider(grid, form));
            if (await adapter.LoadPage(null))
            {
                if (showInEdit)
                {
                    await adapter.BeginEdit();
                }

                await PushAsync(adapter.Page);
                adapter.RequestInitialFocus();
            }
        }

        /// <summary>
        /// The grid gains rows in call order, so the list goes first and the footer below it.
        /// </summary>
        Page CreateMainMenu()
        {
            var container = LayoutHelper.CreateGrid(new[] { 1 }, new int[] { });
            CreateMainMenuContent(container);
            CreateMainMenuFooter(container);
            // With Device.OnPlatform's iOS, Android, WinPhone argument order, Android gets no menu
            // icon.
            return new ContentPage
            {
                Title = "FENDANIA",
                Icon = Device.OnPlatform<FileImageSource>("Images/menu.png", null, "Images/menu.png"),
                BackgroundColor = Color.White,
                Content = container
            };
        }

        /// <summary>
        /// Appends an auto-height row holding the padded logo at the bottom of whatever rows the
        /// grid has when it is called.
        /// </summary>
        void CreateMainMenuHeader(Grid container)
        {
            var image = new Image
            {
                Source = ImageSource.FromFile("Images/qi_logo_inverted.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 60,
            };

            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) });
            // Each added child goes into Count - 1, which is the row appended just before it.
            container.Children.Add(new ContentView { Padding = new Thickness(32), BackgroundColor = Theme.Blue, Content = image }, 0, container.RowDefinitions.Count - 1);
        }

        void CreateMainMenuFooter(Grid container)
        {
            // The sync button is enabled only when OfflineMode is false (through the inverting
            // converter) and visible only while SavedForms.Count is above zero; with 0 saved forms
            // it is hidden.
            var syncButton = FormFactory.CreateButton(null, new Dictionary<BindableProperty, BindingBase>
            {
                { Button.CommandProperty, new Binding("SaveAllCommand") },
                { Button.TextProperty, new Binding("SaveAllText") },
                { VisualElement.IsEnabledProperty, new Binding("OfflineMode", converter: new BoolInvertConverter(true)) },
                { VisualElement.IsVisibleProperty, new Binding("SavedForms.Count", converter: new GenericConverter<int, bool>(value => value > 0)) }
            }, null, FormFactory.ButtonStyle.Primary);
            syncButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            syncButton.Margin = new Thickness(24, 6, 24, 6);

            var lbl = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            lbl.SetBinding(Label.TextProperty, "OfflineModeText");
            var offlineSwitch = new Switch();
            // Switch.IsToggled binds two-way by default, so flipping the switch writes OfflineMode
            // back to the context, and CheckResult's Offline choice moves the switch.
            offlineSwitch.SetBinding(Switch.IsToggledProperty, "OfflineMode");
            var switchLayout = new StackLayout
            {
                Children = { lbl, offlineSwitch },
                Orientation = StackOrientation.Horizontal
            };
            // The offline switch, user name and logout button are all hidden until IsLogged is
            // true.
            switchLayout.SetBinding(VisualElement.IsVisibleProperty, "IsLogged");
            switchLayout.Margin = new Thickness(24, 6, 24, 6);

            var userLbl = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Subtle);
            userLbl.HorizontalTextAlignment = TextAlignment.Center;
            userLbl.LineBreakMode = LineBreakMode.WordWrap;
            userLbl.HorizontalOptions = LayoutOptions.CenterAndExpand;
            userLbl.SetBinding(Label.TextProperty, "LoggedUserName");
            userLbl.SetBinding(VisualElement.IsVisibleProperty, "IsLogged");
            userLbl.Margin = new Thickness(24, 6, 24, 6);

            var logoutButton = FormFactory.CreateButton(null, new Dictionary<BindableProperty, BindingBase>
            {
                { Button.CommandProperty, new Binding("LogoutCommand") },
                { Button.TextProperty, new Binding("LogoutText") }
            }, null, FormFactory.ButtonStyle.Primary);
            logoutButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            logoutButton.SetBinding(VisualElement.IsVisibleProperty, "IsLogged");
            logoutButton.Margin = new Thickness(24, 6, 24, 24);

            // Four auto-height rows are added under the list's star row, so the footer takes only
            // the height it needs.
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) });
            container.Children.Add(syncButton, 0, container.RowDefinitions.Count - 1);
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) });
            container.Children.Add(switchLayout, 0, container.RowDefinitions.Count - 1);
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) });
            container.Children.Add(userLbl, 0, container.RowDefinitions.Count - 1);
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) });
            container.Children.Add(logoutButton, 0, container.RowDefinitions.Count - 1);
        }

        void CreateMainMenuContent(Grid container)
        {
            var lv = new ListView();
            lv.SeparatorVisibility = SeparatorVisibility.None;
            lv.IsGroupingEnabled = true;
            lv.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Groups");
            lv.HasUnevenRows = true;
            // Setting SelectedItem back to null at the end fires this handler again with a null
            // item, which the null check ignores. Clearing it also lets the same item be tapped
            // twice in a row.
            lv.ItemSelected += async (s, e) => 
            {
                if (e.SelectedItem != null)
                {
                    // Same platform rule as ShowLoginPage: the flyout stays open only on Windows
                    // desktop.
                    if (Device.OS != TargetPlatform.Windows || Device.Idiom != TargetIdiom.Desktop)
                    {
                        IsPresented = false;
                    }
                    await ((NavigationItem)e.SelectedItem).Execute(this);
                    lv.SelectedItem = null;
                }
            };
            lv.ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { VerticalOptions = LayoutOptions.Center };
                name.SetBinding(Label.TextProperty, "Name");
                var subtitle = new Label { VerticalOptions = LayoutOptions.Center };
                subtitle.SetBinding(Label.TextProperty, "Subtitle");
                subtitle.FontSize = 14;
                subtitle.TextColor = Theme.DarkGrey;
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Children = { name, subtitle },
                        Orientation = StackOrientation.Vertical,
                        Padding = new Thickness(24, 8),
                        Spacing = 0
                    }
                };
            });
            lv.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var name = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Default);
                // On Windows the group header label gets a fixed 48-unit height.
                if (Device.OS == TargetPlatform.Windows)
                {
                    name.HeightRequest = 48;
                }
                name.SetBinding(Label.TextProperty, "GroupName");
                name.Margin = new Thickness(16, 8);
                return new ViewCell
                { View = new ContentView { Content = name, BackgroundColor = Color.White } };
            });
            // The star row takes all the height the footer's auto rows leave free, so the list
            // fills the rest of the menu.
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            container.Children.Add(lv, 0, container.RowDefinitions.Count - 1);
        }
    }
}

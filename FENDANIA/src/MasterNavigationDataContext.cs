/*
 * Drives the side menu: it builds the grouped navigation list from the login state, the stored
 * favourites and the forms saved offline, and keeps those lists in isolated storage. Every change
 * follows the same order: edit the in-memory collection, Commit it to storage, then call
 * SetupGroups. SetupGroups reloads both lists from storage and rebuilds the groups, so skipping
 * Commit would lose the change. The save-all command replays each saved form through a form page
 * adapter and removes it once its edit ends successfully. Logout leaves offline mode and returns
 * to the login form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
    public class MasterNavigationDataContext : Core.PCL.DataContext
    {
        private ObservableCollection<NavigationItem> mMainItems;
        private ObservableCollection<FormNavigationItem> mFavouriteItems;
        private ObservableCollection<SavedFormNavigationItem> mSavedForms;
        private ObservableCollection<NavigationItemGroup> mGroups;

        private bool mOfflineMode;

        public PageNavigationItem LoginNavigationItem { get; private set; }

        public MainNavigationPage MainNavigationPage { get; private set; }

        private QISession QISession = ((App)Xamarin.Forms.Application.Current).QISession;
        public LocalizationManager Localization = ((App)Xamarin.Forms.Application.Current).QISession.LocalizationManager;

        public MasterNavigationDataContext(MainNavigationPage mainNavigationPage)
        {
            MainNavigationPage = mainNavigationPage;

        }

        /// <summary>
        /// Re-announces the login-dependent texts and rebuilds the menu, for use after a login
        /// state change.
        /// </summary>
        public async Task RaiseRefreshData()
        {
            OnPropertyChanged("IsLogged");
            OnPropertyChanged("LoggedUserName");
            OnPropertyChanged("LogoutText");
            OnPropertyChanged("OfflineModeText");
            OnPropertyChanged("SaveAllText");

            await SetupGroups();
        }

        /// <summary>
        /// Rebuilds every collection from scratch. Favourites and saved forms are read from storage
        /// only when logged in; logged out, both stay empty and only the login, settings and about
        /// entries appear.
        /// </summary>
        private async Task SetupGroups()
        {
            FavouriteItems = new ObservableCollection<FormNavigationItem>();
            SavedForms = new ObservableCollection<SavedFormNavigationItem>();
            MainItems = new ObservableCollection<NavigationItem>();

            LoginNavigationItem = new PageNavigationItem(new LoginTabAdapter(), true) { Name = Localization.GetText("LoginPage"), Subtitle = Localization.GetText("LoginPageSubtitle") };

            if (IsLogged)
            {
                var items = await new CorePCL.IsolatedStoragePersistor<ObservableCollection<FormNavigationItem>>().Load(QISession.FormCache.FavouritesPersistenceKey);
                // A missing storage entry loads as null and becomes an empty list.
                FavouriteItems = items ?? new ObservableCollection<FormNavigationItem>();

                var forms = await new IsolatedStoragePersistor<ObservableCollection<SavedFormNavigationItem>>().Load(QISession.FormCache.SavedFormsPersistenceKey);
                SavedForms = forms ?? new ObservableCollection<SavedFormNavigationItem>();

                // The upload entry is not modal, so it is pushed onto the current stack. The
                // login, settings and about entries are modal and replace the detail page instead.
                MainItems.Add(new MainMenuNavigationItem());
                MainItems.Add(new BarcodeScannerNavigationItem());
                MainItems.Add(new PageNavigationItem(new UploadAttachmentsTabAdapter(), false) { Name = Localization.GetText("UploadAttachments"), Subtitle = Localization.GetText("UploadAttachmentsSubtitle") });

            }
            else
            {
                MainItems.Add(LoginNavigationItem);
                MainItems.Add(new PageNavigationItem(new SettingsTabAdapter(), true) { Name = Localization.GetText("SettingsPage"), Subtitle = Localization.GetText("SettingsPageSubtitle") });
                MainItems.Add(new PageNavigationItem(new AboutTabAdapter(), true) { Name = Localization.GetText("AboutPage"), Subtitle = Localization.GetText("AboutPageSubtitle") });

            }

            // Each group copies its items when it is built, so later edits to the lists only
            // appear after SetupGroups runs again. The main group always comes first. Favourites
            // and saved forms are added only when they are not empty.
            Groups = new ObservableCollection<NavigationItemGroup> { new NavigationItemGroup(MainItems, Localization.GetText("AppName")) };
            
            if (FavouriteItems.Count > 0)
                Groups.Add(new NavigationItemGroup(FavouriteItems, Localization.GetText("FavouriteItems")));

            if (SavedForms.Count > 0)
                Groups.Add(new NavigationItemGroup(SavedForms, Localization.GetText("SavedForms")));

        }

        public ObservableCollection<NavigationItem> MainItems
        {
            get
            {
                return mMainItems;
            }
            set
            {
                // Only a new collection instance raises the event; adding to the same collection
                // relies on its own change events.
                if (value != mMainItems)
                {
                    mMainItems = value;
                    OnPropertyChanged("MainItems");
                }
            }
        }

        public ObservableCollection<FormNavigationItem> FavouriteItems
        {
            get
            {
                return mFavouriteItems;
            }
            set
            {
                if (value != mFavouriteItems)
                {
                    mFavouriteItems = value;
                    OnPropertyChanged("FavouriteItems");
                }
            }
        }

        public ObservableCollection<SavedFormNavigationItem> SavedForms
        {
            get
            {
                return mSavedForms;
            }
            set
            {
                if (value != mSavedForms)
                {
                    mSavedForms = value;
                    OnPropertyChanged("SavedForms");
                }
            }
        }

        public ObservableCollection<NavigationItemGroup> Groups
        {
            get
            {
                return mGroups;
            }
            set
            {
                if (value != mGroups)
                {
                    mGroups = value;
                    OnPropertyChanged("Groups");
                }
            }
        }

        public bool IsLogged
        {
            get
            {
                return ((App)Xamarin.Forms.Application.Current).QISession.IsLogged;
            }
        }

        public string OfflineModeText => Localization.GetText("OfflineMode");

        public string LogoutText => Localization.GetText("LogoutAction");

        public string SaveAllText => Localization.GetText("SaveAllOfflineForms");

        public string LoggedUserName
        {
            get
            {
                // Null when logged out, empty before the session configuration is loaded,
                // otherwise "user / organization".
                if (IsLogged)
                {
                    if (QISession.Configuration.SessionConfiguration == null)
                        return String.Empty;

                    return $"{QISession.Configuration.SessionConfiguration.UserName} / {QISession.Configuration.SessionConfiguration.OrganizationName}";

                }

                return null;
            }
        }

        public Command LogoutCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Offline mode is switched off before logging out, so the next login does not
                    // start offline.
                    OfflineMode = false;
                    await ((App)Xamarin.Forms.Application.Current).QISession.LogoutAsync(true);
                    await ((App)Xamarin.Forms.Application.Current).ShowLoginForm();
                });
            }
        }

        public bool OfflineMode
        {
            get
            {
                return mOfflineMode;
            }
            set
            {
                if (value != mOfflineMode)
                {
                    mOfflineMode = value;
                    OnPropertyChanged("OfflineMode");
                }
            }
        }

        public Command SaveAllCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Saving all needs the server, so nothing happens in offline mode.
                    if (OfflineMode)
                        return;

                    // Closes the side menu so the form pages are shown while they are processed.
                    MainNavigationPage.IsPresented = false;

                    var result = true;
                    // Always takes the first entry, because each success removes it.
                    // RemoveSavedForm rebuilds SavedForms from storage after committing, so the
                    // next entry moves to index 0.
                    while (SavedForms.Count > 0)
                    {
                        var item = SavedForms[0];
                        var adapter = new FormPageAdapter(MainNavigationPage, null, new SavedFormProvider(item));                        
                        // Any failed step stops the loop and keeps the failed form and all later
                        // forms. With three saved forms and the second failing, only the first is
                        // removed and no completion alert is shown.
                        if (!await adapter.LoadPage(null))
                        {
                            result = false;
                            break;
                        }

                        await MainNavigationPage.PushAsync(adapter.Page);
                        await adapter.BeginEdit();
                        if (!await adapter.EndEdit())
                        {
                            result = false;
                            break;
                        }
                        var formPage = adapter.Page;
                        // The popped page must be this form's page; otherwise the navigation stack
                        // is not in the expected state and the loop stops.
                        if (formPage != await MainNavigationPage.PopAsync())
                        {
                            result = false;
                            break;
                        }
                        // The stored form data is deleted here and again in RemoveSavedForm.
                        // DeleteData checks that the data exists first, so the second call does
                        // nothing.
                        await item.DeleteData();
                        await RemoveSavedForm(item.Id);
                    }                    

                    // Rebuilds the menu whether the loop finished or stopped early.
                    await SetupGroups();

                    if (result)
                        await MainNavigationPage.DisplayAlert(Localization.GetText("AppName"), Localization.GetText("SaveAllCompletedMessage"), Localization.GetText("AcceptButton"));
                });
            }
        }

        /// <summary>
        /// Favourites are matched on the pair of function id and master id.
        /// </summary>
        public bool HasFavourite(string functionId, string masterId)
        {
            return FavouriteItems.ToList().Exists(i => i.FunctionId == functionId && i.MasterId == masterId);
        }

        public async Task RemoveFavourite(string functionId, string masterId)
        {
            // The search runs over a copy, so matching entries can be removed from FavouriteItems
            // while iterating; every duplicate is removed.
            FavouriteItems.ToList().FindAll(i => i.FunctionId == functionId && i.MasterId == masterId).ForEach(x => FavouriteItems.Remove(x));
            await Commit();
            await SetupGroups();
        }

        public async Task AddFavourite(FormNavigationItem item)
        {
            // Appends without checking for an existing match, so the same pair can be stored
            // twice.
            FavouriteItems.Add(item);
            await Commit();
            await SetupGroups();
        }

        public bool HasSavedForm(Guid Id)
        {
            return SavedForms.ToList().Exists(i => i.Id == Id);
        }
        public async Task RemoveSavedForm(Guid Id)
        {
            SavedFormNavigationItem item = SavedForms.ToList().Find(i => i.Id == Id);
            SavedForms.Remove(item);
            await item.DeleteData();
            await Commit();
            await SetupGroups();
        }

        public async Task AddSavedForm(SavedFormNavigationItem item)
        {
            SavedForms.Add(item);
            await Commit();
            await SetupGroups();
        }

        public async Task Commit()
        {
            // Both lists are always saved together, under the form cache's keys, even when only
            // one list changed.
            await new CorePCL.IsolatedStoragePersistor<ObservableCollection<FormNavigationItem>>().Save(QISession.FormCache.FavouritesPersistenceKey, FavouriteItems).ConfigureAwait(false);
            await new CorePCL.IsolatedStoragePersistor<ObservableCollection<SavedFormNavigationItem>>().Save(QISession.FormCache.SavedFormsPersistenceKey, SavedForms).ConfigureAwait(false);

        }

        /// <summary>
        /// One titled section of the menu list; GroupName serves as its header text.
        /// </summary>
        public class NavigationItemGroup : ObservableCollection<NavigationItem>
        {
            public string GroupName { get; set; }

            public NavigationItemGroup(System.Collections.Generic.IEnumerable<NavigationItem> collection, string groupName) : base(collection)
            {
                GroupName = groupName;
            }
        }
    }
}

/*
 * The phone application: it owns the QI session, starts on the side-menu navigation page and
 * shows either the main form (a stored session ticket, kept until logout) or the login page. Page
 * navigation requested from background work is posted to the UI thread. A form link that arrives
 * before the login is opened once the main form is shown.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class App : Application
    {
        string pendingUri;

        public App()
        {
            QISession = new QISession();
        }

        public QISession QISession { get; }

        public MainNavigationPage MainNavigationPage { get; private set; }

        /// <summary>
        /// Loads the settings and shows the login page, then the main form when a session is kept.
        /// </summary>
        public async Task Run()
        {
            await QISession.InitConfiguration();
            MainNavigationPage = await PostForegroundAction(async () =>
            {
                var page = new MainNavigationPage();
                await page.Init();
                return page;
            });
            await ShowLoginForm();
            // A flyout page takes its place only with its detail page set.
            await PostForegroundAction(() =>
            {
                MainPage = MainNavigationPage;
                return Task.CompletedTask;
            });
            if (QISession.IsLogged)
            {
                await ShowMainForm(null);
            }
        }

        public Task ShowLoginForm() => PostForegroundAction(() => MainNavigationPage.ShowLoginPage());

        /// <summary>
        /// Shows the main form, then a form link that waited for the login.
        /// </summary>
        public async Task ShowMainForm(IOperationProgress progress)
        {
            await MainNavigationPage.ShowMainForm(progress);
            var uri = pendingUri;
            pendingUri = null;
            if (uri != null && QISession.IsLogged)
            {
                AppUriHelper.ProcessUri(this, uri);
            }
        }

        /// <summary>
        /// Keeps a form link to open after the login.
        /// </summary>
        internal void OpenAfterLogin(string uri)
        {
            pendingUri = uri;
        }

        public Task PostForegroundAction(Func<Task> action) => Device.InvokeOnMainThreadAsync(action);

        public Task<T> PostForegroundAction<T>(Func<Task<T>> action) => Device.InvokeOnMainThreadAsync(action);
    }
}

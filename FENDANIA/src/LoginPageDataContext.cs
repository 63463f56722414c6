/*
 * Backs the login page: it picks the starting connection, holds the entered user name and
 * password, and runs the login. DoLogin points the session at the connection's server and logs in
 * with progress reporting. It then checks the result and the server version, saves the credentials
 * when the connection remembers them, and opens the main form. The barcode command builds a
 * one-off connection from a scanned URI and logs in through the same path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Core.PCL;
using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    public class LoginPageDataContext : Core.PCL.DataContext
    {
        public Connection Connection { get; set; }
        public LocalizationManager Localization = ((App)Xamarin.Forms.Application.Current).QISession.LocalizationManager;
        private AppConfiguration Configuration = ((App)Xamarin.Forms.Application.Current).QISession.Configuration;

        private LoginTabAdapter loginTabAdapter;
        private Page page;

        private string userName;
        private string password;

        private bool mPageIsBusy;

        public LoginPageDataContext(LoginTabAdapter loginTabAdapter, Page page)
        {
            this.loginTabAdapter = loginTabAdapter;
            this.page = page;

            // The connection marked current is preferred; the embedded one is the fallback. When
            // neither exists, Connection stays null and the fields stay empty.
            Connection = Configuration.Connections.ToList().Find(c => c.IsCurrent) ?? Configuration.Connections.ToList().Find(c => c.IsEmbedded);

            // Credentials are filled in only for connections that remember them.
            if (Connection != null && Connection.RememberCredentials)
            {
                UserName = Connection.Username;
                Password = Connection.Password;
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
                OnPropertyChanged("Password");
            }
        }

        public bool PageIsBusy
        {
            get
            {
                return mPageIsBusy;
            }
            set
            {
                // Only a real change raises the event, so setting the same value twice does not
                // cause a repeated redraw.
                if (value != mPageIsBusy)
                {
                    mPageIsBusy = value;
                    OnPropertyChanged("PageIsBusy");
                }
            }
        }

        public int CurrentConnetionIndex
        {
            get
            {
                // Gives -1 when Connection is null or not in the list.
                return Configuration.Connections.IndexOf(Connection);
            }
            set
            {
                // A negative index, such as -1 from an empty picker, is ignored, and the current
                // connection is kept.
                if (value >= 0)
                {
                    // Every flag is cleared first so that exactly one connection ends up marked
                    // current.
                    Configuration.Connections.ToList().ForEach(c =>
                    {
                        c.IsCurrent = false;
                    });

                    Connection = Configuration.Connections[value];
                    Connection.IsCurrent = true;
                    // Switching to a connection that does not remember credentials blanks both
                    // fields, so the previous connection's password is never shown.
                    UserName = Connection.RememberCredentials ? Connection.Username : string.Empty;
                    Password = Connection.RememberCredentials ? Connection.Password : string.Empty; 
                }
            }
        }

        /// <summary>
        /// Only Connection is reloaded from the configuration; the user name and password fields
        /// keep their values and are just re-announced to the view.
        /// </summary>
        public void ReloadData()
        {
            Connection = Configuration.GetCurrentConnection();
            OnPropertyChanged("UserName");
            OnPropertyChanged("Password");
        }

        private async Task<bool> CheckResult(QISession.Result result)
        {

            // The checks run in order: no connection first, then a wrong password, then any other
            // exception. In debug mode the no-connection alert shows the exception message instead
            // of the generic text.
            if (result.Status == QISession.ResultStatusEnum.NoInternetConnection)
            {
                await page.DisplayAlert(Localization.GetText("AppTitle"),
                     Configuration.DebugMode && result.Exception != null ? result.Exception.Message : Localization.GetText("NoInternetConnectionMessage"),
                    Localization.GetText("AcceptButton"));
                return false;
            }
            else if (result.Status == QISession.ResultStatusEnum.InvalidCredentials)
            {
                await page.DisplayAlert(Localization.GetText("AppTitle"), 
                    Localization.GetText("LoginFailedPassword"),
                    Localization.GetText("AcceptButton"));
                return false;
            }
            else if (result.Exception != null)
            {
                await page.DisplayAlert(Localization.GetText("AppTitle"),  Localization.GetText("LoginUnknownError", result.Exception.Message), Localization.GetText("AcceptButton"));
                return false;
            }

            return true;
        }

        private async Task<bool> CheckServerVersion()
        {
            // Only server versions beginning with "1." are accepted. For example, "2.0" produces
            // the mismatch alert with "1.X" as the expected version.
            if (!Configuration.SessionConfiguration.Version.StartsWith("1."))
            {
                await page.DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("ServerVersionMismatched", Configuration.SessionConfiguration.Version, "1.X"), Localization.GetText("AcceptButton"));
                return false;
            }

            return true;
        }

        public async Task DoLogin()
        {
           await DoLogin(Connection, UserName, Password);
        }

        public async Task DoLogin(Connection connection, string username, string password)
        {
            // PageIsBusy is cleared on every failure path. On success it stays set while the main
            // form replaces this page.
            PageIsBusy = true;

            loginTabAdapter.OperationProgress.Begin();

            loginTabAdapter.OperationProgress.SetMessage(Localization.GetText("LoggingText"));

            ((App)Application.Current).QISession.SetUrl(connection?.GetServerUrl());

            // The session URL must be set first, because the login goes to whichever server the
            // session points at.
            var result = await ((App)Application.Current).QISession.LoginAsync(username, password, null, null, false, loginTabAdapter.OperationProgress);

            if (await CheckResult(result))
            {
                if (await CheckServerVersion())
                {
                    // Credentials are written to the configuration only after both checks pass, so
                    // a failed login never overwrites stored ones.
                    if (connection.RememberCredentials)
                    {
                        connection.Username = username;
                        connection.Password = password;

                        await Configuration.Commit();
                    }

                    await ((App)Application.Current).ShowMainForm(loginTabAdapter.OperationProgress);
                }
                else
                {
                    // A successful login to an unsupported server is undone, so no session is left
                    // logged in.
                    await ((App)Application.Current).QISession.LogoutAsync(true);
                    PageIsBusy = false;
                }
            }
            else
                PageIsBusy = false;
            // Progress ends on every path, including success after the main form is shown.
            loginTabAdapter.OperationProgress.End();
        }

        public Command BarcodeCommand => new Command(async () =>
        {
            var value = await FormPageAdapter.ScanBarcode(page);
            {
                // A cancelled scan or a value that is not an absolute URI does nothing.
                if (!string.IsNullOrEmpty(value))
                {
                    if (Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
                    {
                        var builder = new UriBuilder(uri);

                        // The user name and password come from the URI's user-info part and are
                        // then removed from it. The stored URL therefore carries only scheme,
                        // host, port and path. The connection is not added to the configuration.
                        var con = new Connection();
                        con.Username = builder.UserName;
                        con.Password = builder.Password;
                        builder.UserName = null;
                        builder.Password = null;

                        con.Url = builder.ToString();

                        await DoLogin(con, con.Username, con.Password);
                    }
                }
            }
        });
    }
}

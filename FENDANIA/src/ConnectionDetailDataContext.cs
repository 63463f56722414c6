/*
 * Edits one Connection from the session's AppConfiguration. The constructor copies the
 * connection's fields into bindable properties. The commands then write those values back or
 * remove the connection, commit the configuration and pop the page.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    /// <summary>
    /// Backs the connection detail page. The fields edit a copy; Accept writes them into the
    /// connection, adds a new connection to the list and saves the settings. Connections that come
    /// with the application can be neither edited nor deleted.
    /// </summary>
    public class ConnectionDetailDataContext : Core.PCL.DataContext
    {
        readonly ConnectionDetailPage page;
        readonly Connection connection;
        /// <summary>
        /// Read from the running App's session when the context is created, so Application.Current
        /// must already be the App.
        /// </summary>
        readonly AppConfiguration configuration = ((App)Application.Current).QISession.Configuration;
        string url;

        public ConnectionDetailDataContext(ConnectionDetailPage page, Connection connection)
        {
            this.page = page;
            this.connection = connection;
            Name = connection.Name;
            url = connection.Url;
            // Order is edited as text; AcceptCommand parses it back.
            Order = connection.Order.ToString();
            RememberCredentials = connection.RememberCredentials;
        }

        public string Name { get; set; }

        /// <summary>
        /// Raises PropertyChanged so that a value set by BarcodeCommand appears in the bound field.
        /// </summary>
        public string Url
        {
            get => url;
            set
            {
                url = value;
                OnPropertyChanged();
            }
        }

        public string Order { get; set; }

        public bool RememberCredentials { get; set; }

        public bool IsEditable => !connection.IsEmbedded;

        /// <summary>
        /// A connection not yet in the list, such as a new one, can't be deleted, and neither can
        /// an embedded one.
        /// </summary>
        public bool IsDeleteable => IsEditable && configuration.Connections.Contains(connection);

        /// <summary>
        /// A scanned server address fills the URL; user and password in it become the
        /// connection's credentials.
        /// </summary>
        public Command BarcodeCommand => new Command(async () =>
        {
            var value = await FormPageAdapter.ScanBarcode(page);
            if (!string.IsNullOrEmpty(value) && Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                // The user and password are written to the connection at once, before Accept, and
                // unescaped because the builder keeps them escaped. The URL keeps the rest of the
                // address without them.
                var builder = new UriBuilder(uri);
                connection.Username = Uri.UnescapeDataString(builder.UserName);
                connection.Password = Uri.UnescapeDataString(builder.Password);
                builder.UserName = null;
                builder.Password = null;
                Url = builder.ToString();
            }
        });

        public Command AcceptCommand => new Command(async () =>
        {
            // A blank URL makes Accept do nothing: nothing is written and the page stays open.
            if (string.IsNullOrWhiteSpace(Url))
            {
                return;
            }
            // A blank name falls back to the URL as typed, before trimming.
            connection.Name = string.IsNullOrWhiteSpace(Name) ? Url : Name;
            connection.Url = Url.Trim();
            // Text that isn't an integer, such as "abc", keeps the old order.
            connection.Order = int.TryParse(Order, out var order) ? order : connection.Order;
            connection.RememberCredentials = RememberCredentials;
            // Contains tells an edited connection from a new one, so a connection is added only
            // once.
            if (!configuration.Connections.Contains(connection))
            {
                configuration.Connections.Add(connection);
            }
            // The settings are saved before the page closes.
            await configuration.Commit();
            await page.Navigation.PopAsync();
        });

        public Command CancelCommand => new Command(async () => await page.Navigation.PopAsync());

        public Command DeleteCommand => new Command(async () =>
        {
            configuration.Connections.Remove(connection);
            await configuration.Commit();
            // The command reports it can run only while IsDeleteable holds.
            await page.Navigation.PopAsync();
        }, () => IsDeleteable);
    }
}

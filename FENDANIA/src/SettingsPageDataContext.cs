using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace FENDANIA
{
    /// <summary>
    /// Backs the Settings page: the debug mode switch, clearing the form cache and the list of
    /// server connections, whose entries open the connection detail page. The page opens when nobody
    /// is logged in, so Clear cache empties the cache folders of every user and connection.
    /// </summary>
    public class SettingsPageDataContext : Core.PCL.DataContext
    {
        readonly ContentPage page;
        QISession QISession = ((App)Application.Current).QISession;

        public SettingsPageDataContext(ContentPage page)
        {
            this.page = page;
            // Edits made on the detail page show when the list page is back.
            page.Appearing += (s, e) => OnPropertyChanged(nameof(ConnectionItemsSource));
        }

        public List<Connection> ConnectionItemsSource => QISession.Configuration.Connections.OrderBy(c => c.Order).ToList();

        public Connection SelectedItem { get; set; }

        public bool DebugMode
        {
            get => QISession.Configuration.DebugMode;
            set
            {
                QISession.Configuration.DebugMode = value;
                QISession.Configuration.Commit();
                OnPropertyChanged();
            }
        }

        public Command ClearCacheCommand => new Command(() =>
        {
            foreach (var folder in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FormCache_*"))
            {
                Directory.Delete(folder, true);
            }
        });

        public Command AddConnectionCommand => new Command(async () =>
            await page.Navigation.PushAsync(new ConnectionDetailPage(new Connection
            {
                RememberCredentials = true,
                Order = QISession.Configuration.Connections.Select(c => c.Order).DefaultIfEmpty(0).Max() + 1,
            })));

        public async void ShowDetail()
        {
            if (SelectedItem != null)
            {
                await page.Navigation.PushAsync(new ConnectionDetailPage(SelectedItem));
            }
        }
    }
}

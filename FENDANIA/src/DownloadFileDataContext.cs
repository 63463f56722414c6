using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    /// <summary>
    /// A field naming a file on the QI server (its value is the query of the server's file
    /// address, e.g. "act=file&amp;name=…"): the command downloads it into the app's folder and
    /// opens it.
    /// </summary>
    public class DownloadFileDataContext : FieldViewDataContext<Edit>
    {
        static readonly HttpClient httpClient = new HttpClient();

        public DownloadFileDataContext(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override bool Enabled => !string.IsNullOrEmpty(Text);

        public Command DownloadFileCommand => new Command(async () =>
        {
            var path = await DownloadFileAsync();
            if (path != null)
            {
                Device.OpenUri(new Uri(path));
            }
        });

        /// <summary>
        /// The local path of the downloaded file, or null when it could not be downloaded.
        /// </summary>
        protected async Task<string> DownloadFileAsync()
        {
            try
            {
                var uriBuilder = new UriBuilder(PageAdapter.Configuration.GetCurrentConnection().GetServerUrl());
                uriBuilder.Query = Text + "&cid=" + PageAdapter.Configuration.SessionTicket;
                using (var response = await httpClient.GetAsync(uriBuilder.Uri))
                {
                    response.EnsureSuccessStatusCode();
                    var name = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "download";
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Downloads");
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, Path.GetFileName(name));
                    File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                    return path;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.ToString());
                await PageAdapter.Page.DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("UnableToOpenURIError", Text), Localization.GetText("AcceptButton"));
                return null;
            }
        }
    }
}

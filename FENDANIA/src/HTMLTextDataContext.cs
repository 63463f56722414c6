/*
 * Shows an HTML page for a memo field by pointing a web view at the current server connection's
 * URL. The field's text is used as the query string.
 */
using System;
using CorePCL;
using Xamarin.Forms;
using System.Threading.Tasks;
using FENDANIA.DataModel;

namespace FENDANIA
{
    public class HTMLTextDataContext : FieldViewDataContext<Memo>
    {
		public HTMLTextDataContext(FormPageAdapter pageAdapter, Memo dataItem) : base(pageAdapter, dataItem)
		{
		}

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            // HTMLSource is built from Text, so it must be raised again whenever the field data
            // changes.
            this.RaisePropertyChanged(nameof(HTMLSource));
        }

		public WebViewSource HTMLSource
		{
			get
			{
                var uriBuilder = new UriBuilder(this.PageAdapter.Configuration.GetCurrentConnection().GetServerUrl());
                // Replaces any query on the server URL with the field text followed by the session
                // ticket. For example, the text "doc=5" becomes the query "doc=5&cid=" plus the
                // ticket.
                uriBuilder.Query = this.Text + "&cid=" + this.PageAdapter.Configuration.SessionTicket;
				return new UrlWebViewSource
				{
                    Url = uriBuilder.ToString()
				};
			}
		}
    }
}

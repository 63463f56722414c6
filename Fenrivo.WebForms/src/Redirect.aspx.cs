using System;
using System.Web.UI;

namespace Fenrivo.WebForms
{
	public class Redirect : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			var url = Request["Url"];
			// Only an address within this site is followed; any other goes to the site's start.
			if (url == null || !Uri.TryCreate(url, UriKind.Relative, out _) || url.StartsWith("//") || url.StartsWith("/\\"))
				url = "~/";
			Response.Redirect(url, false);
		}
	}
}

using System;
using System.Web.UI;

namespace Fenrivo.WebForms
{
	public class Redirect : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			var url = Request["Url"];
			Response.Redirect(url, false);
		}
	}
}

/*
 * Handles the return redirect of an ADU request. When the query carries Id and Result is "1", it
 * checks that id with Nia.ADUCheckStatus and treats the check as successful only if
 * VysledekOvereni is true. It then writes a Czech success or failure text to the page.
 */
using System;
using System.Web.UI;
using Dingo.Authentication.Nia;
using Dingo.Authentication.Nia.messages;

namespace Fenrivo.WebForms
{
	public class NiaADU : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			GetData.InitializeNia();

			// Handle ADU callback (redirect from NIA OVM)
			if (!String.IsNullOrEmpty(Request.QueryString["Id"]))
			{
				HandleADUResponse();
			}
			else
			{
				// The base load runs only when no Id is present.
				base.OnLoad(e);
			}
		}

		private void HandleADUResponse()
		{
			string aduId = Request.QueryString["Id"];
			string result = Request.QueryString["Result"];

			// result: 1 = OK, 0 = FAILED
			bool success = false;

			if (result == "1")
			{
				// Check status at NIA
				var status = Nia.ADUCheckStatus(aduId);
				if (status.VysledekOvereni)
				{
					success = true;
				}
			}

			// Display result
			this.Controls.Add(new LiteralControl(success ? "Ověření proběhlo úspěšně." : "Ověření nebylo úspěšné."));
		}

		private static void Log(string text)
		{
			Nia.Log(text);
		}
	}
}

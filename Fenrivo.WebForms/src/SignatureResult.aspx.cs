/*
 * The popup page NIA returns to after signing. When Result is "1", it asks NIA for the status of
 * the ADU id using the stored NIA login and act-as token, reloading the token if the controller
 * has none. It then emits a script that passes the status as JSON to ProcessSignedDataNia in the
 * opener window and closes itself.
 */
using System;
using System.Web.UI;
using Fenrivo.WebForms.QI;
using Dingo.Authentication.Nia;
using Dingo.Authentication.Nia.messages;
using System.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace Fenrivo.WebForms
{
	public class SignatureResult : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Get url parms
			string adID = Request.QueryString["Id"];
			string result = Request.QueryString["Result"];

			ADUStatusResponse aduResult = null;

			if (result == "1")
			{
				var niaAuth = Controller.Current.NiaAuthentication as NiaAuthResult;
				var actAsToken = Controller.Current.NiaActAsToken as SecurityToken;

				if (actAsToken == null)
				{
					// load actAs token
					actAsToken = Nia.GetActAsToken(niaAuth);
					// The reloaded token is cached on the controller for later checks.
					Controller.Current.NiaActAsToken = actAsToken;
				}

				aduResult = Nia.ADUCheckStatus(adID, niaAuth, actAsToken);
			}

			// bring data back to the opener window
			var dataStr = JsonConvert.SerializeObject(aduResult);

			this.Controls.Add(new LiteralControl("<html><head><script type=\"text/javascript\">"));
			this.Controls.Add(new LiteralControl("try {"));
			this.Controls.Add(new LiteralControl("if (typeof(window.opener.Fenrivo.WebForms.WebApp.DataSignature.ProcessSignedDataNia) != 'undefined') {"));
			this.Controls.Add(new LiteralControl("window.opener.Fenrivo.WebForms.WebApp.DataSignature.ProcessSignedDataNia(" + dataStr + ").wait(); }"));
			this.Controls.Add(new LiteralControl("} catch (err) { }"));
			this.Controls.Add(new LiteralControl("window.close();"));
			this.Controls.Add(new LiteralControl("</script>"));
			this.Controls.Add(new LiteralControl("<body>Pokud nedošlo k automatickému zavření tohoto okna, můžete jej zavřít sami.</body>"));
			this.Controls.Add(new LiteralControl("</head></html>"));
		}
	}
}

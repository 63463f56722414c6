/*
 * Starts a NIA signing step for posted data. It refuses with a Czech message when there is no NIA
 * login or the identity is not activated. Otherwise it starts an ADU request for the data hash and
 * registers the request with a remote page, passing the SignatureResult address to return to. It
 * then redirects the browser to NIA. The act-as token returned by the start call is kept on
 * QI.Controller.Current for SignatureResult.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using Fenrivo.WebForms.QI;
using Dingo.Authentication.Nia;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using FENDANIA;
using Dingo.Authentication.Nia.messages;

namespace Fenrivo.WebForms
{
	public class Signature : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			// Turned off so that posted fields containing markup are not rejected by request
			// validation.
			Page.ValidateRequestMode = ValidateRequestMode.Disabled;

			string data = Request.Form["data"];
			string hash = Request.Form["hash"];
			// A supplied hash is used as it is; otherwise the hex SHA-256 of data is used.
			string eHash = string.IsNullOrEmpty(hash) ? DataSignature.GetHash(data, new SHA256Managed()).ToHexString() : hash;

			if (NiaAuth.NiaAuthResult?.PersonalId == null)
			{
				// We need authentication
				this.Controls.Add(new LiteralControl("Pro provedení digitálního podpisu je nutné přihlášení přes <a href=\"https://www.identitaobcana.cz/Account/SignIn\">Identitu občana</a>." +
						"<br>Pokud jste toto již provedli, došlo zřejmě k vypršení relace, nebo k jinému technickému problému. V takovém případě prosím zopakujte přihlášení."));
				return;
			}

			// A personal id starting with '_' is treated as an identity that has not been
			// activated yet.
			if (NiaAuth.NiaAuthResult.PersonalId.StartsWith("_"))
			{
				// Not activated
				this.Controls.Add(new LiteralControl("Váš prostředek pro elektronickou identifikaci byl založen, ale ještě nebyl aktivován. Prosím postupujte podle pokynů uvedených v mailu z adresy identitaobcana.cz, nazvaného nejspíše \"Identita občana – pokyny pro aktivaci NIA ID\"." +
						"<br>Bez této aktivace není možné dokumenty digitálně podepisovat!"));
				return;
			}

			// Start NIA 'Active documet signing'
			ADUStartResponse aduStart = null;

			try
			{
				aduStart = Nia.ADUStart(eHash, "Podpis žádosti", "Ověření autenticity podpisu žádosti.",
					NiaAuth.NiaAuthResult, out var actAsToken);
				QI.Controller.Current.NiaActAsToken = actAsToken;
			}
			catch (Exception ex)
			{
				QI.Controller.WriteToLog(ex.Message + "\n" + ex.StackTrace);
				throw;
			}

			// URL for NIA to post results (included in the document).
			var regUrl = $"https://portal.eldelin.cz/nia/ADU.aspx?regId={aduStart.IdUkonu}&rdr={HttpUtility.UrlEncode(this.Request.Url.AbsoluteUri.Replace("Signature.aspx", "SignatureResult.aspx"))}";

			// The registration GET sends the ADU id and this page's URL, with Signature.aspx
			// replaced by SignatureResult.aspx and URL-encoded. The response body is ignored.
			using (var client = new System.Net.Http.HttpClient())
			{
				client.Timeout = TimeSpan.FromMinutes(2);
				client.DefaultRequestHeaders.Add("User-Agent", "Dingo.WebForms.Nia");

				// HttpContext.Current is saved here because the call runs under AsyncContext.Run.
				// The finally block restores it if the call left a different value.
				var originalCurrentContext = HttpContext.Current;

				try
				{
					AsyncContext.Run(() => client.GetStringAsync(regUrl));
				}
				catch (Exception ex)
				{
					// Without the registered result callback the signature would be lost: no redirect.
					QI.Controller.WriteToLog(ex.Message + "\n" + ex.StackTrace);
					throw;
				}
				finally
				{
					if (HttpContext.Current != originalCurrentContext)
						HttpContext.Current = originalCurrentContext;
				}
			}

			var address_to_NIA = "https://portal.eldelin.cz/nia/ADU.aspx";
			// Sends the browser to NIA for this ADU id.
			Nia.ADUSubmissionRedirect(aduStart.IdUkonu, address_to_NIA);
			base.OnLoad(e);
		}
	}
}

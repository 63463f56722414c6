/*
 * Completes a login in one of two ways. With a SAMLResponse in the POST, Nia.Authenticate
 * validates it and a Czech explanation is shown on failure. On success it logs in using the
 * configured registration account plus the NIA personal id and SAML token, stores the NIA result
 * on QI.Controller.Current, and redirects to the site root. Without a SAMLResponse, it decrypts
 * the posted LoginToken into a login and password and logs in with those. Async work runs as
 * registered page tasks, executed synchronously before the redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;
using System.Xml.Serialization;
using Dingo.Authentication.Nia;

namespace Fenrivo.WebForms
{
	public class NiaAuth : Page
	{
		class LoginInfo
		{
			public string Login { get; set; }
			public string Password { get; set; }
		}

		/// <summary>
		/// Signature reads this to require a NIA personal id before signing.
		/// </summary>
		public static NiaAuthResult NiaAuthResult => QI.Controller.Current.NiaAuthentication as NiaAuthResult;

		protected override void OnLoad(EventArgs e)
		{
			if (string.IsNullOrEmpty(Request.Form["SAMLResponse"]))
			{
				// NO SAMLResponse ? should be login after registration
				// Get account login & password from LoginToken
				RegisterAsyncTask(new PageAsyncTask(LoginWithLoginToken));
				// ExecuteRegisteredAsyncTasks runs the task immediately, so the redirect below
				// follows the finished login attempt. The attempt's outcome is only logged.
				ExecuteRegisteredAsyncTasks();

				// The false argument does not end the response, so execution continues to the
				// logging and base.OnLoad at the end.
				Response.Redirect("~/", false);
			}
			else
			{
				GetData.InitializeNia();

				try
				{
					_niaAuthResult = Nia.Authenticate(Request);

					if (_niaAuthResult != null)
					{
						if (!_niaAuthResult.IsValidLogin)
						{
							this.Controls.Add(new LiteralControl("Přihlášení nebylo úspěšné. Je několik možností, jak k tomu došlo:"));
							this.Controls.Add(new LiteralControl("<ul>"));
							this.Controls.Add(new LiteralControl("<li>Nebyly zadány platné přihlašovací údaje"));
							this.Controls.Add(new LiteralControl("<li>Nebylo uděleno povolení k předání informací o přihlášení (tlačítko \"NEuděluji souhlas\")"));
							this.Controls.Add(new LiteralControl("<li>Váš prostředek pro elektronickou identifikaci byl založen, ale ještě nebyl aktivován. Prosím postupujte podle pokynů uvedených v mailu z adresy identitaobcana.cz, nazvaného nejspíše \"Identita občan" +
															  "a – pokyny pro aktivaci NIA ID\".Bez této aktivace není možné přihlášení používat!"));
							this.Controls.Add(new LiteralControl("</ul>"));
							Log("Authentication failed.\n");
							return;
						}

						// Determine if it was called from Login.aspx or from Connect dialog / menu
					var parts = _niaAuthResult.InResponseTo.Split('_');
						// The second '_'-separated part of InResponseTo equal to "Connect" marks
						// the connect flow, for example "x_Connect_y". Here the flag is only
						// logged. An id without '_' throws, and the catch below logs it.
						var isConnect = parts[1] == "Connect";
						Log($"Auth. Is connect : {isConnect}<br>");

						RegisterAsyncTask(new PageAsyncTask(LoginNia));
						ExecuteRegisteredAsyncTasks();

						// Stored so that Signature and SignatureResult can read the NIA result
						// from QI.Controller.Current.
						QI.Controller.Current.NiaAuthentication = _niaAuthResult;

						Response.Redirect("~/", false);
					}
					else
					{
						Log("Neplatná data přihlášení.<br>");
					}
				}
				catch (Exception ex)
				{
					// A ThreadAbortException ends the request without logging.
					if (ex is ThreadAbortException)
						return;

					// Unwraps one reflection layer so the log shows the underlying error.
					if (ex is TargetInvocationException)
						ex = ex.InnerException;

					Log("Chyba ověřování: " + ex.Message + "<br><br>Stack: " + ex.StackTrace + "<br>");
				}
			}

			Log("Nia authentication OK.");
			base.OnLoad(e);
		}

		async Task LoginWithLoginToken()
		{
			string loginToken = Request.Form["LoginToken"];

			// The key is derived from the configured ExtAppId. The token is Base64 of encrypted
			// UTF-8 JSON with Login and Password, and a missing or malformed token throws out of
			// the task.
			var key = SecurityTools.CreateKey(QI.Controller.Current.Config.ExtAppId);
			var encrypted = Convert.FromBase64String(loginToken);
			var decrypted = Encoding.UTF8.GetString(SafeEncryptor.Decrypt(key, encrypted));

			var data = Newtonsoft.Json.JsonConvert.DeserializeObject<LoginInfo>(decrypted);

			// The credentials are stored on the controller before the login call, whatever its
			// outcome.
			QI.Controller.Current.PortalLogin = data.Login;
			QI.Controller.Current.PortalPwd = data.Password;

			_loginResult = await QI.Controller.Current.Login(data.Login, data.Password).ConfigureAwait(true);

			Log($"Controller.Current.Login called, isOk: {_loginResult.Item1}, exception: {_loginResult.Item2?.Message}");
		}

		async Task LoginNia()
		{
			var wsLogin = QI.Controller.Current.Config.RegistrationLogin;
			var wsPwd = QI.Controller.Current.Config.RegistrationPassword;

			// The account credentials come from the RegistrationLogin and RegistrationPassword
			// configuration, not from the user. The user is identified by the NIA personal id and
			// token.
			_loginResult = await QI.Controller.Current.LoginNia(wsLogin, wsPwd, _niaAuthResult.PersonalId, _niaAuthResult.Saml2Token);

			Log($"Controller.Current.LoginNia called, isOk: {_loginResult.Item1}, exception: {_loginResult.Item2?.Message}\n");
		}

		private static void Log(string text)
		{
			Dingo.Authentication.Nia.Nia.Log(text);
		}

		(bool, Exception) _loginResult;
		NiaAuthResult _niaAuthResult;



	}
}

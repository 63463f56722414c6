/*
 * Keeps one controller per browser user in an ASP.NET WebForms app, wrapping a FENDANIA QISession
 * to log in and out, fetch and submit forms, keep favourites and encrypt IDs sent to the client.
 * GetCurrentController finds a request's controller by the X-WFSid header or wfsid parameter, then
 * by ASP.NET session or session cookie, and creates and registers a new one when none exists. Each
 * server call saves HttpContext.Current first and puts it back after its awaits and in finally, so
 * later code sees the request's context even if the awaited call changed it. When the server
 * answers TicketExpired, the method logs in again with the stored credentials and calls itself
 * again. The crypto transforms, log locks, Register and the static settings are shared by all
 * controllers.
 */
using Fenrivo.WebForms.Common.DTO;
using CorePCL;
using FENDANIA;
using static FENDANIA.AppServerService;
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.UI;

namespace Fenrivo.WebForms.QI {
	public partial class Controller : IDisposable {
		#region Static members
		/// <summary>
		/// Serializes creating a controller in GetCurrentController and building the crypto
		/// algorithm in CreateCryptoAlg.
		/// </summary>
		static readonly object _sync = new object();

		internal static ShutdownWatcher ShutdownWatcher { get; } = new ShutdownWatcher();
		/// <summary>
		/// Holds live controllers for lookup by SSID or session ID; instances are added when
		/// GetCurrentController creates them and removed in Dispose.
		/// </summary>
		internal static ControllerRegister Register { get; } = new ControllerRegister();
		/// <summary>
		/// When true, LoadConfig falls back to UrlWsIs for the server, and RootDir moves the log
		/// files to the ConfigFile folder or a fixed module folder.
		/// </summary>
		public static bool RunningInPortal { get; set; } = false;
		/// <summary>
		/// When set, it takes precedence over Config.ExtAppId in Login and LoginNia.
		/// </summary>
		public static string ExtAppId { get; set; }
		public static string ConfigFile { get; set; }
		public static string UrlWsIs { get; set; }

		/// <summary>
		/// Virtual folder that WriteToLog puts Exception.log and Debug.log in: "~/" outside the
		/// portal, otherwise the folder of ConfigFile, or the fixed module folder when ConfigFile
		/// is empty.
		/// </summary>
		public static string RootDir {
			get {
				string result = "~/";
				if (Controller.RunningInPortal) {
					result = string.IsNullOrEmpty(Controller.ConfigFile) ? "~/Modules/QIWebForms/" : Path.GetDirectoryName(Controller.ConfigFile) ?? "";
				}
				return result;
			}
		}

		public static Controller Current {
			get => GetCurrentController();
		}

		/// <summary>
		/// Looks in three places in order: the SSID in Register, then the controller stored in
		/// ASP.NET session state, then Register by the session cookie value when there is no
		/// session. With createNewIfNotExists false it never creates one, which lets WriteToLog ask
		/// for the user without side effects.
		/// </summary>
		public static Controller GetCurrentController(HttpContext ctx = null, bool createNewIfNotExists = true) {
			string sessionId = null;
			if (ctx == null) ctx = HttpContextAccessor.HttpContext;
			// The header wins over the request parameter; either lets a request find its
			// controller without ASP.NET session state.
			var ssid = ctx?.Request.Headers["X-WFSid"] ?? ctx?.Request.Params["wfsid"];
			Controller result = null;
			if (!string.IsNullOrEmpty(ssid)) {
				result = Register.GetInstanceBySSID(ssid);
			}
			if (result == null) {
				if (ctx?.Session != null) {
					sessionId = ctx.Session.SessionID;
					result = ctx.Session["Controller"] as Controller;
				} else {
					// Without session state (for example in a handler that doesn't use it) the
					// cookie is read by the name configured in web.config, so the same controller
					// is still found through Register.
					var stateSettings = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");
					string cookieName = stateSettings.CookieName;
					sessionId = ctx?.Request.Cookies[cookieName]?.Value;
					result = Register.GetInstanceBySessionId(sessionId);
				}
				if (result == null && createNewIfNotExists) {
					// Checks the session again inside the lock, because a parallel request of the
					// same session may have stored a controller after the first check.
					lock (_sync) {
						if (ctx?.Session != null) {
							result = ctx.Session["Controller"] as Controller;
						}
						if (result == null) {
							result = new Controller();
							if (ctx?.Session != null) {
								result.AspNetSessionId = ctx.Session.SessionID;
								// Makes the AspNetSessionId write visible before the controller is
								// published in the session, where other requests can read it.
								Thread.MemoryBarrier();
								ctx.Session["Controller"] = result;
							} else {
								result.AspNetSessionId = sessionId;
							}
							// Seeds the SSID list so CheckSessionID accepts the identifier that
							// led to creating this controller.
							result.CurrentSSID = ssid;
							Register.AddInstance(result, true);
						}
					}
				}
			}
			if (result != null) {
				// LastAccess is refreshed on every lookup that finds or creates a controller,
				// whichever path found it.
				result.LastAccess = DateTime.UtcNow;
			}
			return result;
		}

		/// <summary>
		/// Runs once before the first use of Controller: it restricts outgoing connections to TLS
		/// 1.2 and 1.3 and registers file storage, system info and a debug logger with the
		/// library's ServiceLocator and Log.
		/// </summary>
		static Controller() {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			IIsolatedStorage isostore = CreateIsolatedStorage();
#pragma warning disable CS0618
			ServiceLocator.Instance.Register(isostore);
			var systemInfoService = new SystemInfo();
			ServiceLocator.Instance.Register<ISystemInfoService>(systemInfoService);
			Log.Instance.Init(new SystemDiagnosticsDebugLogger());
#pragma warning restore CS0618
		}
		#endregion

		#region Instance members
		/// <summary>
		/// How long a replaced SSID stays accepted: 10 seconds, which is 100,000,000 ticks.
		/// </summary>
		long _ssidValidityTicks = new TimeSpan(hours: 0, minutes: 0, seconds: 10).Ticks;
		object _ssidLock = new object();
		/// <summary>
		/// Pairs of SSID and the UTC ticks when it was set, oldest first; the last entry is the
		/// current SSID.
		/// </summary>
		List<(string, long)> _ssids = new List<(string, long)>();

		private global::FENDANIA.QISession _session;
		private Config _config;
		private FavouriteItems _favouriteItems;
		private string _clientGuid;
		private AIChatData _aiChatData;

		/// <summary>
		/// Private, so controllers come only from GetCurrentController. InitConfiguration is async,
		/// so AsyncContext.Run waits for it here, and the finally puts back the HttpContext the run
		/// may have replaced.
		/// </summary>
		private Controller() {
			_session = new global::FENDANIA.QISession() { ContinueWithCapturedContext = true };
			var ctx = HttpContext.Current;
			try {
#pragma warning disable VSTHRD002
				Nito.AsyncEx.AsyncContext.Run(() => _session.InitConfiguration());
#pragma warning restore VSTHRD002
			} finally {
				if (HttpContext.Current != ctx) HttpContext.Current = ctx;
			}
			// The loaded configuration is the site's one stored file: each controller starts logged out.
			_session.Configuration.SessionUserName = _session.Configuration.SessionPassword = _session.Configuration.SessionTicket = null;
			_session.Configuration.SessionConfiguration = null;
			// The Config setter also sets the communication log and text redefinitions on
			// _session, so it must run after _session is created.
			this.Config = Controller.LoadConfig();
			_session.FormCache.IsEnabled = this.Config.UseFormCache;
			_session.SetUrl(this.Config.Server);
			Controller.WriteToLog("Controller initialized. SessionId: " + HttpContext.Current?.Session?.SessionID+ ", Url: " + HttpContextAccessor.HttpContext?.Request?.Url?.ToString());
		}
		#endregion

		/// <summary>
		/// Reads the config file from ConfigFile or "~/WebForms.config". When the file is missing
		/// in the portal, a config pointing at UrlWsIs is made and not saved. Outside the portal a
		/// config with a built-in default server is written to that path, so later loads read it
		/// from the file. ReflectChanges is set only on configs made here, not on ones loaded from
		/// file.
		/// </summary>
		public static Config LoadConfig() {
			Config config;
			string configVirtualPath = string.IsNullOrEmpty(Controller.ConfigFile) ? "~/WebForms.config" : Controller.ConfigFile;
			string filePath = HostingEnvironment.MapPath(configVirtualPath);
			if (File.Exists(filePath)) {
				config = Config.LoadFromFile(filePath, true);
				if(string.IsNullOrEmpty(config.Server) && Controller.RunningInPortal) {
					config.Server = Controller.UrlWsIs;
				}
			} else {
				if (Controller.RunningInPortal) {
					config = new Config() { Server = Controller.UrlWsIs };
				} else {
					config = new Config() { Server = "https://qi.demo.example/demo/cgi-bin/icdisp.exe?act=soap" };
					config.Save(filePath);
				}
				config.ReflectChanges = true;
			}
			return config;
		}
		public Config Config {
			get => _config;
			// A log path with no ':' counts as a virtual path and is mapped: "~/logs/qi.log"
			// becomes a physical path under the site, while "C:\logs\qi.log" is used as it is.
			set {
				_config = value;
				if (value != null) {
					string logFile = value.QICommunicationLog;
					if (!string.IsNullOrEmpty(logFile) && logFile.IndexOf(':') == -1) {
						logFile = HostingEnvironment.MapPath(logFile);
					}
					_session.CommunicationLogFileName = logFile;
					if (value.TextRedefinitions != null && value.TextRedefinitions.Count > 0) {
						LocalizationManager.UpdateLocalizations(value.TextRedefinitions);
					}
				}
			}
		}

		public string AspNetSessionId { get; private set; }
		public DateTime LastAccess { get; set; }
		public string PortalLogin { get; set; }
		public string PortalPwd { get; set; }
		public Common.DTO.Screen ClientScreen { get; set; }
		internal global::FENDANIA.QISession QISession { get => _session; }
		/// <summary>
		/// Made on first use and dropped by Logout when credentials are cleared, so the next user
		/// starts with new chat data.
		/// </summary>
		internal AIChatData AIChatData {
			get {
				if (_aiChatData == null) _aiChatData = new AIChatData(this);
				return _aiChatData;
			}
		}
		/// <summary>
		/// The credentials live in the session's configuration, where LoginInternal reads them to
		/// log in again after a ticket expires.
		/// </summary>
		public string SessionUserName {
			get => _session.Configuration.SessionUserName;
			internal set => _session.Configuration.SessionUserName=value;
		}
		public string SessionPassword {
			get => _session.Configuration.SessionPassword;
			internal set => _session.Configuration.SessionPassword=value;
		}
		public string SessionTicket {
			get => _session.Configuration.SessionTicket;
			internal set => _session.Configuration.SessionTicket=value;
		}
		internal Configuration SessionConfiguration {
			get => _session.Configuration.SessionConfiguration;
			set => _session.Configuration.SessionConfiguration=value;
		}
		internal AppConfiguration AppConfiguration {
			get => _session.Configuration;
		}
		public string SessionQIUrl {
			get => _session.QIUrl;
		}
		/// <summary>
		/// Storage is attached on first access when the session's manager has none; each call to
		/// CreateIsolatedStorage makes a new FileSystemStorage.
		/// </summary>
		public AttachmentManager AttachmentManager {
			get {
				var result = _session.AttachmentManager;
				if (result.Storage == null) result.Storage = CreateIsolatedStorage();
				return result;
			}
		}
		public object NiaAuthentication { get; set; }
		public object NiaActAsToken { get; set; }
		public LocalizationManager LocalizationManager {
			get => _session.LocalizationManager;
		}
		public LoginType LoginType { get; private set; }

		public string PrepareLoginParams() {
			string version = _config?.Version;
			if (!string.IsNullOrEmpty(version)) version = $"ClientVersion={version};";
			var ctx = HttpContextAccessor.HttpContext;
			if (ctx == null) Controller.WriteToLog("PrepareLoginParams: ctx is null");
			else
			if (ctx.Request == null) Controller.WriteToLog("PrepareLoginParams: ctx.Request is null");
			else
			if (ctx.Request.Url == null) Controller.WriteToLog("PrepareLoginParams: ctx.Request.Url is null");
			else
			if (ctx.Request.ApplicationPath == null) Controller.WriteToLog("PrepareLoginParams: ctx.Request.ApplicationPath is null");
			string wfclienturl = ctx.Request.Url.GetLeftPart(UriPartial.Authority)
				+ VirtualPathUtility.AppendTrailingSlash(
					ctx.Request.ApplicationPath);
			if (_clientGuid == null) _clientGuid = Guid.NewGuid().ToString();
			return $"ClientGUID={_clientGuid};ClientType=2;{version}WFClientURL="+ wfclienturl;
		}

		/// <summary>
		/// Errors come back in the tuple rather than being thrown. A session that is already logged
		/// in is logged out first with its credentials cleared. On success LoginType becomes
		/// UserPassword and favourites are loaded for the user name the login left in the session.
		/// </summary>
		public async Task<(bool result, Exception exception)> Login(string username, string password) {
			// In the portal the server URL can still be empty at construction, so the config is
			// read again and the URL reapplied before logging in.
			if (RunningInPortal && string.IsNullOrEmpty(this.Config.Server)) {
				this.Config = Controller.LoadConfig();
				_session.SetUrl(this.Config.Server);
			}
			string extAppId = Controller.ExtAppId ?? this.Config.ExtAppId;
			Controller.WriteToLog($"Calling Login for user: {username}, ExtAppId: {extAppId}, SessionId: {HttpContext.Current?.Session?.SessionID}");
			var ctx = HttpContextAccessor.HttpContext;
			try {
				if (_session.IsLogged) await Logout(true);
				var loginParams = PrepareLoginParams();
				QISession.Result loginResult = await _session.LoginAsync(username, password, extAppId, loginParams, false, null).ConfigureAwait(true);
				SetCurrentContext(ctx);
				bool isOK = loginResult.Status == QISession.ResultStatusEnum.OK;
				if (isOK) {
					LoginType = LoginType.UserPassword;
					_favouriteItems = FavouriteItems.LoadFromFile(SessionUserName);
				}
				if (loginResult.Exception != null) {
					Controller.WriteToLog(loginResult.Exception);
				}
				return (isOK, loginResult.Exception);
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Logs in again with the stored user name and password, logging out first without clearing
		/// them so they can still be read. It throws AuthenticationException, with the login's
		/// exception inside, when no user name is stored or the login fails; WriteToLog skips that
		/// type.
		/// </summary>
		public async Task LoginInternal() {
			if (_session.IsLogged) await Logout(false).ConfigureAwait(true);
			var loginResult = (false, (Exception)null);
			if (!string.IsNullOrEmpty(SessionUserName)) {
				loginResult = await Login(SessionUserName, SessionPassword).ConfigureAwait(true);
				if (loginResult.Item1) return;
			}
			throw new AuthenticationException(string.Empty, loginResult.Item2);
		}

		/// <summary>
		/// LoginNiaAsync turns the token into a login and password, which go through the normal
		/// Login; LoginType is then set to Nia, overwriting the UserPassword that Login set.
		/// </summary>
		public async Task<(bool, Exception)> LoginNia(string wsLogin, string wsPwd, string loginId, string tokenXml) {
			string extAppId = Controller.ExtAppId ?? this.Config.ExtAppId;
			var ctx = HttpContext.Current;
			try {
				var result = await _session.LoginNiaAsync(wsLogin, wsPwd, extAppId, loginId, tokenXml);
				if (result.IsOK()) {
					Dingo.Authentication.Nia.Nia.Log($"_session.LoginNiaAsync OK, calling Login with UserName: {result.Login}, pwd: ***." + "\n");
					string login = result.Login;
					string pwd = result.Password;
					var loginResult = await Login(login, pwd);
					if (loginResult.Item1) {
						LoginType = LoginType.Nia;
						Dingo.Authentication.Nia.Nia.Log("Login OK." + "\n");
					} else {
						Dingo.Authentication.Nia.Nia.Log("L`ogin failed : " + loginResult.Item2?.Message + "\n");
					}
					return loginResult;
				} else {
					return (false, result.Exception);
				}
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Counts as success only when the status is OK and NewAccount is 1, and then the server
		/// message is returned in Data. Anything else throws the session's exception, or a plain
		/// Exception carrying the message when there is none.
		/// </summary>
		public async Task<DataDTO> LoginRegistrationRequest(string wsLogin, string wsPwd, string sex, string firstName, string surname, string login, string password, string mobile, string email, string partnerName, string contractNumber) {
			var ctx = HttpContext.Current;
			try {
				QISession.RegistrationResult regResult = await _session.LoginRegistrationRequest(wsLogin, wsPwd, sex, firstName, surname, login, password, mobile, email, partnerName, contractNumber, null).ConfigureAwait(true);
				DataDTO result = new DataDTO();
				if (regResult.Status == QISession.ResultStatusEnum.OK && regResult.NewAccount == 1) {
					result.Data = regResult.Message;
				} else {
					if (regResult.Exception != null) throw regResult.Exception;
					else throw new Exception(regResult.Message);
				}
				return result;
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Reports the result code and message without throwing; the caller decides what a non-OK
		/// code means.
		/// </summary>
		public async Task<(bool result, int code, string message)> LoginPasswordCheck(string wsLogin, string wsPwd, string email) {
			var ctx = HttpContext.Current;
			try {
				QISession.PasswordCheckResult regResult = await _session.LoginPasswordCheckRequest(wsLogin, wsPwd, email, null).ConfigureAwait(true);
				return (regResult.IsOK(), regResult.Result, regResult.Message);
			} finally {
				SetCurrentContext(ctx);
			}
		}

		public async Task<(bool result, int code, string message, Exception exception)> LoginPasswordNew(string wsLogin, string wsPwd, string email, string newPassword) {
			var ctx = HttpContext.Current;
			try {
				QISession.PasswordNewResult regResult = await _session.LoginPasswordNewRequest(wsLogin, wsPwd, email, newPassword, null).ConfigureAwait(true);
				return (regResult.IsOK(), regResult.Result, regResult.Message, regResult.Exception);
			} finally {
				SetCurrentContext(ctx);
			}
		}

		public async Task<(bool result, int code, string message, Exception exception)> LoginPasswordRecovery(string wsLogin, string wsPwd, string email, string contractNumber) {
			var ctx = HttpContext.Current;
			try {
				QISession.PasswordRecoveryResult regResult = await _session.LoginPasswordRecoveryRequest(wsLogin, wsPwd, email, contractNumber, null).ConfigureAwait(true);
				return (regResult.IsOK(), regResult.Result, regResult.Message, regResult.Exception);
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// clearUserCredentials is passed to the session; with false the stored credentials and AI
		/// chat data survive for a later LoginInternal.
		/// </summary>
		public async Task Logout(bool clearUserCredentials = true) {
			Controller.WriteToLog($"Logout called. User: {SessionUserName ?? PortalLogin}, SessionId: {HttpContext.Current?.Session?.SessionID}");
			var ctx = HttpContext.Current;
			if (clearUserCredentials) _aiChatData = null;
			try {
				await _session.LogoutAsync(clearUserCredentials).ConfigureAwait(true);
			} finally {
				SetCurrentContext(ctx);
			}

		}

		public bool IsLogged() {
			return _session.IsLogged;
		}

		/// <summary>
		/// SessionConfiguration, which supplies MainMenuID, is read after the login check so a
		/// fresh login has filled it.
		/// </summary>
		public async Task<Form> GetMainMenu() {
			var ctx = HttpContext.Current;
			try {
				if (!IsLogged()) {
					await LoginInternal().ConfigureAwait(true);
				}
				return await GetForm(_session.Configuration.SessionConfiguration.MainMenuID, null, null).ConfigureAwait(true);
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Fetches in two steps: first only the data, which is stored in FormCache, then the
		/// definition cached for the data's TimeStamp. On a cache miss only the definition is
		/// fetched and cached under that same TimeStamp. The data modules are then merged into the
		/// definition. Other failures rethrow the server's exception, or return null when there is
		/// none.
		/// </summary>
		public async Task<Form> GetForm(string pfpfid, string masterId = null, string filter = null) {
			var ctx = HttpContext.Current;
			try {
				if (!IsLogged()) {
					await LoginInternal().ConfigureAwait(true);
					SetCurrentContext(ctx);
				}
				Form result = null;
				// The flag pair false, true asks for data without the definition; the definition
				// request further down uses true, false.
				QISession.FormResult formDataResult = await _session.GetFormAsync(pfpfid, masterId, false, true, filter, null).ConfigureAwait(true);
				SetCurrentContext(ctx);
				if (formDataResult.IsOK()) {
					await _session.FormCache.UpdateFormData(pfpfid, masterId, formDataResult.Form).ConfigureAwait(true);
					SetCurrentContext(ctx);
					result = await _session.FormCache.GetForm(pfpfid, formDataResult.Form.TimeStamp).ConfigureAwait(true);
					SetCurrentContext(ctx);
					if (result == null) {
						QISession.FormResult formResult = await _session.GetFormAsync(pfpfid, masterId, true, false, filter, null).ConfigureAwait(true);
						SetCurrentContext(ctx);
						if (formResult.IsOK()) {
							await _session.FormCache.UpdateForm(pfpfid, formDataResult.Form.TimeStamp, formResult.Form).ConfigureAwait(true);
							SetCurrentContext(ctx);
							result = formResult.Form;
						} else {
							CheckException(formResult);
						}
					}
					if (result != null) {
						FormHelper.MergeDataModules(result.DataModule, formDataResult.Form.DataModule, false);
					}
				} else {
					// An expired ticket leads to a fresh login and a full retry through a
					// recursive call.
					if (formDataResult.Status == QISession.ResultStatusEnum.TicketExpired) {
						await LoginInternal();
						SetCurrentContext(ctx);
						result = await GetForm(pfpfid, masterId, filter);
						SetCurrentContext(ctx);
					} else {
						CheckException(formDataResult);
					}
				}
				return result;
			} finally {
				SetCurrentContext(ctx);
			}
		}

		public async Task<Form> GetFormDefinition(string pfpfid, string masterid = null, string textFilter = null, string activeFilter = null) {
			return await GetFormPart(pfpfid, masterid, true, textFilter, activeFilter);
		}

		public async Task<Form> GetFormData(string pfpfid, string masterid = null, string textFilter = null, string activeFilter = null) {
			return await GetFormPart(pfpfid, masterid, false, textFilter, activeFilter);
		}

		/// <summary>
		/// The definition flag picks either the definition or the data, never both, and the form is
		/// returned as the server sends it, without FormCache.
		/// </summary>
		public async Task<Form> GetFormPart(string pfpfid, string masterid = null, bool definition = true, string textFilter = null, string activeFilter = null) {
			var ctx = HttpContext.Current;
			try {
				Form result = null;
				if (!IsLogged()) {
					await LoginInternal();
				}
				QISession.FormResult formResult = await _session.GetFormAsync(pfpfid, masterid, definition, !definition, textFilter, activeFilter).ConfigureAwait(true);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					result = formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					result = await GetFormPart(pfpfid, masterid, definition, textFilter, activeFilter).ConfigureAwait(true);
					SetCurrentContext(ctx);
				} else {
					CheckException(formResult);
				}
				return result;
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Same pattern as the other server calls: OK returns the form, TicketExpired logs in again
		/// and calls itself, and other failures rethrow the exception or return null when there is
		/// none.
		/// </summary>
		public async Task<Form> GetSelectFunctionAsync(string DSPFID, string fieldName, Form form, Record originalRecord, string dataFilter, string activeFilter) {
			var ctx = HttpContext.Current;
			try {
				Form result = null;
				QISession.FormResult formResult = await _session.GetSelectFunctionAsync(DSPFID, fieldName, form, originalRecord, dataFilter, activeFilter) .ConfigureAwait(true);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					result = formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					result = await GetSelectFunctionAsync(DSPFID, fieldName, form, originalRecord, dataFilter, activeFilter).ConfigureAwait(true);
					SetCurrentContext(ctx);
				} else {
					CheckException(formResult);
				}
				return result;
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Follows the same OK, TicketExpired and failure handling as GetSelectFunctionAsync.
		/// </summary>
		public async Task<Form> ExecuteSelectFunctionAsync(string DSPFID, string fieldName, Form formData, Form selectionForm, string currentDSPFID, Record currentSelectionRecord, Record originalRecord) {
			var ctx = HttpContext.Current;
			try {
				QISession.FormResult formResult = await _session.ExecuteSelectFunctionAsync(DSPFID, fieldName, formData, selectionForm, currentDSPFID, currentSelectionRecord, originalRecord);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					return formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					Form result = await ExecuteSelectFunctionAsync(DSPFID, fieldName, formData, selectionForm, currentDSPFID, currentSelectionRecord, originalRecord);
					SetCurrentContext(ctx);
					return result;
				} else {
					CheckException(formResult);
					return null;
				}
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Runs a form function with the same retry and error handling as the other server calls.
		/// </summary>
		public async Task<Form> ExecuteFunctionAsync(string PFPFID, Form formData, string DSPFID, Record record) {
			var ctx = HttpContext.Current;
			try {
				QISession.FormResult formResult = await _session.ExecuteFunctionAsync(PFPFID, formData, DSPFID, record);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					return formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					return await ExecuteFunctionAsync(PFPFID, formData, DSPFID, record);
				} else {
					CheckException(formResult);
					return null;
				}
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Sends the form's data; silent is passed to the session unchanged, including on the retry
		/// after a new login.
		/// </summary>
		public async Task<Form> SetData(Form formData, bool silent=false) {
			var ctx = HttpContext.Current;
			try {
				QISession.FormResult formResult = await _session.SetDataAsync(formData, silent);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					return formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					return await SetData(formData, silent);
				} else {
					CheckException(formResult);
					return null;
				}
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Same handling as SetData, for the session's ProcessDataAsync.
		/// </summary>
		public async Task<Form> ProcessData(Form formData) {
			var ctx = HttpContext.Current;
			try {
				QISession.FormResult formResult = await _session.ProcessDataAsync(formData);
				SetCurrentContext(ctx);
				if (formResult.IsOK()) {
					return formResult.Form;
				} else if (formResult.Status == QISession.ResultStatusEnum.TicketExpired) {
					await LoginInternal();
					SetCurrentContext(ctx);
					return await ProcessData(formData);
				} else {
					CheckException(formResult);
					return null;
				}
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// _favouriteItems is set only by a successful Login; the live list is returned, not a
		/// copy.
		/// </summary>
		public Task<List<FavouriteItem>> GetFavouriteItems() {
			return Task.FromResult(_favouriteItems.Items);
		}

		public void SetFavouriteItems(List<FavouriteItem> items) {
			// Copies the caller's list, so later changes to that list don't change the stored
			// favourites.
			_favouriteItems.Items = new List<FavouriteItem>(items);
			_favouriteItems.Save();
		}

		public Task<List<FavouriteItem>> AddFavouriteItem(string formID, string formCaption, string masterID, string masterCaption) {
			return AddFavouriteItem(new FavouriteItem() {
				FormID = formID,
				FormCaption = formCaption,
				MasterID = masterID,
				MasterCaption = masterCaption
			});
		}

		public Task<List<FavouriteItem>> AddFavouriteItem(FavouriteItem item) {
			var storage = _favouriteItems;
			// An item counts as a duplicate when FormID and MasterID both match; a duplicate is
			// neither added nor saved.
			if (!storage.Items.Exists(i => i.FormID == item.FormID && i.MasterID == item.MasterID)) {
				storage.Items.Add(item);
				storage.Save();
			}
			return Task.FromResult(storage.Items);
		}

		public Task<List<FavouriteItem>> RemoveFavouriteItem(string formID, string masterID) {
			return RemoveFavouriteItem(new FavouriteItem() {
				FormID = formID,
				MasterID = masterID
			});
		}
		public Task<List<FavouriteItem>> RemoveFavouriteItem(FavouriteItem item) {
			var storage = _favouriteItems;
			// Removes every entry that matches on FormID and MasterID, and saves even when nothing
			// matched.
			storage.Items.RemoveAll(i => i.FormID == item.FormID && i.MasterID == item.MasterID);
			storage.Save();
			return Task.FromResult(storage.Items);
		}

		private void CheckException(QISession.FormResult formResult) {
			// ExceptionDispatchInfo rethrows with the original stack trace. With no exception it
			// just returns, and the callers then return null.
			if (formResult.Exception != null) ExceptionDispatchInfo.Capture(formResult.Exception).Throw();
		}

		/// <summary>
		/// The getter returns the newest SSID. The setter drops entries older than the validity
		/// window and appends the new one. Example: A set at 0 s, B at 6 s, C at 15 s: the cutoff
		/// is 5 s, so A goes and the list becomes B, C.
		/// </summary>
		public string CurrentSSID {
			get {
				lock (_ssidLock) {
					if (_ssids.Count == 0) return null;
					return _ssids[_ssids.Count - 1].Item1;
				}
			}
			set {
				lock (_ssidLock) {
					var ticks = DateTime.UtcNow.Ticks;
					var old = ticks - _ssidValidityTicks;
					var list = _ssids.Where(a => a.Item2 >= old).ToList();
					list.Add((value, ticks));
					_ssids = list;
				}
			}
		}

		/// <summary>
		/// Accepts the current SSID and any older one still inside the 10-second window. An expired
		/// entry is removed when it is checked. An unknown SSID makes FirstOrDefault return the
		/// default (null, 0), which is treated as not found.
		/// </summary>
		public bool CheckSessionID(string sessionID) {
			lock (_ssidLock) {
				if (_ssids.Count == 0) return false;
				if (sessionID == CurrentSSID) return true;
				var item = _ssids.FirstOrDefault(a => a.Item1 == sessionID);
				if (item == (null, 0)) return false;
				var ticks = DateTime.UtcNow.Ticks;
				if (item.Item2 < ticks - _ssidValidityTicks) {
					this._ssids.Remove(item);
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// AuthenticationException at the top level isn't logged. For other exceptions, each inner
		/// exception is written too, under a separator line. A SoapException writes its main,
		/// detail and fault texts instead of Message.
		/// </summary>
		public static void WriteToLog(Exception ex) {
			if(ex is AuthenticationException) return;
			var sb = new StringBuilder();
			string url = "";
			try {
				url = HttpContextAccessor.HttpContext?.Request?.Url?.ToString() ?? "";
			} catch(Exception) {
				// ignore
			}
			while (ex != null) {
				// Passes false so that logging never creates a controller; it is used only to name
				// the user.
				var controller = GetCurrentController(null, false);
				sb.AppendLine("Exception " + ex.GetType().Name + ". Url: " + url + Environment.NewLine + ". User: " + (controller?.SessionUserName ?? controller?.PortalLogin));
				if (ex is SoapException soapEx) {
					sb.AppendLine("MainMSG: " + soapEx.MainMsg);
					sb.AppendLine("DetailMSG: " + soapEx.DetailMsg);
					sb.AppendLine("FaultString: " + soapEx.FaultString);
				} else {
					sb.AppendLine(ex.Message);
				}
				sb.AppendLine(ex.StackTrace);
				ex = ex.InnerException;
				if (ex != null) {
					sb.AppendLine("inner exception -------------------------------------------");
				}
			}
			Controller.WriteToLog(sb.ToString(), true);
		}

		/// <summary>
		/// Debug.log is written only when the file already exists, so creating it turns debug
		/// logging on; Exception.log is always appended. Each file has its own lock, and any error
		/// while logging is swallowed.
		/// </summary>
		public static void WriteToLog(string contents, bool isException = false) {
			object sync = _syncLogDebug;
			try {
				string file;
				if (isException) {
					file = HostingEnvironment.MapPath(RootDir + "Exception.log");
					sync = _syncLogException;
				} else {
					file = HostingEnvironment.MapPath(RootDir + "Debug.log");
					if (!File.Exists(file)) return;
				}
				lock (sync) {
					File.AppendAllLines(file, new[] {
					"------------ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), contents
				});
				}
			} catch (Exception) {
				//Suppress any exceptions cause by logging
			}
		}

		/// <summary>
		/// Lets code outside the controller run a call and get the request's HttpContext back
		/// afterwards, even when it throws.
		/// </summary>
		public static T ExecWithContext<T>(Func<T> act) {
			var ctx = HttpContext.Current;
			try {
				return act();
			} finally {
				SetCurrentContext(ctx);
			}
		}

		public static async Task ExecWithContextAsync(Func<Task> act) {
			var ctx = HttpContext.Current;
			try {
				await act();
			} finally {
				SetCurrentContext(ctx);
			}
		}

		public static async Task<T> ExecWithContextAsync<T>(Func<Task<T>> act) {
			var ctx = HttpContext.Current;
			try {
				return await act();
			} finally {
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// With no key in the config, a new key and IV are generated and saved into the config, so
		/// IDs encrypted now can still be decrypted after a restart. It also replaces the shared
		/// encryptor and decryptor with transforms of the returned algorithm.
		/// </summary>
		private static SymmetricAlgorithm CreateCryptoAlg(Config config) {
			SymmetricAlgorithm result;
			lock (_sync) {
				result = new RijndaelManaged();
				if (string.IsNullOrEmpty(config.EncryptionKey)) {
					result.GenerateKey();
					result.GenerateIV();
					config.EncryptionKey = Convert.ToBase64String(result.Key);
					config.EncryptionIV = Convert.ToBase64String(result.IV);
					config.Save();
				} else {
					result.Key = Convert.FromBase64String(config.EncryptionKey);
					result.IV = Convert.FromBase64String(config.EncryptionIV);
				}
				_encryptor = result.CreateEncryptor();
				_decryptor = result.CreateDecryptor();
			}
			return result;
		}

		private static ICryptoTransform _encryptor;
		/// <summary>
		/// With isEncrypted, a new transform is returned and not kept. Otherwise the shared one is
		/// used, and a new one is stored only if the field is still null and the transform can be
		/// reused.
		/// </summary>
		internal static ICryptoTransform GetEncryptor(Config config, bool isEncrypted = false) {
			if (isEncrypted && config != null) return CreateCryptoAlg(config).CreateEncryptor();
			var result = _encryptor;
			if (result == null && config != null) {
				result = CreateCryptoAlg(config).CreateEncryptor();
				if (result.CanReuseTransform) Interlocked.CompareExchange(ref _encryptor, result, null);
			}
			return result;
		}
		private static ICryptoTransform _decryptor;
		internal static ICryptoTransform GetDecryptor(Config config, bool isEncrypted = false) {
			if (isEncrypted && config != null) return CreateCryptoAlg(config).CreateDecryptor();
			var result = _decryptor;
			if (result == null && config != null) {
				result = CreateCryptoAlg(config).CreateDecryptor();
				if (result.CanReuseTransform) Interlocked.CompareExchange(ref _decryptor, result, null);
			}
			return result;
		}

		/// <summary>
		/// A composite ID such as "a,b" has its first two comma-separated parts encrypted one by
		/// one and joined with a comma, so each part can be decrypted on its own.
		/// </summary>
		public string EncryptID(string data) {
			if (string.IsNullOrEmpty(data)) return data;
			var p = data.Split(',');
			if (p.Length == 1) return this.Encrypt(data);
			else return Controller.Encrypt(this.Config, p[0]) + "," + Controller.Encrypt(this.Config, p[1]);
		}
		public string Encrypt(string data) {
			return Controller.Encrypt(this.Config, data);
		}
		/// <summary>
		/// Returns data unchanged when the config turns EncryptIDs off; a null config counts as on.
		/// The result is the Base64 of the encrypted UTF-8 text. When the shared transform throws,
		/// it is dropped and the loop tries again with a new one.
		/// </summary>
		public static string Encrypt(Config config, string data) {
			if (!(config?.EncryptIDs ?? true)) return data;
			if (string.IsNullOrEmpty(data)) return data;
			string result;
			while (true) {
				var enc = GetEncryptor(config);
				try {
					// The transform is shared by all requests: one at a time uses it.
					lock (enc)
					using (var msEncrypt = new MemoryStream()) {
						using (var csEncrypt = new CryptoStream(msEncrypt, enc, CryptoStreamMode.Write)) {
							using (var swEncrypt = new StreamWriter(csEncrypt, Encoding.UTF8)) {
								swEncrypt.Write(data);
							}
							result = Convert.ToBase64String(msEncrypt.ToArray());
						}
					}
				} catch (NullReferenceException) {
					// in rare case encryptor can be analyzed (as code reuse)
					_encryptor = null;
					continue;
				} catch (CryptographicException) {
					// in rare case encryptor can be analyzed (as code reuse) but some exception is thrown
					_encryptor = null;
					continue;
				}
				break;
			}
			return result;
		}
		/// <summary>
		/// A composite value decrypts each of the first two parts; if either fails to decrypt, the
		/// result is null.
		/// </summary>
		public string DecryptID(string data) {
			if (string.IsNullOrEmpty(data) || data.IsID()) return data;
			var p = data.Split(',');
			if (p.Length == 1) return this.Decrypt(data);
			else {
				var v1 = Controller.Decrypt(this.Config, p[0]);
				if (v1 == null) return null;
				var v2 = Controller.Decrypt(this.Config, p[1]);
				if (v2 == null) return null;
				return v1 + "," + v2;
			}
		}
		/// <summary>
		/// Values with a comma go through DecryptID, so composite IDs are split before decrypting.
		/// </summary>
		public string Decrypt(string data) {
			if (string.IsNullOrEmpty(data) || data.IsID()) return data;
			if (data.IndexOf(',') > -1) return this.DecryptID(data);
			return Controller.Decrypt(this.Config, data);
		}
		/// <summary>
		/// Values for which IsID is true and values that aren't Base64 are returned unchanged.
		/// After one failure the shared decryptor is reset and decryption is tried once more; a
		/// second failure ends the loop with null.
		/// </summary>
		public static string Decrypt(Config config, string data) {
			if (!(config?.EncryptIDs ?? true)) return data;
			if (string.IsNullOrEmpty(data) || data.IsID()) return data;
			string result = null;
			byte[] bytes;
			try {
				bytes = Convert.FromBase64String(data);
			} catch (FormatException) {
				return data;
			}
			bool reuse = false;
			while (true) {
				var dec = GetDecryptor(config);
				try {
					// The transform is shared by all requests: one at a time uses it.
					lock (dec)
					using (var msDecrypt = new MemoryStream(bytes)) {
						using (var csDecrypt = new CryptoStream(msDecrypt, dec, CryptoStreamMode.Read)) {
							using (var srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8)) {
								result = srDecrypt.ReadToEnd();
							}
						}
					}
				} catch(NullReferenceException) {
					// in rare case encryptor can be analyzed (as code reuse)
					if (reuse) {
						break;
					}
					_decryptor = null;
					reuse = true;
					continue;
				} catch (CryptographicException) {
					// in rare case encryptor can be analyzed (as code reuse) but some exception is thrown
					if (reuse) {
						break;
					}
					_decryptor = null;
					reuse = true;
					continue;
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Assigns only when the context differs, so no assignment is made when the current context
		/// is already the right one.
		/// </summary>
		private static void SetCurrentContext(HttpContext ctx) {
			if (HttpContext.Current != ctx) HttpContext.Current = ctx;
		}

		private static IIsolatedStorage CreateIsolatedStorage() {
			return new FileSystemStorage();
		}

		#region Stored variables
		/// <summary>
		/// 0 until Dispose starts, then 1; Interlocked makes the cleanup run once even if Dispose
		/// and the finalizer both run.
		/// </summary>
		private int _isDisposed;
		private static readonly object _syncLogException = new object();
		private static readonly object _syncLogDebug = new object();
		#endregion

		/// <summary>
		/// Waits at most 100 ms for Logout, then disposes the config and removes the controller
		/// from Register, even when the logout fails.
		/// </summary>
		private void Dispose(bool disposing) {
			if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0) return;
			try {
				Logout().Wait(100);
			} finally {
				_config?.Dispose();
				Register.RemoveInstance(this);
			}
		}
		#region IDisposable Support
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~Controller() {
			Dispose(false);
		}
		#endregion
	}
}

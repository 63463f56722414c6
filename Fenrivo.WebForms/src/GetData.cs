/*
 * An asynchronous HTTP handler that reads the route value "DataType" and dispatches each request
 * to a login, registration, form, favourite, template, signing, attachment or AI-chat action on
 * the per-session Controller. Each action writes a JSON DataDTO back, or an error. Identifiers
 * sent by the client are decrypted through Controller.Current before use. CreateSid issues session
 * ids, and CheckHeader validates them on the form, function, data, QR, token-data and AI actions.
 * Awaited calls can leave HttpContext.Current changed, so methods save the context on entry and
 * put it back after awaits and in finally blocks. Portal mode is switched on by
 * SetRunningInPortal, and in that mode HandleLoginError retries the stored portal login instead of
 * answering with 401.
 */
using Fenrivo.WebForms.Common.DTO;
using Fenrivo.WebForms.QI;
using Dingo.Authentication.Nia;
using static FENDANIA.AppServerService;
using FENDANIA.DataModel;
using HtmlAgilityPack;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using System.Xml.Schema;
using Controller = Fenrivo.WebForms.QI.Controller;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Handles one request per call, but all real state lives in Controller: static settings on the
    /// Controller type and per-session data on the instance returned by
    /// Controller.GetCurrentController or Controller.Current. The two fields below are only read,
    /// so sharing one handler instance across requests leaves them unchanged.
    /// </summary>
    public class GetData : HttpTaskAsyncHandler
    {
        /// <summary>
        /// Registration fields that must not be empty. The check runs inside the loop over posted
        /// name=value pairs in LoginRegistrationRequest, so it is applied to each name that appears
        /// in the posted array.
        /// </summary>
        private readonly string[] _regRequiredFields = new string[] { "regSex", "regFirstName", "regSurname", "regPassword", "regMobile", "regEmail", "regContractNumber" };
        /// <summary>
        /// Maximum lengths for registration values, compared with string.Length. For example, a
        /// 21-character regFirstName fails with "Value is too long (max. 20)". Names not in this
        /// table, such as regSex or regLogin, get no length check here.
        /// </summary>
        private readonly Dictionary<string, int> _regSizes = new Dictionary<string, int>
        {
            { "regFirstName", 20 },
            { "regSurname", 30 },
            { "regPassword", 150 },
            { "regMobile", 100 },
            { "regEmail", 50 },
            { "regPartnerName", 120 },
            { "regContractNumber", 30 }
        };

        public GetData()
        {
        }

        /// <summary>
        /// Sets the portal settings on the Controller type itself, not on Controller.Current. They
        /// therefore apply to every later request until ResetRunningInPortal clears them. Once
        /// RunningInPortal is true, HandleLoginError logs in with the stored portal credentials
        /// instead of writing a 401 response.
        /// </summary>
        public void SetRunningInPortal(string extAppId, string configFile, string urlWsIs)
        {
            // Saved so that the finally block can restore the same HttpContext.Current the caller
            // had.
            var ctx = HttpContext.Current;
            try
            {
                Controller.RunningInPortal = true;
                Controller.ExtAppId = extAppId;
                Controller.ConfigFile = configFile;
                Controller.UrlWsIs = urlWsIs;
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }
        /// <summary>
        /// Stores the portal login and password on the current controller and then tries
        /// LoginPortal at once. Controller.Current must be non-null, because its properties are
        /// assigned before LoginPortal checks for null. A failed login throws
        /// AuthenticationException with an empty message and the login exception as inner
        /// exception.
        /// </summary>
        public async Task SetCredentials(string portalLogin, string portalPwd)
        {
            var ctx = HttpContext.Current;
            try
            {
                Controller.Current.PortalLogin = portalLogin;
                Controller.Current.PortalPwd = portalPwd;
                var loginResult = await LoginPortal();
                if (!loginResult.result)
                {
                    throw new AuthenticationException(string.Empty, loginResult.exception);
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Clears only the type-level portal settings. PortalLogin and PortalPwd already stored on
        /// a controller instance stay as they are, so CredentialsSet can still report true.
        /// </summary>
        public void ResetRunningInPortal()
        {
            Controller.RunningInPortal = false;
            Controller.ExtAppId = null;
            Controller.ConfigFile = null;
            Controller.UrlWsIs = null;
        }
        public bool RunningInPortal { get => Controller.RunningInPortal; }
        /// <summary>
        /// True when the current controller has a non-empty PortalLogin. This does not mean that a
        /// login with it has succeeded.
        /// </summary>
        public bool CredentialsSet { get => !string.IsNullOrEmpty(Controller.Current.PortalLogin); }
        public string SessionUserName { get => Controller.Current.SessionUserName; }
        public string SessionPassword { get => Controller.Current.SessionPassword; }
        public string SessionTicket { get => Controller.Current.SessionTicket; }

        /// <summary>
        /// Holds only the exception's runtime type name and message, both taken in the constructor.
        /// </summary>
        [Serializable]
        private class ExceptionInfo
        {
            private string ClassName;
            private string Message;

            public ExceptionInfo(System.Exception ex)
            {
                ClassName = ex.GetType().ToString();
                Message = ex.Message;
            }
        }
        /// <summary>
        /// Synchronous entry point. It blocks the calling thread until the async handler completes.
        /// An exception that escapes ProcessRequestAsync arrives wrapped in an AggregateException.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            ProcessRequestAsync(context).Wait();
        }

        /// <summary>
        /// Reads DataType from the route and runs the matching case, each of which fills dto or
        /// writes directly to the response. Then it serializes dto. Any exception thrown inside the
        /// inner try is logged and turned into an error response, so the caller only sees failures
        /// from outside that block.
        /// </summary>
        public override async Task ProcessRequestAsync(HttpContext context)
        {
            // The accessor's context is used for the rest of the request, even when it differs
            // from the context argument. A mismatch is only logged.
            var ctx = HttpContextAccessor.HttpContext;
            if (ctx != context)
                Controller.WriteToLog("ctx != context");
            try
            {
                DataDTO dto = null;
                // A missing or unknown DataType matches no case. dto then stays null, and
                // WriteDtoToResponse writes nothing.
                string dataType = ctx.Request.RequestContext.RouteData.Values["DataType"] as string;
                try
                {
                    // The same controller serves every case below. Its LastAccess is stamped in
                    // UTC on each request, whatever the action.
                    var controller = Controller.GetCurrentController(ctx, true);
                    controller.LastAccess = DateTime.UtcNow;
                    switch (dataType)
                    {
                        case "Login":
                            {
                                // The body is a JSON array of strings: element 0 is the login and
                                // element 1 the password. A shorter array makes the indexer throw,
                                // and the outer catch turns that into an error response.
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = reader.ReadToEnd();
                                }
                                var loginInfo = JsonConvert.DeserializeObject<string[]>(data);
                                var loginResult = await controller.Login(loginInfo[0], loginInfo[1]);
                                // Restored after the await, because the following calls and
                                // CreateSid run against HttpContext.Current.
                                HttpContext.Current = ctx;
                                if (loginResult.result)
                                {
                                    dto = new DataDTO()
                                    {
                                        FavouriteItems = await controller.GetFavouriteItems()
                                    };
                                    // A successful login gets a fresh SSID together with the
                                    // favourite items. Later CheckHeader calls compare against it.
                                    dto.SSID = CreateSid(ctx, controller);
                                }
                                else
                                {
                                    // In portal mode this retries the portal login. Otherwise it
                                    // writes a 401 with the X-WF-Error header and ends the
                                    // response, so dto stays null.
                                    await HandleLoginError(loginResult.exception);
                                }
                                break;
                            }

                        case "LoginPortal":
                            {
                                // LoginPortal returns success immediately when the controller is
                                // already logged in. Otherwise it logs in with the stored
                                // PortalLogin and PortalPwd.
                                var loginResult = await LoginPortal();
                                if (loginResult.result)
                                {
                                    dto = new DataDTO()
                                    {
                                        FavouriteItems = await controller.GetFavouriteItems()
                                    };
                                }
                                else
                                {
                                    HttpContext.Current = ctx;
                                    await HandleLoginError(loginResult.exception);
                                }
                                break;
                            }

                        case "LoginNia":
                            {
                                // The NIA login URL goes back in Data, and the client performs the
                                // redirect itself.
                                var url = GetNiaLoginRedirectionUrl();
                                dto = new DataDTO()
                                {
                                    Data = url
                                };
                            }
                            break;

                        case "CheckLoginOrg":
                            {
                                string dataStr;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    dataStr = await reader.ReadToEndAsync();
                                }
                                var loginInfo = JsonConvert.DeserializeObject<string[]>(dataStr);
                                // Attempts a login with an empty password. A failure whose message
                                // contains "incorrect password" (case-insensitive) is reported as
                                // the exception message "PwdSet". Any other failure is rethrown as
                                // it is. On success the session is logged out at once and dto
                                // stays null, so the response body is empty.
                                var loginResult = await controller.Login(loginInfo[0], "");
                                if (!loginResult.result)
                                {
                                    if (loginResult.exception.Message.IndexOf("incorrect password", StringComparison.InvariantCultureIgnoreCase) > -1)
                                        throw new Exception("PwdSet");
                                    else
                                        throw loginResult.exception;
                                }
                                await controller.Logout(true);
                                break;
                            }

                        case "CheckLogin":
                            {
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = await reader.ReadToEndAsync();
                                }
                                var loginInfo = JsonConvert.DeserializeObject<string[]>(data);
                                // Uses the registration account from Config to query the server
                                // about the login in element 0 of the posted array. The server's
                                // code and message are passed straight to the client in Data.
                                var loginResult = await controller.LoginPasswordCheck(Controller.Current.Config.RegistrationLogin, Controller.Current.Config.RegistrationPassword, loginInfo[0]);
                                dto = new DataDTO()
                                {
                                    Data = new { status = loginResult.code, message = loginResult.message }
                                };
                            }
                            break;

                        case "SetFirstPwd":
                            {
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = reader.ReadToEnd();
                                }
                                var loginInfo = JsonConvert.DeserializeObject<string[]>(data);

                                // The body is [login, new password]. Complexity is checked first,
                                // so no server call is made for a password that fails
                                // CheckPasswordComplexity.
                                if (!CheckPasswordComplexity(loginInfo[1]))
                                {
                                    throw new FormValidationException("", "Heslo nesplňuje bezpečnostní požadavky.");
                                }
                                if (controller != null)
                                {
                                    // Sets the password through the registration account. A call
                                    // that fails throws its exception, and a completed call with
                                    // any code other than 1 is treated as a failure carrying the
                                    // server's message.
                                    var newPwd = await controller.LoginPasswordNew(Controller.Current.Config.RegistrationLogin, Controller.Current.Config.RegistrationPassword, loginInfo[0], loginInfo[1]).ConfigureAwait(true);
                                    HttpContext.Current = ctx;
                                    if (!newPwd.result)
                                    {
                                        throw newPwd.exception;
                                    }
                                    else if (newPwd.code != 1)
                                    {
                                        throw new Exception(newPwd.message);
                                    }
                                    // After setting the password, the same credentials are used to
                                    // log in. The response then carries a fresh SSID.
                                    var loginResult = await controller.Login(loginInfo[0], loginInfo[1]).ConfigureAwait(true);
                                    HttpContext.Current = ctx;
                                    if (!loginResult.result)
                                    {
                                        throw loginResult.exception;
                                    }
                                    dto = new DataDTO()
                                    {
                                        SSID = CreateSid(ctx, controller)
                                    };
                                }
                            }
                            break;

                        case "RecoverPwd":
                            {
                                // Refused with a SecurityException before the body is read when
                                // Config.PasswordRecoveryEnabled is false.
                                if (!controller.Config.PasswordRecoveryEnabled)
                                    throw new SecurityException("Password recovery not allowed.");
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = reader.ReadToEnd();
                                }
                                var loginInfo = JsonConvert.DeserializeObject<string[]>(data);

                                // Both posted strings go to the server through the registration
                                // account. Here a code of 0 means failure. On success the server's
                                // message is returned in Data.
                                var result = await controller.LoginPasswordRecovery(Controller.Current.Config.RegistrationLogin, Controller.Current.Config.RegistrationPassword, loginInfo[0], loginInfo[1]).ConfigureAwait(true);
                                if (!result.result)
                                {
                                    throw result.exception;
                                }
                                else if (result.code == 0)
                                {
                                    throw new Exception(result.message);
                                }
                                dto = new DataDTO
                                {
                                    Data = result.message
                                };
                            }
                            break;

                        case "Register":
                            {
                                // Gated by Config.RegistrationEnabled. The body is a JSON array of
                                // "name=value" strings, which LoginRegistrationRequest parses and
                                // validates.
                                if (!controller.Config.RegistrationEnabled)
                                    throw new SecurityException("Registration not allowed.");
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = reader.ReadToEnd();
                                }
                                var regInfo = JsonConvert.DeserializeObject<string[]>(data);

                                dto = await LoginRegistrationRequest(regInfo);
                            }
                            break;

                        case "Logout":
                            {
                                // Logs out first. The NIA logout URL is built from
                                // Controller.Current.NiaAuthentication, so the two NIA fields may
                                // only be cleared after GetNiaLogoutRedirectionUrl has run.
                                await Logout();
                                HttpContext.Current = ctx;
                                if (controller.NiaAuthentication != null)
                                {
                                    var url = GetNiaLogoutRedirectionUrl();
                                    dto = new DataDTO()
                                    {
                                        Data = url
                                    };
                                    controller.NiaAuthentication = null;
                                    controller.NiaActAsToken = null;
                                }
                            }
                            break;

                        case "SessionState":
                            {
                                // The body is optional. When it parses, the client's Screen value
                                // is stored on the controller before the login check.
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    controller.ClientScreen = qiDto.Screen;
                                }
                                // A session that is not logged in goes through HandleLoginError.
                                // In portal mode a successful re-login lets the SSID below be
                                // issued as usual.
                                if (!controller.IsLogged())
                                {
                                    await HandleLoginError(null);
                                }
                                // LoginType is "nia" for an NIA login and null otherwise. The
                                // serializer omits null values, so the client simply sees no
                                // LoginType.
                                dto = new DataDTO
                                {
                                    SSID = CreateSid(ctx, controller),
                                    LoginType = controller.NiaAuthentication is null ? null : "nia"
                                };
                            }
                            break;

                        case "MainMenu":
                            {
                                dto = await GetMainMenu(ctx);
                            }
                            break;

                        case "GetTexts":
                            {
                                // Localized texts plus the System* settings built by GetTexts,
                                // with a fresh SSID.
                                var texts = GetTexts(ctx);
                                dto = new DataDTO
                                {
                                    Texts = texts,
                                    SSID = CreateSid(ctx, controller)
                                };
                            }
                            break;

                        case "GetRegApprovalText":
                            {
                                string content = "";
                                // A user_RegisterApproval.htm file in the application root takes
                                // precedence over RegisterApproval.htm. When neither exists, Data
                                // is an empty string.
                                var file = HostingEnvironment.MapPath("~/user_RegisterApproval.htm");
                                if (!File.Exists(file))
                                {
                                    file = HostingEnvironment.MapPath("~/RegisterApproval.htm");
                                }
                                if (File.Exists(file))
                                {
                                    content = File.ReadAllText(file);
                                    int bodyIdx = content.IndexOf("<body>", StringComparison.InvariantCultureIgnoreCase);
                                    if (bodyIdx > -1)
                                    {
                                        int endIdx = content.IndexOf("</body>", bodyIdx, StringComparison.InvariantCultureIgnoreCase);
                                        // The offset 6 is the length of "<body>". For
                                        // "<html><body>Hi</body>" bodyIdx is 6 and endIdx is 14,
                                        // so Substring(12, 2) gives "Hi".
                                        content = content.Substring(bodyIdx + 6, endIdx - bodyIdx - 6);
                                    }
                                }
                                dto = new DataDTO
                                {
                                    Data = content,
                                    SSID = CreateSid(ctx, controller)
                                };
                            }
                            break;

                        case "GetForm":
                            {
                                // The session header is checked before anything is decrypted. An
                                // encrypted PFPFID that decrypts to null (see Decrypt) is refused
                                // with AuthenticationException, while an empty PFPFID passes on as
                                // an empty string.
                                await CheckHeader(ctx);
                                string encrypted = ctx.GetRequestValue("PFPFID") ?? string.Empty;
                                string pfpfid = Decrypt(encrypted);
                                if (pfpfid is null && !string.IsNullOrEmpty(encrypted))
                                {
                                    throw new AuthenticationException();
                                }
                                // A PFPFID of "0,0" is served by GetMainMenu instead of a form
                                // lookup. The break leaves the switch with that dto.
                                if ("0,0".Equals(pfpfid))
                                {
                                    dto = await GetMainMenu(ctx);
                                    break;
                                }
                                // The MasterID is decrypted part by part by ParseMasterID, and a
                                // result of "0,0" is treated as no master record.
                                string masterid = ParseMasterID(ctx.GetRequestValue("MasterID"));
                                if (masterid == "0,0")
                                    masterid = null;
                                string filter = ctx.GetRequestValue("Filter");
                                dto = await GetForm(ctx, pfpfid, masterid, filter);
                            }
                            break;

                        case "GetFormData":
                            {
                                await CheckHeader(ctx);
                                var pfpfid = Decrypt(ctx.GetRequestValue("PFPFID"));
                                var masterid = ParseMasterID(ctx.GetRequestValue("MasterID"));
                                // Filters arrive as "|"-separated encrypted "field:value" pairs.
                                // DecryptFilter turns them into newline-separated "field=value"
                                // lines.
                                string textFilter = DecryptFilter(ctx.GetRequestValue("TextFilter"));
                                string activeFilter = DecryptFilter(ctx.GetRequestValue("ActiveFilter"));
                                int retryCnt = 0;
                                // Up to four attempts in total. After failures 1, 2 and 3 the
                                // thread sleeps 200, 400 and 600 ms; when the fourth attempt
                                // fails, retryCnt is already 3 and the exception is rethrown.
                                while (true)
                                {
                                    try
                                    {
                                        Form f = await controller.GetFormData(pfpfid, masterid, textFilter, activeFilter).ConfigureAwait(true);
                                        HttpContext.Current = ctx;
                                        // A null form leaves dto null, and the break still ends
                                        // the retry loop.
                                        if (f != null)
                                        {
                                            var res = Converters.CreateWebForm(f);
                                            dto = new DataDTO()
                                            {
                                                Type = "form",
                                                FormData = res
                                            };
                                            dto.SSID = CreateSid(ctx, controller);
                                        }
                                        break;
                                    }
                                    catch(Exception e)
                                    {
                                        if (retryCnt == 3)
                                            throw;
                                        retryCnt++;
                                        // Thread.Sleep blocks the request thread for the whole
                                        // pause instead of yielding it.
                                        System.Threading.Thread.Sleep(200 * retryCnt);
                                    }
                                }
                            }
                            break;

                        case "GetSelectFunction":
                            {
                                // An empty or non-JSON body gives null, and the action then writes
                                // nothing.
                                var par = ParsePostedContent(ctx);
                                if (par == null)
                                    break;
                                string dataFilter = par.DTOParams?.FirstOrDefault(x => x.Name == "DataFilter")?.Value;
                                string activeFilter = par.DTOParams?.FirstOrDefault(x => x.Name == "ActiveFilter")?.Value;
                                // DSPFID comes from DTOParams, which DecryptSentData does not
                                // visit, so it is decrypted here explicitly.
                                string dspfid = Decrypt(par.DTOParams?.FirstOrDefault(x => x.Name == "DSPFID")?.Value);
                                string fieldName = par.DTOParams?.FirstOrDefault(x => x.Name == "FieldName")?.Value;
                                Form f = await controller.GetSelectFunctionAsync(dspfid, fieldName, par.FormData, par.Record, dataFilter, activeFilter);
                                HttpContext.Current = ctx;
                                if (f == null)
                                {
                                    // When no select form comes back for a record whose RecNo is
                                    // -1, the call is repeated without the record.
                                    if (par.Record != null && par.Record.RecNo == -1)
                                    {
                                        f = await controller.GetSelectFunctionAsync(dspfid, fieldName, par.FormData, null, dataFilter, activeFilter);
                                        HttpContext.Current = ctx;
                                    }
                                }
                                if (f != null)
                                {
                                    // The returned form's PFID is decrypted to load its full
                                    // definition. The data returned by the select function is then
                                    // merged into that definition's DataModule before conversion,
                                    // and IsF4 tells the client to show it as a select dialog.
                                    var fd = await controller.GetFormDefinition(Decrypt(f.PFID), null, null, null);
                                    HttpContext.Current = ctx;
                                    FormHelper.MergeDataModules(fd.DataModule, f.DataModule, false);
                                    var res = Converters.CreateWebForm(fd);
                                    res.IsF4 = true;
                                    dto = new DataDTO()
                                    {
                                        Type = "form",
                                        FormData = res
                                    };
                                    dto.SSID = CreateSid(ctx, controller);
                                }
                            }
                            break;

                        case "ExecuteSelectFunction":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto == null)
                                    break;

                                SelectionParams p = qiDto.SelectionParams;
                                // Runs the selection for the given field. DSPFID and CurrentDSPFID
                                // are passed through Decrypt here, while the forms and records
                                // have already been processed by ParsePostedContent.
                                Form res = await controller.ExecuteSelectFunctionAsync(Decrypt(p.DSPFID), p.FieldName, p.DataForm, p.SelectionForm, Decrypt(p.CurrentDSPFID), p.CurrentRecord, p.OriginalRecord);
                                HttpContext.Current = ctx;
                                if (res != null)
                                {
                                    var form = Converters.CreateWebForm(res);
                                    dto = new DataDTO()
                                    {
                                        Type = "ExecuteSelectFunctionResult",
                                        FormData = form
                                    };
                                    // The Type string tells the client which result handler to
                                    // use. A null result from the controller leaves dto null.
                                    dto.SSID = CreateSid(ctx, controller);
                                }
                            }
                            break;

                        case "ExecuteFunction":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto == null)
                                    break;

                                SelectionParams p = qiDto.SelectionParams;
                                // The SelectionParams values are passed on as ParsePostedContent
                                // left them.
                                Form res = await controller.ExecuteFunctionAsync(p.PFPFID, p.DataForm, p.DSPFID, p.CurrentRecord);
                                HttpContext.Current = ctx;
                                if (res != null)
                                {
                                    var form = Converters.CreateWebForm(res);
                                    dto = new DataDTO()
                                    {
                                        Type = "ExecuteFunctionResult",
                                        FormData = form
                                    };
                                    dto.SSID = CreateSid(ctx, controller);
                                }
                            }
                            break;

                        case "SetData":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto == null)
                                    break;

                                // Saves the posted form. Unlike the form-loading actions, this
                                // response carries no new SSID.
                                Form res = await controller.SetData(qiDto.FormData, qiDto.Silent);
                                HttpContext.Current = ctx;
                                if (res != null)
                                {
                                    var form = Converters.CreateWebForm(res);
                                    dto = new DataDTO()
                                    {
                                        Type = "SetDataResult",
                                        FormData = form
                                    };
                                }
                            }
                            break;

                        case "ProcessData":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto == null)
                                    break;

                                // Same flow as SetData, but through controller.ProcessData. It
                                // also issues no SSID.
                                Form res = await controller.ProcessData(qiDto.FormData);
                                HttpContext.Current = ctx;
                                if (res != null)
                                {
                                    var form = Converters.CreateWebForm(res);
                                    dto = new DataDTO()
                                    {
                                        Type = "ProcessDataResult",
                                        FormData = form
                                    };
                                }
                            }
                            break;

                        case "GetFavouriteItems":
                            {
                                var res = await controller.GetFavouriteItems();
                                HttpContext.Current = ctx;
                                dto = new DataDTO
                                {
                                    Type = "GetFavouriteItemsResult",
                                    FavouriteItems = res
                                };
                            }
                            break;

                        case "SetFavouriteItems":
                            {
                                // A body without FavouriteItems writes nothing. This call is
                                // synchronous, and dto stays null, so the response body is empty.
                                var par = ParsePostedContent(ctx);
                                if (par?.FavouriteItems == null)
                                    break;

                                controller.SetFavouriteItems(par.FavouriteItems);
                                HttpContext.Current = ctx;
                            }
                            break;

                        case "AddFavouriteItem":
                            {
                                var par = ParsePostedContent(ctx);
                                // Only the first posted item is added, and any further items are
                                // ignored. The same applies to RemoveFavouriteItem below.
                                if (par?.FavouriteItems == null || par.FavouriteItems.Count == 0)
                                    break;

                                await controller.AddFavouriteItem(par.FavouriteItems[0]);
                                HttpContext.Current = ctx;
                            }
                            break;
                        case "RemoveFavouriteItem":
                            {
                                var par = ParsePostedContent(ctx);
                                if (par?.FavouriteItems == null || par.FavouriteItems.Count == 0)
                                    break;

                                await controller.RemoveFavouriteItem(par.FavouriteItems[0]);
                                HttpContext.Current = ctx;
                            }
                            break;

                        case "GetTemplate":
                            {
                                // The template name comes from the request value "Name". Missing
                                // template files leave TemplateHtml and TemplateCss unset.
                                string name = ctx.GetRequestValue("Name") ?? string.Empty;
                                dto = new DataDTO();
                                await GetTemplate(name, dto);
                            }
                            break;

                        case "GetQrCode":
                            {
                                // Returns a PNG image instead of JSON. ParsePostedContent has
                                // consumed the body, so the qrText request value is used only when
                                // the posted Data is absent.
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                string qrText = qiDto?.Data != null ? qiDto?.Data as string : ctx.GetRequestValue("qrText");
                                if (string.IsNullOrEmpty(qrText))
                                    break;

                                using var qrGenerator = new QRCodeGenerator();
                                // ECC level Q, with UTF-8 forced and no byte-order mark.
                                // GetGraphic(10) draws each QR module as 10x10 pixels.
                                using var qrCodeData = qrGenerator.CreateQrCode(qrText, QRCodeGenerator.ECCLevel.Q, true, false, QRCodeGenerator.EciMode.Default);
                                using var qrCode = new QRCode(qrCodeData);
                                using var qrCodeImage = qrCode.GetGraphic(10);

                                ctx.Response.ContentType = "image/png";
                                // dto stays null, so WriteDtoToResponse neither writes JSON nor
                                // replaces the image/png content type.
                                qrCodeImage.Save(ctx.Response.OutputStream, ImageFormat.Png);
                            }
                            break;

                        case "GetDataToSign":
                            {
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = await reader.ReadToEndAsync();
                                }
                                // The body is a JSON array whose first element is the query string
                                // to fetch.
                                var queryString = JsonConvert.DeserializeObject<string[]>(data)[0];

                                if (string.IsNullOrEmpty(queryString))
                                    break;
                                var url = controller.Config.Server;
                                // The query string replaces everything from the first '?' of
                                // Config.Server. For Server "s/app?x=1" and query "?doc=5" the URL
                                // is "s/app?doc=5". A Server value without '?' makes Substring get
                                // -1 and throw.
                                url = url.Substring(0, url.IndexOf('?')) + queryString;
                                using (HttpClient client = new HttpClient())
                                {
                                    client.Timeout = TimeSpan.FromMinutes(2);
                                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("WebFormsClient", "1.0"));
                                    var response = await client.GetAsync(url);
                                    var contentType = response.Content?.Headers?.ContentType?.MediaType ?? "";
                                    var fileName = response.Content.Headers.ContentDisposition?.FileName;
                                    string resultData = "", hash;
                                    // A response already typed application/sha-256 is taken as the
                                    // hash itself. resultData then stays empty.
                                    if ("application/sha-256".Equals(contentType, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        hash = await response.Content.ReadAsStringAsync();
                                    }
                                    else
                                    {
                                        // NIA sessions hash with SHA-256, all others with SHA-512.
                                        // Text content is returned as it is, binary content as
                                        // base64, and the hash is always returned as a hex string.
                                        HashAlgorithm ha = controller.NiaAuthentication == null ? new SHA512Managed() : new SHA256Managed();
                                        if (contentType.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            resultData = await response.Content.ReadAsStringAsync();
                                            hash = DataSignature.GetHash(resultData, ha).ToHexString();
                                        }
                                        else
                                        {
                                            byte[] binContent = await response.Content.ReadAsByteArrayAsync();
                                            resultData = Convert.ToBase64String(binContent);
                                            hash = DataSignature.GetHash(binContent, ha).ToHexString();
                                        }
                                    }
                                    // Data is [content, hex hash, file name]. fileName is null
                                    // when the response has no Content-Disposition.
                                    dto = new DataDTO()
                                    {
                                        Data = new string[] { resultData, hash, fileName }
                                    };
                                }
                            }
                            break;

                        case "ProcessSignedData":
                            {
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = await reader.ReadToEndAsync();
                                }
                                // The body is JSON matching SignatureDto. signature and publicCert
                                // are base64 and are decoded before verification.
                                var deserialized = JsonConvert.DeserializeObject<SignatureDto>(data);

                                // The signature is checked against the ASCII bytes of the hash
                                // string exactly as posted, not against the document content.
                                var isOk = DataSignature.VerifySignature(Encoding.ASCII.GetBytes(deserialized.hash), Convert.FromBase64String(deserialized.signature), Convert.FromBase64String(deserialized.publicCert));

                                if (isOk)
                                {
                                    var signatureXml = DataSignature.GetSignedDataString(deserialized);

                                    // Only after a verified signature are the data turned into a
                                    // signature XML and posted back to the server with the token.
                                    dto = await SetSignedData(deserialized.token, signatureXml);
                                }
                                else
                                {
                                    // A failed verification ends as an "exception" DTO through the
                                    // outer catch, and no data are sent to the server.
                                    throw new Exception("Data se nepodařilo na serveru ověřit.");
                                }
                            }
                            break;

                        case "ProcessSignedDataNia":
                            {
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = await reader.ReadToEndAsync();
                                }
                                // NIA signing posts no signature to verify here. The result fields
                                // in nia are combined with the stored NIA login by
                                // ProcessSignedDataNia.
                                var deserialized = JsonConvert.DeserializeObject<NiaSignatureDto>(data);

                                dto = await ProcessSignedDataNia(deserialized);
                            }
                            break;

                        case "GetDataByToken":
                            {
                                await CheckHeader(ctx);
                                // The token is appended to the server URL after its '?' together
                                // with the session ticket as cid. IsHtml accepts "1" or "true" in
                                // any case.
                                string token = ctx.GetRequestValue("Token");
                                string isHtmlStr = ctx.GetRequestValue("IsHtml");
                                bool isHtml = isHtmlStr == "1" || "true".Equals(isHtmlStr, StringComparison.InvariantCultureIgnoreCase);
                                var url = controller.Config.Server;
                                url = url.Substring(0, url.IndexOf('?')) + token + "&cid=" + controller.SessionTicket;
                                using (HttpClient client = new HttpClient())
                                {
                                    client.Timeout = TimeSpan.FromMinutes(2);
                                    var response = await client.GetStringAsync(url);
                                    if(isHtml)
                                    {                                        
                                        // Keeps only the inner body. For "<html><body
                                        // class=a>X</body>", bodyIdx is 6, closeIdx is 19 and
                                        // bodyEndIdx is 21, so Substring(20, 1) gives "X".
                                        int bodyIdx = response.IndexOf("<body", StringComparison.InvariantCultureIgnoreCase);
                                        // Without a body tag the whole content is the body.
                                        int closeIdx = bodyIdx < 0 ? -1 : response.IndexOf(">", bodyIdx, StringComparison.Ordinal);
                                        int bodyEndIdx = response.LastIndexOf("</body", StringComparison.InvariantCultureIgnoreCase);
                                        if (bodyEndIdx < 0) bodyEndIdx = response.Length;
                                        response = response.Substring(closeIdx+1, bodyEndIdx-closeIdx-1);
                                        // The filter is applied only when Config.HtmlFilter is
                                        // set. A plain content response (IsHtml off) is returned
                                        // untouched.
                                        if (controller.Config.HtmlFilter != null)
                                        {
                                            HtmlFilter filter = new HtmlFilter();
                                            response = filter.ProcessHtml(response);
                                        }                                            
                                    }
                                    dto = new DataDTO()
                                    {
                                        Data = response
                                    };                                        
                                }                                
                            }
                            break;

                        case "GetAttachmentKey":
                            {
                                // Builds a key from the file's base name, a new GUID and its
                                // extension. The client sends that key back as fileName when
                                // uploading.
                                var fileName = ctx.GetRequestValue("FileName");
                                dto = new DataDTO()
                                {
                                    Data = controller.AttachmentManager.CreateKey(Path.GetFileNameWithoutExtension(fileName), Guid.NewGuid().ToString(), Path.GetExtension(fileName))
                                };
                            }
                            break;

                        case "UploadAttachment":
                            // Every posted file is stored under the single key from the form field
                            // fileName. After a successful upload the attachment is deleted
                            // through the manager under that key.
                            foreach (string nameOfFile in ctx.Request.Files)
                            {
                                HttpPostedFile file = ctx.Request.Files[nameOfFile];

                                var fName = ctx.Request.Form["fileName"];
                                await controller.AttachmentManager.AddAttachmentByKey(file.InputStream, fName);
                                if (await controller.AttachmentManager.UploadAttachment(fName))
                                {
                                    await controller.AttachmentManager.DeleteAttachment(fName);
                                }
                            }
                            break;

                        case "AIRequest":
                            {
                                await CheckHeader(ctx);
                                string data;
                                using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                                {
                                    data = await reader.ReadToEndAsync();
                                }
                                // The body is [form context, message]. The context is set before
                                // sending, so the message is answered with that context.
                                var par = JsonConvert.DeserializeObject<string[]>(data);
                                controller.AIChatData.SetPendingFormContext(par[0]);
                                string aiResult = await controller.AIChatData.SendMessageAsync(par[1]);
                                // An empty AI answer writes nothing and issues no SSID.
                                if (string.IsNullOrEmpty(aiResult))
                                    break;
                                dto = new DataDTO()
                                {
                                    Data = aiResult
                                };
                                dto.SSID = CreateSid(ctx, controller);
                            }
                            break;

                        case "AIClearChat":
                            if (controller != null)
                            {
                                controller.AIChatData.ClearChat();
                            }
                            break;
                    }
                    // A null dto writes nothing, which is the case for actions that produced no
                    // result or wrote the response themselves.
                    WriteDtoToResponse(ctx, dto);
                }
                catch (Exception ex)
                {
                    // Both logging and the response use the exception as thrown, including the 400
                    // and 401 statuses set by CheckHeader.
                    Controller.WriteToLog(ex);
                    WriteExceptionToResponse(ctx, ex);
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Builds the signature XML from the posted NIA result and the NIA login stored on the
        /// current controller, logs it through Nia.Log, and posts it with SetSignedData.
        /// </summary>
        private async Task<DataDTO> ProcessSignedDataNia(NiaSignatureDto deserialized)
        {
            var authResult = Controller.Current.NiaAuthentication as NiaAuthResult;
            var signatureXml = DataSignature.GetSignedDataStringNia(deserialized, authResult);
            Nia.Log(signatureXml);

            return await SetSignedData(deserialized.token, signatureXml);
        }

        /// <summary>
        /// Posts the signature XML as a form-encoded signatureXml field to the server URL built
        /// from Config.Server and the token. On success the same XML is returned in Data; on
        /// failure the response body, or the reason phrase when the body is null, becomes the
        /// exception message.
        /// </summary>
        private static async Task<DataDTO> SetSignedData(string token, string xmlSignature)
        {
            var url = Controller.Current.Config.Server;
            // Same URL rule as in GetDataToSign: the token replaces everything from the first '?',
            // so Config.Server must contain one.
            url = url.Substring(0, url.IndexOf('?')) + token;
            var formContent = new StringContent("signatureXml=" + WebUtility.UrlEncode(xmlSignature), null, "application/x-www-form-urlencoded");
            // The charset parameter is set to an empty string instead of the charset StringContent
            // added.
            formContent.Headers.ContentType.CharSet = "";
            string respContent;
            System.Net.Http.HttpResponseMessage response;
            DataDTO dto;
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(2);
                response = await client.PostAsync(url, formContent);
            }
            respContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                dto = new DataDTO()
                {
                    Data = xmlSignature
                };
            else
            {
                throw new Exception(respContent ?? response.ReasonPhrase);
            }

            return dto;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetNiaLoginRedirectionUrl()
        {
            InitializeNia();
            return Nia.GetLoginRedirectionUrl(Controller.Current.Config.Debug ? "WFDebug" : "WF");
        }

        /// <summary>
        /// Needs the NIA login result stored on Controller.Current, so it must be called before
        /// NiaAuthentication is cleared.
        /// </summary>
        private static string GetNiaLogoutRedirectionUrl()
        {
            InitializeNia();
            var authResult = Controller.Current.NiaAuthentication as NiaAuthResult;
            return Nia.GetLogoutRedirectionUrl(authResult);
        }

        /// <summary>
        /// Sets the process-wide Nia settings and certificates. The null check on
        /// SigningCertificate is the only guard: while it stays null, every call assigns all of
        /// these values again.
        /// </summary>
        internal static void InitializeNia()
        {
            if (Nia.SigningCertificate == null)
            {
                Nia.AuthServiceUrl = new Uri("https://portal.fund.example/nia/Auth.aspx");
                Nia.Issuer = "https://portal.fund.example";
                Nia.SigningCertificate = Nia.LoadCertificateIfExist(@"~/nia/fund.example_nia.pfx", "CERT_PASSWORD_PLACEHOLDER");
                Nia.SignatureVerificationCertificate = Nia.LoadCertificateIfExist(@"~/nia/nia.cer");
                Nia.PublicADUCertificate = Nia.LoadCertificateIfExist(@"~/nia/fund.example_adu.cer");
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG bytes in memory. The caller keeps ownership of the bitmap.
        /// </summary>
        private static byte[] BitmapToBytes(Bitmap img)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// With no DefaultFormID configured, loads the main menu, marks it with IsMainMenu and the
        /// "MainMenu" template name, and adds the texts. Otherwise it returns the default form with
        /// its configured master id through GetForm. A null menu gives a null dto.
        /// </summary>
        private async Task<DataDTO> GetMainMenu(HttpContext ctx)
        {
            DataDTO dto = null;
            var controller = Controller.Current;
            if (string.IsNullOrEmpty(controller.Config.DefaultFormID))
            {
                var f = await controller.GetMainMenu().ConfigureAwait(true);
                HttpContext.Current = ctx;
                if (f != null)
                {
                    var res = Converters.CreateWebForm(f);
                    res.IsMainMenu = true;
                    res.TemplateName = "MainMenu";
                    dto = new DataDTO()
                    {
                        Type = "form",
                        FormData = res,
                        SSID = CreateSid(ctx, controller),
                        Texts = GetTexts(ctx)
                    };
                }
            }
            else
            {
                dto = await GetForm(ctx, controller.Config.DefaultFormID, controller.Config.DefaultFormMasterID, null);
                HttpContext.Current = ctx;
            }

            return dto;
        }

        /// <summary>
        /// Loads a form by its already decrypted PFPFID, converts it, and issues a fresh SSID. When
        /// the converted form names a template, its HTML and CSS are attached. A null form gives a
        /// null dto.
        /// </summary>
        private async Task<DataDTO> GetForm(HttpContext ctx, string pfpfid, string masterid = null, string filter = null)
        {
            DataDTO dto = null;
            var form = await Controller.Current.GetForm(pfpfid, masterid, filter).ConfigureAwait(true);
            HttpContext.Current = ctx;
            if (form != null)
            {
                var res = Converters.CreateWebForm(form);
                dto = new DataDTO()
                {
                    Type = "form",
                    FormData = res,
                    SSID = CreateSid(ctx, Controller.Current)
                };
                // The search bar is shown only for the two PFID values listed. Every other form
                // gets false.
                dto.FormData.ShowSearchBar = form.PFID switch
                {
                    "259541,11241" => true, //bezne nastaveni uzivatelu
                    "526845,11241" => true,
                    _ => false,
                };
                if (!string.IsNullOrEmpty(res.TemplateName))
                {
                    await GetTemplate(res.TemplateName, dto);
                }
            }

            return dto;
        }

        /// <summary>
        /// Looks in RootDir + "resources/templates/" for a user_-prefixed file first, and
        /// separately for .htm and .css. For "MainMenu" it tries user_MainMenu.htm and then
        /// MainMenu.htm. When the directory is missing, the dto is left unchanged.
        /// </summary>
        private async Task GetTemplate(string name, DataDTO dto)
        {
            var di = new DirectoryInfo(HostingEnvironment.MapPath(Controller.RootDir + "resources/templates/"));
            if (di.Exists)
            {
                var f = di.GetFiles("user_" + name + ".htm");
                if (f.Length == 0) f = di.GetFiles(name + ".htm");
                if (f.Length != 0)
                {
                    using (StreamReader sr = f[0].OpenText())
                    {
                        dto.TemplateHtml = await sr.ReadToEndAsync();
                    }
                }
                f = di.GetFiles("user_" + name + ".css");
                if (f.Length == 0) f = di.GetFiles(name + ".css");
                if (f.Length != 0)
                {
                    using (StreamReader sr = f[0].OpenText())
                    {
                        dto.TemplateCss = await sr.ReadToEndAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the localization items and adds the System* keys. Dictionary.Add throws when a
        /// localization key already uses one of these names.
        /// </summary>
        private Dictionary<string, string> GetTexts(HttpContext ctx)
        {
            var controller = Controller.Current;
            var texts = new Dictionary<string, string>(controller.LocalizationManager.GetItems());
            texts.Add("SystemShortCountryCode", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
            // Spaces are removed from the short date pattern, so "d. M. yyyy" becomes "d.M.yyyy"
            // before it is converted to a moment.js format together with the long time pattern.
            string date = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace(" ", "");
            string time = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
            texts.Add("SystemDateTimeJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(date + " " + time, true));
            texts.Add("SystemDateJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(date??"", true));
            texts.Add("SystemTimeJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(time??"", true));
            texts.Add("SystemRegEnabled", controller.Config.RegistrationEnabled.ToString().ToLowerInvariant());
            texts.Add("SystemRegApproval", controller.Config.RegistrationApprovalCheckbox.ToString().ToLowerInvariant());
            texts.Add("SystemPwdRecoveryEnabled", controller.Config.PasswordRecoveryEnabled.ToString().ToLowerInvariant());
            texts.Add("SystemPageTitle", controller.Config.PageTitle);
            texts.Add("SystemPasswordHelp", controller.Config.PasswordHelp);
            texts.Add("SystemAppRoot", ctx.Request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.AppendTrailingSlash(ctx.Request.ApplicationPath));
            texts.Add("SystemQIUrl", controller.SessionQIUrl);
            texts.Add("SystemSetFormIdClass", controller.Config.SetFormIdClass ? "1" : "0");
            // The application object's hash code plus "_" gives the client a per-application
            // prefix.
            texts.Add("SystemAppId", $"{ctx.Application.GetHashCode()}_");
            // These values come from the session configuration and are null before a login. The
            // serializer then omits them.
            texts.Add("SystemUserLang", controller.SessionConfiguration?.Language);
            texts.Add("SystemUserName", controller.SessionConfiguration?.UserName);
            texts.Add("SystemOrgName", controller.SessionConfiguration?.OrganizationName);
            texts.Add("SystemAIEnabled", controller.SessionConfiguration?.IsAIEnabled == true ? "1" : "0");
            return texts;
        }

        /// <summary>
        /// Encrypts "ticks|guid" with the controller's own key, so each call yields a new value. It
        /// becomes the controller's CurrentSSID and is registered against the controller, which
        /// means every response carrying an SSID replaces the previous one.
        /// </summary>
        private string CreateSid(HttpContext ctx, Controller controller)
        {
            string sidCode = Guid.NewGuid().ToString();
            string data = controller.Encrypt(String.Format("{0}|{1}", DateTime.Now.Ticks, sidCode));
            controller.CurrentSSID = data;
            Controller.Register.RegisterSSID(data, controller);
            return data;
        }

        /// <summary>
        /// Checks the session id from the X-WFSid header or the wfsid request value. The status
        /// code is set before throwing, so WriteExceptionToResponse sends only that status.
        /// </summary>
        private async Task CheckHeader(HttpContext ctx)
        {
            // Check for the security header, which is set by the client-side code after login.
            string wfsid = ctx.Request.Headers["X-WFSid"] ?? ctx.GetRequestValue("wfsid");
            // A missing id gives 400 with a SecurityException, before any controller lookup.
            if (string.IsNullOrEmpty(wfsid))
            {
                Controller.WriteToLog("CheckHeader: X-WFSid or wfsid is missing.");
                ctx.Response.StatusCode = 400; // Bad Request
                throw new SecurityException("Invalid request: Session ID missing.");
            }

            var controller = Controller.GetCurrentController(ctx, true);

            // The controller might be null if it was cleaned up on the server.
            if (controller == null || !controller.CheckSessionID(wfsid))
            {
                Controller.WriteToLog("CheckHeader: Controller not found or session ID invalid.");
                ctx.Response.StatusCode = 401; // Unauthorized
                throw new AuthenticationException("Session expired or invalid.");
            }

            // A valid SSID on a session that is not logged in goes through HandleLoginError. In
            // portal mode a successful re-login lets the caller continue.
            if (!controller.IsLogged())
            {
                await HandleLoginError(null);
                return;
            }
        }

        /// <summary>
        /// When an error status of 400 or higher has already been set, by CheckHeader or
        /// HandleLoginError, the buffered output is cleared and only the status is kept. Otherwise
        /// the error is sent as an "exception" DTO with the normal status.
        /// </summary>
        public void WriteExceptionToResponse(HttpContext context, Exception ex)
        {
            if (context.Response.StatusCode >= 400) // Error
            {
                // The status is read before Clear and set again after it, so the error code
                // survives clearing the output.
                var status = context.Response.StatusCode;
                context.Response.Clear();
                context.Response.StatusCode = status;
            } 
            else
            {
                var einfo = new DataDTO
                {
                    Type = "exception",
                    // The message (and a form field's id) only: no stack trace or internals.
                    Data = new { ex.Message, FieldId = (ex as FormValidationException)?.FieldId }
                };                
                WriteDtoToResponse(context, einfo);
            }
        }

        /// <summary>
        /// Writes the DTO as JSON text. A null dto writes nothing and leaves the content type
        /// alone.
        /// </summary>
        public void WriteDtoToResponse(HttpContext context, DataDTO dto)
        {
            try
            {
                // An action that wrote its own content (a QR code image) keeps its content type.
                if (dto != null) context.Response.ContentType = "text/plain";
            }
            catch (Exception)
            {
                //odpoved jiz byla odeslana
            }
            if (dto != null)
            {
                // Null properties are left out, so for example a session without NIA gets no
                // LoginType key at all.
                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                context.Response.Write(JsonConvert.SerializeObject(dto, jsonSerializerSettings));
            }
        }

        /// <summary>
        /// In portal mode, retries the login with the stored portal credentials. A failure becomes
        /// an AuthenticationException that the dispatcher catches, and a success lets the caller
        /// continue. Otherwise it answers 401 with the fixed message in the body and ends the
        /// response. The exception argument is read only in that branch.
        /// </summary>
        private async Task HandleLoginError(Exception exception)
        {
            var ctx = HttpContext.Current;
            try
            {
                if (RunningInPortal)
                {
                    var loginResult = await LoginPortal();
                    if (!loginResult.result)
                    {
                        throw new AuthenticationException(string.Empty, loginResult.exception);
                    }
                }
                else
                {
                    string errText = null;
                    if (string.IsNullOrEmpty(errText))
                    {
                        errText = "Chybné přihlašovací údaje.";
                    }
                    ctx.Response.Clear();
                    ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    // The message is sent base64-encoded from UTF-8, because HTTP header values
                    // cannot carry its non-ASCII characters directly.
                    ctx.Response.AddHeader("X-WF-Error", Convert.ToBase64String(Encoding.UTF8.GetBytes(errText)));
                    // A SOAP fault with a LoginError detail is passed to the client unchanged in
                    // X-WF-LoginError.
                    if (exception is SoapException se)
                    {
                        var le = se.Fault?.Detail.LoginError;
                        if (!string.IsNullOrEmpty(le))
                        {
                            ctx.Response.AddHeader("X-WF-LoginError", le);
                        }
                    }
                    ctx.Response.Write(errText);
                    ctx.Response.End();
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Returns (true, null) when already logged in and (false, null) when there is no current
        /// controller. Otherwise it returns the result of logging in with PortalLogin and
        /// PortalPwd, which may be null if they were never set.
        /// </summary>
        public async Task<(bool result, Exception exception)> LoginPortal()
        {
            var ctx = HttpContext.Current;
            try
            {
                if (Controller.Current != null)
                {
                    if (Controller.Current.IsLogged())
                        return (true, null);
                    string login = Controller.Current.PortalLogin;
                    string pwd = Controller.Current.PortalPwd;
                    return await Controller.Current.Login(login, pwd).ConfigureAwait(true);
                }
                return (false, null);
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Each entry is split at its first '=', so "regFirstName=Ann" gives name regFirstName and
        /// value "Ann", and a value may itself contain '='. Entries without '=' are skipped. A name
        /// that appears twice makes formData.Add throw ArgumentException.
        /// </summary>
        public async Task<DataDTO> LoginRegistrationRequest(string[] regInfo)
        {
            var formData = new Dictionary<string, string>();
            foreach (var item in regInfo)
            {
                int idx = item.IndexOf('=');
                if (idx == -1)
                {
                    continue;
                }
                string name = item.Substring(0, idx);
                // idx is always less than item.Length, so the condition always holds. An entry
                // ending in '=' gives an empty value, which then fails the required-field check
                // for required names.
                string value = idx < item.Length ? item.Substring(idx + 1) : "";
                // For each entry the checks run in this order: required, then length, then email
                // format. The first failure throws FormValidationException with the field name,
                // which the client receives as FieldId.
                if (Array.IndexOf(_regRequiredFields, name) > -1
                    && string.IsNullOrEmpty(value))
                {
                    throw new FormValidationException(name, "Field value required.");
                }
                if (_regSizes.TryGetValue(name, out int size)
                    && value.Length > size)
                {
                    throw new FormValidationException(name, $"Value is too long (max. {size}).");
                }
                if ("regEmail".Equals(name) && !_mailRegex.IsMatch(value))
                {
                    throw new FormValidationException(name, "Invalid email address.");
                }
                formData.Add(name, value);
            }
            // The password is checked for complexity only after every entry has passed the
            // per-field checks.
            if (formData.TryGetValue("regPassword", out string password))
            {
                if (!CheckPasswordComplexity(password))
                {
                    throw new FormValidationException("regPassword", "Heslo nesplňuje bezpečnostní požadavky.");
                }
            }

            var ctx = HttpContext.Current;
            try
            {
                if (Controller.Current != null)
                {
                    // The request goes through the registration account from Config. regLogin is
                    // forwarded although it is neither required nor length-limited above.
                    return await Controller.Current.LoginRegistrationRequest(
                        Controller.Current.Config.RegistrationLogin,
                        Controller.Current.Config.RegistrationPassword,
                        formData.GetValue("regSex"),
                        formData.GetValue("regFirstName"),
                        formData.GetValue("regSurname"),
                        formData.GetValue("regLogin"),
                        formData.GetValue("regPassword"),
                        formData.GetValue("regMobile"),
                        formData.GetValue("regEmail"),
                        formData.GetValue("regPartnerName"),
                        formData.GetValue("regContractNumber")).ConfigureAwait(true);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// A configured PasswordComplexityRexEx decides alone, and it matches anywhere in the
        /// password unless the pattern is anchored. Without one, the password needs more than 6
        /// characters and at least one ASCII uppercase letter, lowercase letter, digit and other
        /// character.
        /// </summary>
        private bool CheckPasswordComplexity(string password)
        {
            bool isValid = true;
            var complexityRegEx = Controller.Current.Config.PasswordComplexityRexEx;
            if (string.IsNullOrEmpty(complexityRegEx))
            {
                int upperCaseCount = 0, lowerCaseCount = 0, numberCount = 0, otherCount = 0;
                // The counting happens only for passwords longer than 6. A shorter one leaves
                // every count at 0, so "Ab1!" fails. "Abcdef1!" passes with counts 1, 5, 1 and 1.
                if (password.Length > 6)
                {
                    foreach (char tmpChar in password)
                    {
                        if (tmpChar >= 'A' && tmpChar <= 'Z')
                            upperCaseCount++;
                        else if (tmpChar >= 'a' && tmpChar <= 'z')
                            lowerCaseCount++;
                        else if (tmpChar >= '0' && tmpChar <= '9')
                            numberCount++;
                        else
                            otherCount++;
                    }
                }
                if (upperCaseCount < 1 || lowerCaseCount < 1 || numberCount < 1 || otherCount < 1)
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = Regex.IsMatch(password, complexityRegEx);
            }

            return isValid;
        }

        /// <summary>
        /// Does nothing when there is no current controller. The context is restored even when the
        /// logout throws.
        /// </summary>
        public async Task Logout()
        {
            var ctx = HttpContext.Current;
            try
            {
                if (Controller.Current != null)
                {
                    await Controller.Current.Logout(true).ConfigureAwait(true);
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Reads the whole body and deserializes it as QIDataDTO. An empty body or invalid JSON
        /// yields null, and a non-null result has its ids decrypted. Each action calls this at most
        /// once, because the body is consumed here.
        /// </summary>
        private QIDataDTO ParsePostedContent(HttpContext context)
        {
            QIDataDTO result = null;
            string data = null;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                data = reader.ReadToEnd();
            }
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    result = JsonConvert.DeserializeObject<QIDataDTO>(data);
                }
                catch
                {
                    //not valid JSON data
                }
            }

            if (result != null)
            {
                DecryptSentData(result);
            }

            return result;
        }

        /// <summary>
        /// Turns "X:5|Y:7" into "A=5" and "B=7" joined by Environment.NewLine, where X and Y
        /// decrypt to A and B. Only the first ':' splits, so values may contain ':'. A line without
        /// ':' is copied unchanged, and a field that decrypts to null leaves just "=value".
        /// </summary>
        string DecryptFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return filter;
            string[] lines = filter.Split('|');
            StringBuilder sb = new StringBuilder(filter.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i>0)
                    sb.Append(Environment.NewLine);
                string line = lines[i];
                int idx = line.IndexOf(':');
                if (idx < 0)
                    sb.Append(line);
                else
                {
                    string fld = Decrypt(line.Substring(0, idx));
                    if (fld != null)
                        sb.Append(fld);
                    sb.Append("=");
                    sb.Append(line.Substring(idx + 1));
                }                
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decryption runs only when Config.EncryptIDs is set. With it off, the posted ids are used
        /// as sent.
        /// </summary>
        private void DecryptSentData(QIDataDTO result)
        {
            if (!Controller.Current.Config.EncryptIDs)
                return;
            Decrypt(result.FormData);
            Decrypt(result.Record);
            Decrypt(result.SelectionParams);
        }

        /// <summary>
        /// Decrypts the three ids and then every form and record that the selection carries.
        /// </summary>
        private void Decrypt(SelectionParams sel)
        {
            if (sel == null)
                return;
            sel.CurrentDSPFID = Decrypt(sel.CurrentDSPFID);
            sel.DSPFID = Decrypt(sel.DSPFID);
            sel.PFPFID = Decrypt(sel.PFPFID);
            Decrypt(sel.DataForm);
            Decrypt(sel.SelectionForm);
            Decrypt(sel.CurrentRecord);
            Decrypt(sel.OriginalRecord);
        }

        /// <summary>
        /// Decrypts the record's ids and only those field values whose names match the ic/u
        /// patterns below. Every field Name must be non-null, since StartsWith is called on it.
        /// </summary>
        private void Decrypt(Record rec)
        {
            if (rec == null)
                return;
            rec.MasterIDParent = Decrypt(rec.MasterIDParent);
            rec.RecID = Decrypt(rec.RecID);
            var fvs = rec.FieldValues;
            if (fvs != null)
            {
                foreach (var fv in fvs)
                {
                    if ("ic".Equals(fv.Name) ||
                        "u".Equals(fv.Name) ||
                        fv.Name.StartsWith("ic_") ||
                        fv.Name.StartsWith("u_") ||
                        fv.Name.EndsWith(".ic") ||
                        fv.Name.EndsWith(".u") ||
                        fv.Name.EndsWith(".ic_a") ||
                        fv.Name.EndsWith(".u_a") ||
                        fv.Name.EndsWith(".ic_b") ||
                        fv.Name.EndsWith(".u_b"))
                    {
                        fv.Value = Decrypt(fv.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts the form ids and, for each dataset, its ids and records. When DataModule is
        /// set, its Datasets must be non-null for the foreach to run.
        /// </summary>
        private void Decrypt(Form frm)
        {
            if (frm == null)
                return;
            frm.PFID = Decrypt(frm.PFID);
            frm.PFPFID = Decrypt(frm.PFPFID);
            var dms = frm.DataModule;
            if (dms != null)
            {
                foreach (var ds in dms.Datasets)
                {
                    ds.DSID = Decrypt(ds.DSID);
                    ds.DSPFID = Decrypt(ds.DSPFID);
                    ds.InnerDSDSID = Decrypt(ds.InnerDSDSID);
                    ds.OuterDSDSID = Decrypt(ds.OuterDSDSID);
                    ds.MasterDSPFID = Decrypt(ds.MasterDSPFID);
                    ds.MasterIDParent = Decrypt(ds.MasterIDParent);
                    var recs = ds.Records;
                    if (recs != null)
                    {
                        foreach (var rec in recs)
                        {
                            Decrypt(rec);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts a "pfpfid,recid" pair one part at a time, or the whole value when it has no
        /// comma. In development, "12,34" with both parts whole numbers is returned as it is. A
        /// part that decrypts to null contributes an empty string, so two failed parts give ",".
        /// </summary>
        private string ParseMasterID(string masterid)
        {
            if (!string.IsNullOrEmpty(masterid))
            {
                int idx = masterid.IndexOf(',');
                if (idx > -1)
                {
                    var pfpfid = masterid.Substring(0, idx);
                    var recid = masterid.Substring(idx + 1);
                    if (Controller.Current.Config.IsDevelopment && pfpfid.IsWholeNumber() && recid.IsWholeNumber())
                        return masterid;
                    masterid = Decrypt(pfpfid) + "," + Decrypt(recid);
                }
                else
                {
                    masterid = Decrypt(masterid);
                }
            }

            return masterid;
        }

        /// <summary>
        /// Null or empty input is returned unchanged. A decrypted result of "" or "," becomes null,
        /// which GetForm treats as a rejected PFPFID.
        /// </summary>
        private string Decrypt(string data)
        {
            if (string.IsNullOrEmpty(data))
                return data;

            var res = Controller.Current.Decrypt(data);
            if (",".Equals(res) || "".Equals(res)) res = null;

            return res;
        }

        /// <summary>
        /// Shared by all instances. The local part is either unquoted characters in dot-separated
        /// groups or a quoted string. The domain is either a bracketed IPv4 address or dotted
        /// labels ending in at least two letters.
        /// </summary>
        private static Regex _mailRegex = new Regex(@"^(([^<>()\[\]\\.,;:\s@""]+(\.[^<>()\[\]\\.,;:\s@""]+)*)|("".+""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$");
        /// <summary>
        /// JSON posted to ProcessSignedData. hash is what gets verified, signature and publicCert
        /// are base64, and token selects the server endpoint. The whole object is passed on to
        /// DataSignature.GetSignedDataString.
        /// </summary>
        public class SignatureDto 
        {
            public string token;
            public string data;
            public string fileName;
            public string hash;
            public string signature;
            public string publicCert;
        }
        /// <summary>
        /// JSON posted to ProcessSignedDataNia. The token selects the server endpoint, and the
        /// object together with its nia part is passed on to DataSignature.GetSignedDataStringNia.
        /// </summary>
        public class NiaSignatureDto
        {
            public string token;
            public string data;
            public string fileName;
            public string hash;
            public NiaSignatureDtoNia nia;
        }
        /// <summary>
        /// The NIA result fields, all as strings exactly as the client sends them.
        /// </summary>
        public class NiaSignatureDtoNia
        {
            public string status;
            public string detail;
            public string idUkonu;
            public string sePP;
            public string loA;
            public string cas;
            public string vysledekOvereni;
        }
    }
        
}

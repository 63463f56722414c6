/*
 * Wraps a remote application server in one session object. It loads the stored app configuration,
 * logs in to get a session ticket, then sends form data to the server as XML and parses the XML
 * forms it returns. InitConfiguration must run first, because nearly every call reads
 * Configuration, and the login methods store the ticket that the form calls later pass back to the
 * server. Every public call catches its own exceptions and reports them through a Result subclass
 * whose Status comes from StatusFromException, so callers check IsOK instead of catching. The
 * ContinueWithCapturedContext flag is shared with the service and the form cache and decides where
 * awaits resume.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static FENDANIA.AttachmentManager;
using static FENDANIA.QISession;

namespace FENDANIA
{
    /// <summary>
    /// Holds one user's connection state. The ticket, credentials and server configuration live in
    /// the Configuration object and are saved through its Commit method, not in fields here.
    /// </summary>
    public class QISession
    {
        /// <summary>
        /// Created in the constructor and never replaced, so the properties that delegate to it
        /// work even before InitConfiguration.
        /// </summary>
        private AppServerService service;
        private bool _continueWithCapturedContext;

		/// <summary>
		/// The setter pushes the value into the form cache and the service when they exist.
		/// FormCache is null until InitConfiguration, which copies the current value itself, so
		/// setting this before or after initialization ends the same way.
		/// </summary>
		public bool ContinueWithCapturedContext { get { return _continueWithCapturedContext;  } set { _continueWithCapturedContext = value; if (FormCache != null) FormCache.ContinueWithCapturedContext = value;  if (service != null) service.ContinueWithCapturedContext = value; } }

        /// <summary>
        /// Reads and writes go straight through to the service; no separate copy is kept here.
        /// </summary>
        public string CommunicationLogFileName { get => service.CommunicationLogFileName; set => service.CommunicationLogFileName = value; }
        /// <summary>
        /// True only while a non-empty session ticket is stored. Before InitConfiguration,
        /// Configuration is null and the null-conditional makes this false instead of throwing.
        /// </summary>
        public bool IsLogged { get => !string.IsNullOrEmpty(Configuration?.SessionTicket); }
        public AppConfiguration Configuration { get; private set; }
        public FormCache FormCache { get; private set; }
        /// <summary>
        /// Created inline so texts can be requested before InitConfiguration; the server
        /// configuration later fills it through UpdateLocalizations.
        /// </summary>
        public LocalizationManager LocalizationManager = new LocalizationManager();
        public AttachmentManager AttachmentManager { get; private set; }
        /// <summary>
        /// Returns whatever SetUrl last stored on the service, or the service's own value if SetUrl
        /// was never called.
        /// </summary>
        public string QIUrl { get=>service.Url; } 

        /// <summary>
        /// OK is zero, so a freshly constructed Result reports success until a method sets another
        /// status.
        /// </summary>
        public enum ResultStatusEnum
        {
            OK                  = 0,
            TicketExpired       = 1,
            SoapError           = 2,
            WaitAndRetry        = 3,
            InternalError       = 4,
            InvalidUri          = 5,
            InvalidCredentials  = 6,
            Timeout             = 7,
            NoInternetConnection= 8
        };

        public enum ResultStatusActionEnum
        {
            Ok    = 0,
            Retry = 1,
            Cancel = 2,
        };

        /// <summary>
        /// Base outcome for every call. Exception is set only when a call failed with an exception,
        /// and the subclasses add each call's payload.
        /// </summary>
        public class Result
        {
            public ResultStatusEnum Status { get; set; }
            public Exception Exception { get; set; }

            public bool IsOK() => Status == ResultStatusEnum.OK;
        }

        public class FormResult: Result
        {
            public DataModel.Form Form { get; set; }
        }

        public class ConfigurationResult: Result
        {
            /// <summary>
            /// Server-side configuration parsed from XML, a different type from the locally stored
            /// AppConfiguration.
            /// </summary>
            public Configuration Configuration { get; set; }
        }

        public class RegistrationResult : Result
        {
            /// <summary>
            /// Copied from the server response without interpretation. A Status of OK only means
            /// the request completed; the server's own outcome is in these two fields.
            /// </summary>
            public int NewAccount { get; set; }
            public string Message { get; set; }
        }

        public class LoginNiaResult : Result
        {
            public string Login { get; set; }
            public string Password { get; set; }
        }

        public class PasswordCheckResult : Result
        {
            /// <summary>
            /// Raw result code from the server, passed through unchanged to the caller.
            /// </summary>
            public int Result { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Adds no members; the separate type only gives each password call its own return type.
        /// </summary>
        public class PasswordNewResult : PasswordCheckResult
        {
        }

        public class PasswordRecoveryResult : PasswordCheckResult
        {
        }

        /// <summary>
        /// At this point the backing field is still false, so the service starts with false until
        /// ContinueWithCapturedContext is set.
        /// </summary>
        public QISession()
        {
            service = new AppServerService() { ContinueWithCapturedContext = ContinueWithCapturedContext };
        }

        

        /// <summary>
        /// Loads the stored configuration or its default, builds the form cache and attachment
        /// manager, points the service at the current connection's URL if there is one, and
        /// reapplies the localizations kept from the last login. Must complete before any login or
        /// form call, since those dereference Configuration and FormCache.
        /// </summary>
        public async Task InitConfiguration()
		{
            Configuration = await AppConfiguration.LoadOrDefaultConfiguration();
            FormCache = new FormCache(this.Configuration);
            FormCache.ContinueWithCapturedContext = ContinueWithCapturedContext;
            AttachmentManager = new AttachmentManager(this);
            var c = Configuration.GetCurrentConnection();
            // With no current connection the service keeps whatever URL it already had.
            if (c != null)
            {
                SetUrl(c.GetServerUrl());
            }
            // Null when no one has logged in yet or after LogoutAsync cleared it.
            if (Configuration.SessionConfiguration != null)
            {
                Configuration.SessionConfiguration.UpdateLocalizations(LocalizationManager);
            }
        }

        public void SetUrl(string url)
        {
            service.Url = url;
        }

        /// <summary>
        /// Logs in again with the stored user name and password, no external app id and isAutologin
        /// true. A purged cache or a changed client version therefore reports InvalidCredentials,
        /// which forces a manual login.
        /// </summary>
        public async Task<Result> LoginAsync(IOperationProgress operationProgress = null,string Params = null)
        {
            return await LoginAsync(Configuration.SessionUserName,Configuration.SessionPassword, null, Params, true, operationProgress);
        }

        /// <summary>
        /// Gets a ticket, then fetches the server configuration with that ticket before storing
        /// anything, so a failed configuration fetch leaves the previous session state untouched.
        /// On success it stores the ticket, credentials and IDs, commits, applies localizations,
        /// and then checks whether the cache must be purged.
        /// </summary>
        public async Task<Result> LoginAsync(string username, string password, string extAppId, string Params, bool isAutologin = false, IOperationProgress operationProgress = null)
        {
            var r = new Result();
            try
            {
                operationProgress?.SetMessage(LocalizationManager.GetText("LoggingText"));
                // A null or empty extAppId selects the plain mobile login; any other value uses
                // the external-app login with the same credentials.
                var ticket = string.IsNullOrEmpty(extAppId) ? await service.LoginMobile(username,password, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext) :
                                                              await service.LoginMobileExt(extAppId, username,password, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);

                // Set early; any exception after this point is caught below and overwrites it with
                // the mapped status.
                r.Status = ResultStatusEnum.OK;

                operationProgress?.SetMessage(LocalizationManager.GetText("LoadingConfiguration"));
                var configurationResultData = await GetConfigurationAsync(ticket, Params).ConfigureAwait(ContinueWithCapturedContext);

                // The ConfigurationResult is returned as is, so its Status and Exception reach the
                // caller. The ticket just obtained is not stored, and no logout is sent for it.
                if (configurationResultData.Status != ResultStatusEnum.OK) 
                {
                    return configurationResultData;
                }


                Configuration.SessionTicket = ticket;

				Configuration.SessionUserName = username;
				Configuration.SessionPassword = password;
				
				Configuration.SessionConfiguration = configurationResultData.Configuration;
				Configuration.SessionLoginID = configurationResultData.Configuration.LoginID;
				Configuration.SessionUserID = configurationResultData.Configuration.UserID;
                Configuration.SessionClientID = configurationResultData.Configuration.ClientID;


                // Saves the new session before the cache checks, so the ticket is kept even when
                // an autologin then reports InvalidCredentials.
                await Configuration.Commit();

				Configuration.SessionConfiguration.UpdateLocalizations(LocalizationManager);

                // The server can order a cache purge. For an autologin the status becomes
                // InvalidCredentials even though the ticket is already stored, so the caller sees
                // a failed login.
                if (Configuration.SessionConfiguration.ClearCache == 1) {
					await FormCache.PurgeCache();
					if (isAutologin)
					{
						r.Status = ResultStatusEnum.InvalidCredentials; //Forcing a new login
					}
				}
				
				// Compared with the version saved at the last login. For example, stored 1.2 and
				// running 1.3 purges the cache, saves 1.3 and commits, and an autologin then
				// returns InvalidCredentials; the next login on 1.3 finds the versions equal and
				// stays OK.
				string currentClientVersion = CorePCL.ServiceLocator.Instance.GetService<CorePCL.ISystemInfoService>().Version;
				if (currentClientVersion != Configuration.ClientVersion)
				{
					await FormCache.PurgeCache();
					Configuration.ClientVersion = currentClientVersion;
					await Configuration.Commit();
					if (isAutologin)
					{
						r.Status = ResultStatusEnum.InvalidCredentials; //Forcing a new login
					}
				}
			}
			catch (Exception ex)
            {
				CorePCL.Log.WriteLine(ex.ToString());
				r.Exception = ex;
				r.Status = StatusFromException(ex);
			}


			return r;
        }

        /// <summary>
        /// Exchanges web-service credentials, an external app id, a login id and token XML for a
        /// login and password. It stores no ticket and leaves Configuration unchanged; the pair is
        /// only handed back to the caller.
        /// </summary>
        public async Task<LoginNiaResult> LoginNiaAsync(string wsLogin,string wsPwd,string extAppId, string loginId, string tokenXml)
        {
            var r = new LoginNiaResult();
            try
            {
                var result = await service.LoginNia(wsLogin, wsPwd, extAppId, loginId, tokenXml,Configuration.DebugMode);
                // An invalid answer is not an exception, so Exception stays null and Status is
                // InvalidCredentials.
                if (result.Valid)
                {
                    r.Status = ResultStatusEnum.OK;
                    r.Login = result.Login;
                    r.Password = result.Password;
                }
                else
                {
                    r.Status = ResultStatusEnum.InvalidCredentials;
                }
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                r.Exception = ex;
                r.Status = StatusFromException(ex);
            }


            return r;
        }

        /// <summary>
        /// Sends all registration details in one call. Status OK only means the server answered;
        /// its verdict is in NewAccount and Message.
        /// </summary>
        public async Task<RegistrationResult> LoginRegistrationRequest(string wsLogin, string wsPwd, string sex, string firstName, string surname, string login, string password, string mobile, string email, string partnerName, string contractNumber, IOperationProgress operationProgress = null)
		{
            var r = new RegistrationResult();
            try
            {
                var resp = await service.LoginRegistrationRequest(wsLogin, wsPwd, sex, firstName, surname, login, password, mobile, email, partnerName, contractNumber, Configuration.DebugMode);                          
                r.NewAccount = resp.result;
                r.Message = resp.message;
                r.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                r.Exception = ex;
                r.Status = StatusFromException(ex);
            }
            return r;
        }

        public async Task<PasswordRecoveryResult> LoginPasswordRecoveryRequest(string wsLogin, string wsPwd, string email, string contractNumber, IOperationProgress operationProgress = null)
		{
			PasswordRecoveryResult r = new PasswordRecoveryResult();
			try
			{
				// Only the web-service credentials, email and contract number are filled in; the
				// other positional arguments are sent as null.
				var resp = await service.LoginPasswordRecovery(wsLogin, wsPwd, null, null, null, null, null, null, email,null, contractNumber, Configuration.DebugMode);
				r.Result = resp.result;
				r.Message = resp.message;
				r.Status = ResultStatusEnum.OK;
			}
			catch (Exception ex)
			{
				CorePCL.Log.WriteLine(ex.ToString());
				r.Exception = ex;
				r.Status = StatusFromException(ex);
			}
			return r;
		}

        /// <summary>
        /// Same pattern: the server's answer goes into Result and Message, and Status shows only
        /// whether the call itself completed.
        /// </summary>
        public async Task<PasswordCheckResult> LoginPasswordCheckRequest(string wsLogin, string wsPwd,  string email, IOperationProgress operationProgress = null)
        {
            PasswordCheckResult r = new PasswordCheckResult();
            try
            {
                var resp = await service.LoginPasswordCheck(wsLogin, wsPwd, email, Configuration.DebugMode);
                r.Result = resp.result;
                r.Message = resp.message;
                r.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                r.Exception = ex;
                r.Status = StatusFromException(ex);
            }
			return r;
        }

        /// <summary>
        /// Sends the new password for the account identified by email. As above, OK does not mean
        /// the server accepted it.
        /// </summary>
        public async Task<PasswordNewResult> LoginPasswordNewRequest(string wsLogin, string wsPwd, string email, string newPassword, IOperationProgress operationProgress = null)
        {
            PasswordNewResult r = new PasswordNewResult();
            try
            {
                var resp = await service.LoginPasswordNew(wsLogin, wsPwd, email, newPassword, Configuration.DebugMode);
                r.Result = resp.result;
                r.Message = resp.message;
                r.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                r.Exception = ex;
                r.Status = StatusFromException(ex);
            }
            return r;
        }

        /// <summary>
        /// Without a stored ticket it returns at once with OK and never contacts the server.
        /// </summary>
        public async Task<Result> LogoutAsync(bool clearUserCredentials=true)
        {
            var r = new Result();
            try
            {
                if (string.IsNullOrEmpty(Configuration.SessionTicket))
                {
                    return r;
                }

                // Copied before the session fields are cleared, because the server logout below
                // still needs it.
                var ticket = Configuration.SessionTicket;

                Configuration.SessionConfiguration=null;
                Configuration.SessionTicket=null;
                Configuration.SessionLoginID=null;
                Configuration.SessionUserID=null;
				// Passing false keeps the user name and password, so the parameterless LoginAsync
				// can sign in again later.
				if (clearUserCredentials)
				{
					Configuration.SessionUserName = null;
					Configuration.SessionPassword = null;
				}

                // Local state is committed before the server call, so a failed or unreachable
                // logout still leaves the device logged out. Such a failure is recorded in
                // Exception while Status stays OK, since this method does not call
                // StatusFromException.
                await Configuration.Commit();
                await service.Logout(ticket, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
            }
            catch (Exception ex)
            {
                r.Exception = ex;
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return r;
        }

        /// <summary>
        /// Asks the server for selection data for one field. The form is reduced to the data module
        /// of DSPFID holding originalRecord, serialized to UTF-8 XML in memory and sent with the
        /// filters; the returned XML is parsed into a new Form.
        /// </summary>
        public async Task<FormResult> GetSelectFunctionAsync(string DSPFID,string fieldName,DataModel.Form form,DataModel.Record originalRecord,string dataFilter,string activeFilter = null)
        {
            var result = new FormResult();
            try
            {
                var serializer = new XmlSerializer(typeof(DataModel.Form));
                using (MemoryStream ms = new MemoryStream())
                {
                    StreamWriter sw = new StreamWriter(ms, System.Text.Encoding.UTF8);
                    var xmlWriter = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { Encoding =  System.Text.Encoding.UTF8 });
                    var dataOnlyForm = DataModel.FormHelper.CloneDataModuleOnlyWithRecord(form, DSPFID, originalRecord);
                    serializer.Serialize(xmlWriter, dataOnlyForm);
                    // Writing leaves the stream positioned at its end; rewinding lets ReadToEnd
                    // return the serialized text.
                    ms.Seek(0, SeekOrigin.Begin);
                    StreamReader sr = new StreamReader(ms);
                    string formXML = sr.ReadToEnd();
                    CorePCL.Log.WriteLine("GetSelectFunction started");

                    string formData = await service.MCLGetSelectFunction(Configuration.SessionTicket, DSPFID, fieldName, formXML, dataFilter, activeFilter, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);



                    CorePCL.Log.WriteLine("GetSelectFunction completed");
                    // A response that does not parse as a Form throws here and is mapped through
                    // StatusFromException like any other exception.
                    var f = (DataModel.Form)serializer.Deserialize(new StringReader(formData));

                    CorePCL.Log.WriteLine("GetSelectFunction deserialized");

                    result.Status = ResultStatusEnum.OK;
                    result.Form = f;
              
                }
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
			return result;
        }

        /// <summary>
        /// Sends two trimmed forms: the data form reduced to DSPFID with originalRecord, and the
        /// selection form reduced to currentDSPFID with currentSelectionRecord. Returns the form
        /// the server builds from them.
        /// </summary>
        public async Task<FormResult> ExecuteSelectFunctionAsync(string DSPFID, string fieldName, DataModel.Form dataForm, DataModel.Form selectionForm, string currentDSPFID, DataModel.Record currentSelectionRecord, DataModel.Record originalRecord)
        {
            var result = new FormResult();
            try
            {
				var serializer = new XmlSerializer(typeof(DataModel.Form));

				var dataOnlyForm = DataModel.FormHelper.CloneDataModuleOnlyWithRecord(dataForm, DSPFID, originalRecord);
				var dataOnlySelectionForm = DataModel.FormHelper.CloneDataModuleOnlyWithRecord(selectionForm, currentDSPFID, currentSelectionRecord);

				// Both are written with FormHelper.Serialize; the serializer created above is used
				// only to read the response.
				string formXML = DataModel.FormHelper.Serialize(dataOnlyForm);
                string selectionFormXML = DataModel.FormHelper.Serialize(dataOnlySelectionForm);

                CorePCL.Log.WriteLine("ExecuteSelectFunction started");

                string formData = await service.MCLExecuteSelectFunction(Configuration.SessionTicket, DSPFID, fieldName, formXML, selectionFormXML, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                CorePCL.Log.WriteLine("ExecuteSelectFunction completed");

                var f = (DataModel.Form)serializer.Deserialize(new StringReader(formData));


                CorePCL.Log.WriteLine("ExecuteSelectFunction deserialized");

                result.Status = ResultStatusEnum.OK;
                result.Form = f;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Runs function PFPFID against the data form trimmed to currentDSPFID and currentRecord,
        /// and returns the form the server sends back.
        /// </summary>
        public async Task<FormResult> ExecuteFunctionAsync(string PFPFID, DataModel.Form dataForm,string currentDSPFID, DataModel.Record currentRecord)
        {
            var result = new FormResult();
            try
            {
                var serializer = new XmlSerializer(typeof(DataModel.Form));

                string formXML = DataModel.FormHelper.Serialize(DataModel.FormHelper.CloneDataModuleOnlyWithRecord(dataForm,currentDSPFID, currentRecord));

                CorePCL.Log.WriteLine("ExecuteFunctionAsync started");

                string formData = await service.MCLExecuteFunction(Configuration.SessionTicket, PFPFID, formXML, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                CorePCL.Log.WriteLine("ExecuteFunctionAsync completed");
                // The full response XML is logged before parsing, so a response that fails to
                // deserialize can still be read in the log.
                CorePCL.Log.WriteLine(formData);
                var f = (DataModel.Form)serializer.Deserialize(new StringReader(formData));


                CorePCL.Log.WriteLine("ExecuteFunctionAsync deserialized");

                result.Status = ResultStatusEnum.OK;
                result.Form = f;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Reports a change to fieldName in DSPFID. The form sent is trimmed by currentDSPFID and
        /// currentRecord, which the caller may point at a different module than DSPFID.
        /// </summary>
        public async Task<FormResult> ProcessFieldChangeAsync(string DSPFID, string fieldName, DataModel.Form dataForm, string currentDSPFID, DataModel.Record currentRecord)
        {
            var result = new FormResult();
            try
            {
                var serializer = new XmlSerializer(typeof(DataModel.Form));

                string formXML = DataModel.FormHelper.Serialize(DataModel.FormHelper.CloneDataModuleOnlyWithRecord(dataForm, currentDSPFID, currentRecord));

                CorePCL.Log.WriteLine("ProcessFieldChangeAsync started");

                string formData = await service.MCLProcessFieldChange(Configuration.SessionTicket, DSPFID, fieldName, formXML, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                CorePCL.Log.WriteLine("ProcessFieldChangeAsync completed");
                CorePCL.Log.WriteLine(formData);
                var f = (DataModel.Form)serializer.Deserialize(new StringReader(formData));


                CorePCL.Log.WriteLine("ProcessFieldChangeAsync deserialized");

                result.Status = ResultStatusEnum.OK;
                result.Form = f;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Loads a function's form by function id and master id. getDefinition and getData choose
        /// what the server includes, and the optional filters are passed on unchanged.
        /// </summary>
        public async Task<FormResult> GetFormAsync(string functionID, string masterID, bool getDefinition, bool getData, string textFilter = null, string activeFilter = null)
        {
            var result = new FormResult();
            try
            {
                CorePCL.Log.WriteLine($"GetForm started: Data:{getData},Definition:{getDefinition}");

                string formData = await service.MCLGetFunction(Configuration.SessionTicket, functionID, masterID, getDefinition, getData, textFilter, activeFilter, 0, 0, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                CorePCL.Log.WriteLine(formData);

                CorePCL.Log.WriteLine("GetForm loading completed.");
                var s = new XmlSerializer(typeof(DataModel.Form));
                var f = (DataModel.Form)s.Deserialize(new StringReader(formData));

                result.Status = ResultStatusEnum.OK;
                result.Form = f;

                CorePCL.Log.WriteLine("GetForm deserialization completed.");
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Prepares the form with CloneDataModuleForSave, passing silent on to it, sends it to the
        /// save call, and returns the form the server answers with. The log lines carry
        /// HH:mm:ss.fff timestamps so the round trip can be timed.
        /// </summary>
        public async Task<FormResult> SetDataAsync(DataModel.Form form,bool silent=false)
        {
            var result = new FormResult();
			try
			{
				var dataOnlyForm = DataModel.FormHelper.CloneDataModuleForSave(form,silent);

				var s = new XmlSerializer(typeof(DataModel.Form));
                using (MemoryStream ms = new MemoryStream())
                {
                    StreamWriter sw = new StreamWriter(ms, System.Text.Encoding.UTF8);
                    var xmlWriter = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8 });
                    s.Serialize(xmlWriter, dataOnlyForm);
                    ms.Seek(0, SeekOrigin.Begin);
                    StreamReader sr = new StreamReader(ms);
                    string setDataXml = sr.ReadToEnd();

                    CorePCL.Log.WriteLine($"[SetData] STARTED at {DateTime.Now:HH:mm:ss.fff}");
                    CorePCL.Log.WriteLine(setDataXml);
                    string formData = await service.MCLSetData(Configuration.SessionTicket, setDataXml, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                    CorePCL.Log.WriteLine($"[SetData] COMPLETED at {DateTime.Now:HH:mm:ss.fff}");
                    CorePCL.Log.WriteLine(formData);
                    var f = (DataModel.Form)s.Deserialize(new StringReader(formData));
                    CorePCL.Log.WriteLine($"[SetData] DESERIALIZED at {DateTime.Now:HH:mm:ss.fff}");
                    result.Status = ResultStatusEnum.OK;
                    result.Form = f;
                }

                result.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        public async Task<FormResult> ProcessDataAsync(DataModel.Form form)
        {
            var result = new FormResult();
            try
            {
                // Same flow as SetDataAsync, but always with silent false and the server's process
                // call instead of the save call.
                var dataOnlyForm = DataModel.FormHelper.CloneDataModuleForSave(form,false);

                var s = new XmlSerializer(typeof(DataModel.Form));
                using (MemoryStream ms = new MemoryStream())
                {
                    StreamWriter sw = new StreamWriter(ms, System.Text.Encoding.UTF8);
                    var xmlWriter = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8 });
                    s.Serialize(xmlWriter, dataOnlyForm);
                    ms.Seek(0, SeekOrigin.Begin);
                    StreamReader sr = new StreamReader(ms);
                    string setDataXml = sr.ReadToEnd();
                    CorePCL.Log.WriteLine($"[ProcessData] STARTED at {DateTime.Now:HH:mm:ss.fff}");
                    CorePCL.Log.WriteLine(setDataXml);
                    string formData = await service.MCLProcessData(Configuration.SessionTicket, setDataXml, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);
                    CorePCL.Log.WriteLine($"[ProcessData] COMPLETED at {DateTime.Now:HH:mm:ss.fff}");
                    CorePCL.Log.WriteLine(formData);
                    var f = (DataModel.Form)s.Deserialize(new StringReader(formData));
                    CorePCL.Log.WriteLine($"[ProcessData] DESERIALIZED at {DateTime.Now:HH:mm:ss.fff}");
                    result.Status = ResultStatusEnum.OK;
                    result.Form = f;
                } 

                result.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                result.Status = StatusFromException(ex);
                CorePCL.Log.WriteLine(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Takes the ticket as a parameter instead of reading Configuration.SessionTicket, because
        /// LoginAsync calls it before the new ticket is stored.
        /// </summary>
        private async Task<ConfigurationResult> GetConfigurationAsync(string ticket, string parameters)
        {
            var r = new ConfigurationResult();
            try
            {
                var serializer = new XmlSerializer(typeof(Configuration));
                string configXML = await service.MCLGetConfiguration(ticket, parameters, Configuration.DebugMode).ConfigureAwait(ContinueWithCapturedContext);

                // Parsed into the server Configuration type, not into AppConfiguration.
                r.Configuration = (Configuration)serializer.Deserialize(new StringReader(configXML));
                r.Status = ResultStatusEnum.OK;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                r.Exception = ex;
                r.Status = StatusFromException(ex);
            }
            return r;
        }


        /// <summary>
        /// Maps an exception to a status, first by exact message text and then by type. Because
        /// messages are checked first, a SoapException carrying the expired-ticket text yields
        /// TicketExpired, not SoapError. A TaskCanceledException becomes Timeout, and any other
        /// exception, including XML parse errors, becomes NoInternetConnection.
        /// </summary>
        private ResultStatusEnum StatusFromException(Exception ex)
        {
            // The match is exact and case-sensitive; any change in wording or suffix falls through
            // to the type checks below.
            switch (ex.Message)
            {
                case "ICCM - Cannot login to AS - Incorrect password":
                case "ICCM - Cannot login to AS - Incorrect login":
                    return ResultStatusEnum.InvalidCredentials;
                case "ICCM - Ticket is invalid or has expired.":
                case "ICCM - Ticket is invalid or has expired. (#ICCM_T_EXPR#)":
                    return ResultStatusEnum.TicketExpired;
                case "ICCM - Current instance is still working and waiting for response. (#ICCM_I_WORK#)":
                case "ICCM - There are no available connections left in ICCM. Please try again later. (#ICCM_NOCONN#)":
                    return ResultStatusEnum.WaitAndRetry;
            }
            if (ex is AppServerService.SoapException)
            {
                return ResultStatusEnum.SoapError;

            }
            if (ex is TaskCanceledException)
            {
               return ResultStatusEnum.Timeout;
            }
            if (ex != null)
            {
                return ResultStatusEnum.NoInternetConnection;
            }

            return  ResultStatusEnum.InternalError;
        }
    }
}

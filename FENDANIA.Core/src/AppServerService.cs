/*
 * SOAP 1.1 client of the QI application server.
 *
 * Every call POSTs to Url (…/cgi-bin/icdisp.exe?act=soap) with Content-Type
 * "text/xml; charset=utf-8" and SOAPAction "urn:QIAppServer#<Method>" this envelope:
 *
 *   <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">
 *     <soap:Body>
 *       <Method xmlns="urn:QIAppServer"><param>text</param>…<debug>false</debug></Method>
 *     </soap:Body>
 *   </soap:Envelope>
 *
 * with one element per parameter, named as the parameters of the methods below (a null argument
 * is an empty element, booleans are "true"/"false"). The reply's body holds <MethodResponse> in
 * the same namespace. A call returning a string reads its <return> element (form and
 * configuration XML travel there as text); LoginNia reads <Valid>, <Login> and <Password>; the
 * registration and password calls read <result> and <message>. A failure is a SOAP fault:
 *
 *   <soap:Fault><faultcode>soap:Server</faultcode><faultstring>text</faultstring>
 *     <detail><MainMsg/><DetailMsg/><LoginError/></detail></soap:Fault>
 *
 * which is thrown as SoapException whose Message is the fault string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FENDANIA
{
    public class AppServerService
    {
        const string soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        const string serviceNamespace = "urn:QIAppServer";

        static readonly HttpClient httpClient = new HttpClient();

        public class SoapFaultDetail
        {
            public string MainMsg { get; set; }
            public string DetailMsg { get; set; }
            public string LoginError { get; set; }
        }

        public class SoapFault
        {
            public string FaultCode { get; set; }
            public string FaultString { get; set; }
            public SoapFaultDetail Detail { get; set; }
        }

        /// <summary>
        /// A fault answered by the server; Message is its fault string.
        /// </summary>
        public class SoapException : Exception
        {
            public SoapException(SoapFault fault) : base(fault.FaultString)
            {
                Fault = fault;
            }

            public SoapFault Fault { get; }
            public string FaultString => Fault.FaultString;
            public string MainMsg => Fault.Detail?.MainMsg;
            public string DetailMsg => Fault.Detail?.DetailMsg;
        }

        public class LoginNiaResponse
        {
            public bool Valid { get; set; }
            public string Login { get; set; }
            public string Password { get; set; }
        }

        public class ResultResponse
        {
            public int result { get; set; }
            public string message { get; set; }
        }

        public string Url { get; set; }

        public bool ContinueWithCapturedContext { get; set; }

        /// <summary>
        /// When set, every request and reply is appended to this file.
        /// </summary>
        public string CommunicationLogFileName { get; set; }

        public async Task<string> LoginMobile(string user, string pwd, bool debug) =>
            Text(await Call("LoginMobile", debug, ("user", user), ("pwd", pwd)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> LoginMobileExt(string extAppId, string user, string pwd, bool debug) =>
            Text(await Call("LoginMobileExt", debug, ("extAppId", extAppId), ("user", user), ("pwd", pwd)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<LoginNiaResponse> LoginNia(string wsLogin, string wsPwd, string extAppId, string loginId, string tokenXml, bool debug)
        {
            var reply = await Call("LoginNia", debug, ("wsLogin", wsLogin), ("wsPwd", wsPwd), ("extAppId", extAppId), ("loginId", loginId), ("tokenXml", tokenXml)).ConfigureAwait(ContinueWithCapturedContext);
            return new LoginNiaResponse
            {
                Valid = (string)Child(reply, "Valid") == "true",
                Login = (string)Child(reply, "Login"),
                Password = (string)Child(reply, "Password"),
            };
        }

        public async Task<ResultResponse> LoginRegistrationRequest(string wsLogin, string wsPwd, string sex, string firstName, string surname, string login, string password, string mobile, string email, string partnerName, string contractNumber, bool debug) =>
            Result(await Call("LoginRegistrationRequest", debug, ("wsLogin", wsLogin), ("wsPwd", wsPwd), ("sex", sex), ("firstName", firstName), ("surname", surname), ("login", login), ("password", password), ("mobile", mobile), ("email", email), ("partnerName", partnerName), ("contractNumber", contractNumber)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<ResultResponse> LoginPasswordRecovery(string wsLogin, string wsPwd, string sex, string firstName, string surname, string login, string password, string mobile, string email, string partnerName, string contractNumber, bool debug) =>
            Result(await Call("LoginPasswordRecovery", debug, ("wsLogin", wsLogin), ("wsPwd", wsPwd), ("sex", sex), ("firstName", firstName), ("surname", surname), ("login", login), ("password", password), ("mobile", mobile), ("email", email), ("partnerName", partnerName), ("contractNumber", contractNumber)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<ResultResponse> LoginPasswordCheck(string wsLogin, string wsPwd, string email, bool debug) =>
            Result(await Call("LoginPasswordCheck", debug, ("wsLogin", wsLogin), ("wsPwd", wsPwd), ("email", email)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<ResultResponse> LoginPasswordNew(string wsLogin, string wsPwd, string email, string newPassword, bool debug) =>
            Result(await Call("LoginPasswordNew", debug, ("wsLogin", wsLogin), ("wsPwd", wsPwd), ("email", email), ("newPassword", newPassword)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task Logout(string ticket, bool debug) =>
            await Call("Logout", debug, ("ticket", ticket)).ConfigureAwait(ContinueWithCapturedContext);

        public async Task<string> MCLGetConfiguration(string ticket, string parameters, bool debug) =>
            Text(await Call("MCLGetConfiguration", debug, ("ticket", ticket), ("parameters", parameters)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLGetFunction(string ticket, string functionID, string masterID, bool getDefinition, bool getData, string textFilter, string activeFilter, int startRecord, int maxRecords, bool debug) =>
            Text(await Call("MCLGetFunction", debug, ("ticket", ticket), ("functionID", functionID), ("masterID", masterID), ("getDefinition", Bool(getDefinition)), ("getData", Bool(getData)), ("textFilter", textFilter), ("activeFilter", activeFilter), ("startRecord", startRecord.ToString()), ("maxRecords", maxRecords.ToString())).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLGetSelectFunction(string ticket, string DSPFID, string fieldName, string formXML, string dataFilter, string activeFilter, bool debug) =>
            Text(await Call("MCLGetSelectFunction", debug, ("ticket", ticket), ("DSPFID", DSPFID), ("fieldName", fieldName), ("formXML", formXML), ("dataFilter", dataFilter), ("activeFilter", activeFilter)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLExecuteSelectFunction(string ticket, string DSPFID, string fieldName, string formXML, string selectionFormXML, bool debug) =>
            Text(await Call("MCLExecuteSelectFunction", debug, ("ticket", ticket), ("DSPFID", DSPFID), ("fieldName", fieldName), ("formXML", formXML), ("selectionFormXML", selectionFormXML)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLExecuteFunction(string ticket, string PFPFID, string formXML, bool debug) =>
            Text(await Call("MCLExecuteFunction", debug, ("ticket", ticket), ("PFPFID", PFPFID), ("formXML", formXML)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLProcessFieldChange(string ticket, string DSPFID, string fieldName, string formXML, bool debug) =>
            Text(await Call("MCLProcessFieldChange", debug, ("ticket", ticket), ("DSPFID", DSPFID), ("fieldName", fieldName), ("formXML", formXML)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLSetData(string ticket, string xml, bool debug) =>
            Text(await Call("MCLSetData", debug, ("ticket", ticket), ("xml", xml)).ConfigureAwait(ContinueWithCapturedContext));

        public async Task<string> MCLProcessData(string ticket, string xml, bool debug) =>
            Text(await Call("MCLProcessData", debug, ("ticket", ticket), ("xml", xml)).ConfigureAwait(ContinueWithCapturedContext));

        static string Bool(bool value) => value ? "true" : "false";

        static XElement Child(XElement reply, string name) => reply.Element(XName.Get(name, serviceNamespace));

        static string Text(XElement reply) => (string)Child(reply, "return");

        static ResultResponse Result(XElement reply) => new ResultResponse
        {
            result = int.TryParse((string)Child(reply, "result"), out var result) ? result : 0,
            message = (string)Child(reply, "message"),
        };

        /// <summary>
        /// Posts the envelope of the method and returns its response element.
        /// </summary>
        async Task<XElement> Call(string method, bool debug, params (string name, string value)[] parameters)
        {
            XNamespace soap = soapNamespace;
            XNamespace service = serviceNamespace;
            var request = new XDocument(
                new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soapNamespace),
                    new XElement(soap + "Body",
                        new XElement(service + method,
                            parameters.Select(p => new XElement(service + p.name, p.value ?? string.Empty)),
                            new XElement(service + "debug", Bool(debug))))));
            var requestText = request.ToString(SaveOptions.DisableFormatting);
            WriteCommunicationLog(">> " + method, requestText);

            string replyText;
            using (var content = new StringContent(requestText, Encoding.UTF8, "text/xml"))
            {
                content.Headers.Add("SOAPAction", "\"" + serviceNamespace + "#" + method + "\"");
                using (var response = await httpClient.PostAsync(Url, content).ConfigureAwait(ContinueWithCapturedContext))
                {
                    replyText = await response.Content.ReadAsStringAsync().ConfigureAwait(ContinueWithCapturedContext);
                    WriteCommunicationLog("<< " + method + " " + (int)response.StatusCode, replyText);
                    if (!response.IsSuccessStatusCode && !replyText.Contains("Fault"))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }
            }

            var body = XDocument.Parse(replyText).Root.Element(soap + "Body");
            var fault = body.Element(soap + "Fault");
            if (fault != null)
            {
                var detail = fault.Element("detail");
                throw new SoapException(new SoapFault
                {
                    FaultCode = (string)fault.Element("faultcode"),
                    FaultString = (string)fault.Element("faultstring"),
                    Detail = detail == null ? null : new SoapFaultDetail
                    {
                        MainMsg = (string)detail.Element("MainMsg"),
                        DetailMsg = (string)detail.Element("DetailMsg"),
                        LoginError = (string)detail.Element("LoginError"),
                    },
                });
            }
            return body.Element(service + method + "Response");
        }

        void WriteCommunicationLog(string title, string text)
        {
            var file = CommunicationLogFileName;
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            lock (httpClient)
            {
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}{3}{2}", DateTime.Now, title, Environment.NewLine, text));
            }
        }
    }
}

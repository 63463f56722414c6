/*
 * The SOAP endpoint: reads the envelope that FENDANIA.AppServerService sends (see its top
 * comment), runs the method and answers <MethodResponse>, or a SOAP fault whose fault string is
 * the text the clients match.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.Serialization;
using FENDANIA;

namespace QIServer
{
    public class SoapService
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace service = "urn:QIAppServer";

        readonly Store store;
        readonly FormEngine engine;

        public SoapService(Store store, FormEngine engine)
        {
            this.store = store;
            this.engine = engine;
        }

        public async Task Handle(HttpContext context)
        {
            var request = await new StreamReader(context.Request.Body).ReadToEndAsync();
            XElement body;
            try
            {
                var call = XDocument.Parse(request).Root.Element(soap + "Body").Elements().First();
                string Parameter(string name) => (string)call.Element(service + name) is { Length: > 0 } value ? value : null;
                lock (store.Sync)
                {
                    body = new XElement(service + call.Name.LocalName + "Response", Run(call.Name.LocalName, Parameter, context));
                }
            }
            catch (Exception e)
            {
                var fault = e as QIFault;
                Console.WriteLine("fault: " + e.Message);
                context.Response.StatusCode = 500;
                body = new XElement(soap + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", fault != null ? e.Message : "ICCM - " + e.Message),
                    new XElement("detail", new XElement("MainMsg", e.Message), new XElement("DetailMsg", fault == null ? e.ToString() : null), new XElement("LoginError", fault?.LoginError)));
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName), new XElement(soap + "Body", body))).ToString(SaveOptions.DisableFormatting));
        }

        static XElement Return(string value) => new XElement(service + "return", value);

        static XElement[] Result(int result, string message) => new[] { new XElement(service + "result", result), new XElement(service + "message", message) };

        object Run(string method, Func<string, string> p, HttpContext context)
        {
            switch (method)
            {
                case "LoginMobile":
                    return Return(Login(p("user"), p("pwd")));
                case "LoginMobileExt":
                    if (!(store.UserList.ExtAppIds ?? string.Empty).Split(',').Contains(p("extAppId")))
                    {
                        throw new QIFault("ICCM - Unknown external application " + p("extAppId"));
                    }
                    return Return(Login(p("user"), p("pwd")));
                case "Logout":
                    store.EndTicket(p("ticket"));
                    return null;
                case "MCLGetConfiguration":
                    return Return(Configuration(store.UserOf(p("ticket")), context));
                case "MCLGetFunction":
                    store.UserOf(p("ticket"));
                    return Return(engine.GetFunction(p("functionID"), p("masterID"), p("getDefinition") == "true", p("getData") == "true", p("textFilter"), p("activeFilter")));
                case "MCLGetSelectFunction":
                    store.UserOf(p("ticket"));
                    return Return(engine.GetSelectFunction(p("DSPFID"), p("fieldName"), p("dataFilter"), p("activeFilter")));
                case "MCLExecuteSelectFunction":
                    store.UserOf(p("ticket"));
                    return Return(engine.ExecuteSelectFunction(p("DSPFID"), p("fieldName"), p("formXML"), p("selectionFormXML")));
                case "MCLExecuteFunction":
                    store.UserOf(p("ticket"));
                    return Return(engine.ExecuteFunction(p("PFPFID"), p("formXML")));
                case "MCLProcessFieldChange":
                    store.UserOf(p("ticket"));
                    return Return(engine.ProcessFieldChange(p("DSPFID"), p("fieldName"), p("formXML")));
                case "MCLSetData":
                    store.UserOf(p("ticket"));
                    return Return(engine.SetData(p("xml")));
                case "MCLProcessData":
                    store.UserOf(p("ticket"));
                    return Return(engine.ProcessData(p("xml")));
                case "LoginNia":
                    {
                        ServiceAccount(p("wsLogin"), p("wsPwd"));
                        var user = store.UserList.Users.Find(u => !string.IsNullOrEmpty(u.PersonalId) && u.PersonalId == p("loginId"));
                        return new[] { new XElement(service + "Valid", user != null ? "true" : "false"), new XElement(service + "Login", user?.Login), new XElement(service + "Password", user?.Password) };
                    }
                case "LoginRegistrationRequest":
                    {
                        ServiceAccount(p("wsLogin"), p("wsPwd"));
                        if (string.IsNullOrEmpty(p("login")) || store.FindUser(p("login")) != null)
                        {
                            return Result(0, "The login is already taken.");
                        }
                        store.UserList.Users.Add(new User
                        {
                            Login = p("login"),
                            Password = p("password"),
                            Name = $"{p("firstName")} {p("surname")}".Trim(),
                            Email = p("email"),
                            Organization = p("partnerName"),
                            ContractNumber = p("contractNumber"),
                            Language = "en",
                            UserID = store.NewId(),
                            ClientID = "1,11241",
                            LoginID = store.NewId(),
                            MainMenuID = store.UserList.Users[0].MainMenuID,
                        });
                        store.SaveUsers();
                        return Result(1, "The account was created.");
                    }
                case "LoginPasswordCheck":
                    {
                        ServiceAccount(p("wsLogin"), p("wsPwd"));
                        var user = ByLoginOrEmail(p("email"));
                        return user == null ? Result(0, "No account has this e-mail.")
                            : string.IsNullOrEmpty(user.Password) ? Result(2, "The account has no password yet.")
                            : Result(1, "The account has a password.");
                    }
                case "LoginPasswordNew":
                    {
                        ServiceAccount(p("wsLogin"), p("wsPwd"));
                        var user = ByLoginOrEmail(p("email"));
                        if (user == null || string.IsNullOrEmpty(p("newPassword")))
                        {
                            return Result(0, "No account has this e-mail.");
                        }
                        user.Password = p("newPassword");
                        store.SaveUsers();
                        return Result(1, "The password was set.");
                    }
                case "LoginPasswordRecovery":
                    {
                        ServiceAccount(p("wsLogin"), p("wsPwd"));
                        var user = ByLoginOrEmail(p("email"));
                        if (user == null || (!string.IsNullOrEmpty(p("contractNumber")) && user.ContractNumber != p("contractNumber")))
                        {
                            return Result(0, "No account matches the e-mail and contract.");
                        }
                        user.Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                        store.SaveUsers();
                        File.AppendAllText(Path.Combine(store.StateDir, "outbox.txt"), $"To: {user.Email}{Environment.NewLine}Your new password is {user.Password}{Environment.NewLine}{Environment.NewLine}");
                        return Result(1, "A new password was sent to " + user.Email + ".");
                    }
                default:
                    throw new QIFault("ICCM - Unknown method " + method);
            }
        }

        string Login(string login, string password)
        {
            var user = store.FindUser(login);
            if (user == null)
            {
                throw new QIFault("ICCM - Cannot login to AS - Incorrect login", "login");
            }
            if (user.Password != (password ?? string.Empty))
            {
                throw new QIFault("ICCM - Cannot login to AS - Incorrect password", "password");
            }
            return store.IssueTicket(user);
        }

        void ServiceAccount(string login, string password)
        {
            var user = store.FindUser(login);
            if (user == null || !user.Service || user.Password != password)
            {
                throw new QIFault("ICCM - Cannot login to AS - Incorrect login", "login");
            }
        }

        User ByLoginOrEmail(string value) =>
            store.UserList.Users.Find(u => string.Equals(u.Email, value, StringComparison.OrdinalIgnoreCase)) ?? store.FindUser(value);

        string Configuration(User user, HttpContext context)
        {
            var configuration = new Configuration
            {
                Version = user.Version ?? "1.0",
                Language = user.Language,
                OrganizationName = user.Organization,
                UserName = user.Name,
                UserEmail = user.Email,
                UserID = user.UserID,
                ClientID = user.ClientID,
                LoginID = user.LoginID,
                MainMenuID = user.MainMenuID,
                AIServerURL = $"{context.Request.Scheme}://{context.Request.Host}/ai/v1",
                AIAPIKey = "demo-key",
                AIModelName = "qi-demo",
                AIAllowAIAssistant = user.AIAssistant,
                Texts = store.UserList.Texts.ToArray(),
            };
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            new XmlSerializer(typeof(Configuration)).Serialize(writer, configuration);
            return writer.ToString();
        }
    }
}

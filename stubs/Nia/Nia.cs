/*
 * Stand-in for Dingo.Authentication.Nia, the third-party client library of NIA (the Czech national
 * eID SAML2 sign-in service), which cannot be had. 004_FenrivoWebForms calls it for NIA sign-in,
 * sign-out and ADU document signing. It does not talk to NIA: it builds unsigned SAML2 AuthnRequest
 * and LogoutRequest redirection URLs to AuthServiceUrl, reads a posted SAML2 Response with
 * System.Xml.Linq (no signature check; the certificates are loaded but not used), keeps started ADU
 * signings in memory and answers their status from there, and appends its log to App_Data/nia.log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Linq;
using Dingo.Authentication.Nia.messages;

namespace Dingo.Authentication.Nia
{
    /// <summary>
    /// NIA client entry points: sign-in and sign-out redirections, reading the sign-in response,
    /// ADU (document signing) and the log.
    /// </summary>
    public static class Nia
    {
        internal static readonly XNamespace Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        internal static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";

        static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
        static readonly ConcurrentDictionary<string, AduRecord> _adus = new ConcurrentDictionary<string, AduRecord>();
        static readonly object _logLock = new object();

        /// <summary>One ADU started by ADUStart.</summary>
        class AduRecord
        {
            public string Hash;
            public string Title;
            public string PersonalId;
            public DateTime Started;
        }

        /// <summary>Address of the NIA sign-in service the redirection URLs point at.</summary>
        public static Uri AuthServiceUrl { get; set; }

        /// <summary>Issuer (this site) written into the requests.</summary>
        public static string Issuer { get; set; }

        /// <summary>Certificate the requests would be signed with (kept, not used).</summary>
        public static X509Certificate2 SigningCertificate { get; set; }

        /// <summary>Certificate NIA's responses would be checked with (kept, not used).</summary>
        public static X509Certificate2 SignatureVerificationCertificate { get; set; }

        /// <summary>Public certificate of the ADU service (kept, not used).</summary>
        public static X509Certificate2 PublicADUCertificate { get; set; }

        /// <summary>
        /// Loads the certificate at a virtual path ("~/…", mapped under the site when hosted, else
        /// under the current directory). Null when the file is missing or cannot be loaded.
        /// </summary>
        public static X509Certificate2 LoadCertificateIfExist(string virtualPath, string password = null)
        {
            var path = MapPath(virtualPath);
            if (path == null || !File.Exists(path))
                return null;
            try
            {
                return password == null ? new X509Certificate2(path) : new X509Certificate2(path, password);
            }
            catch (CryptographicException ex)
            {
                Log($"Certificate {virtualPath} could not be loaded: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// URL that sends the browser to NIA's sign-in: AuthServiceUrl with SAMLRequest (base64 of
        /// an AuthnRequest whose ID is "_&lt;state&gt;_&lt;guid&gt;") and RelayState = state.
        /// </summary>
        public static string GetLoginRedirectionUrl(string state)
        {
            var request = NewRequest("AuthnRequest", "_" + state + "_" + Guid.NewGuid().ToString("N"));
            return BuildUrl(request, state);
        }

        /// <summary>
        /// URL that sends the browser to NIA's sign-out: AuthServiceUrl with a LogoutRequest naming
        /// the person and the session index of the given sign-in (when there is one).
        /// </summary>
        public static string GetLogoutRedirectionUrl(NiaAuthResult auth)
        {
            var request = NewRequest("LogoutRequest", "_" + Guid.NewGuid().ToString("N"));
            if (!string.IsNullOrEmpty(auth?.PersonalId))
                request.Add(new XElement(Saml + "NameID", auth.PersonalId));
            if (!string.IsNullOrEmpty(auth?.SessionIndex))
                request.Add(new XElement(Protocol + "SessionIndex", auth.SessionIndex));
            return BuildUrl(request, null);
        }

        /// <summary>
        /// Reads the posted form field SAMLResponse (base64 SAML2 Response). Null when there is none;
        /// malformed data throws. IsValidLogin needs a Success status, a NameID and the assertion's
        /// time window (5 minutes of clock skew allowed).
        /// </summary>
        public static NiaAuthResult Authenticate(HttpRequest request)
        {
            var posted = request?.Form["SAMLResponse"];
            if (string.IsNullOrEmpty(posted))
                return null;

            var response = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(posted)));
            var status = (string)response.Element(Protocol + "Status")?.Element(Protocol + "StatusCode")?.Attribute("Value");
            var assertion = response.Descendants(Saml + "Assertion").FirstOrDefault();
            string personalId = null;
            string sessionIndex = null;
            string saml2Token = null;
            DateTime? notBefore = null;
            DateTime? notOnOrAfter = null;
            if (assertion != null)
            {
                personalId = assertion.Element(Saml + "Subject")?.Element(Saml + "NameID")?.Value.Trim();
                sessionIndex = (string)assertion.Element(Saml + "AuthnStatement")?.Attribute("SessionIndex");
                var conditions = assertion.Element(Saml + "Conditions");
                notBefore = ReadTime(conditions?.Attribute("NotBefore"));
                notOnOrAfter = ReadTime(conditions?.Attribute("NotOnOrAfter"));
                saml2Token = assertion.ToString(SaveOptions.DisableFormatting);
            }

            var result = new NiaAuthResult((string)response.Attribute("InResponseTo"), null, sessionIndex, personalId,
                notBefore ?? DateTime.MinValue, notOnOrAfter ?? DateTime.MaxValue, null, saml2Token);
            var now = DateTime.UtcNow;
            result.IsValidLogin = status != null && status.EndsWith(":Success", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(personalId)
                && result.NotBefore <= now.Add(ClockSkew)
                && result.NotOnOrAfter > now.Subtract(ClockSkew);
            return result;
        }

        /// <summary>
        /// Starts an ADU (document signing) of the hash for the signed-in person and returns its id;
        /// actAsToken is the token GetActAsToken gives for the same sign-in.
        /// </summary>
        public static ADUStartResponse ADUStart(string hash, string title, string description, NiaAuthResult auth, out SecurityToken actAsToken)
        {
            if (string.IsNullOrEmpty(auth?.PersonalId))
                throw new ArgumentException("An ADU needs a signed-in person.", nameof(auth));

            var id = Guid.NewGuid().ToString();
            _adus[id] = new AduRecord { Hash = hash, Title = title, PersonalId = auth.PersonalId, Started = DateTime.Now };
            Log($"ADU {id} started: {title}, hash {hash}");
            actAsToken = GetActAsToken(auth);
            return new ADUStartResponse { IdUkonu = id };
        }

        /// <summary>Redirects the current response to url with ?Id=idUkonu and ends the request.</summary>
        public static void ADUSubmissionRedirect(string idUkonu, string url)
        {
            var context = HttpContext.Current ?? throw new InvalidOperationException("ADUSubmissionRedirect needs HttpContext.Current.");
            context.Response.Redirect(url + (url.Contains("?") ? "&" : "?") + "Id=" + HttpUtility.UrlEncode(idUkonu), false);
            context.ApplicationInstance?.CompleteRequest();
        }

        /// <summary>Status of an ADU: verified when ADUStart started it.</summary>
        public static ADUStatusResponse ADUCheckStatus(string id)
        {
            return CheckStatus(id, null, null);
        }

        /// <summary>
        /// Status of an ADU: verified when ADUStart started it for the same person as auth (and as
        /// actAs, when given).
        /// </summary>
        public static ADUStatusResponse ADUCheckStatus(string id, NiaAuthResult auth, SecurityToken actAs)
        {
            var personalId = auth?.PersonalId ?? "";
            return CheckStatus(id, personalId, actAs);
        }

        /// <summary>
        /// Token that acts for the signed-in person: an assertion naming the person, the session
        /// index and an hour of validity. Null without a sign-in.
        /// </summary>
        public static SecurityToken GetActAsToken(NiaAuthResult auth)
        {
            if (string.IsNullOrEmpty(auth?.PersonalId))
                return null;

            var now = DateTime.UtcNow;
            var assertion = new XElement(Saml + "Assertion",
                new XAttribute(XNamespace.Xmlns + "saml", Saml),
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", XmlTime(now)),
                new XElement(Saml + "Issuer", Issuer ?? ""),
                new XElement(Saml + "Subject", new XElement(Saml + "NameID", auth.PersonalId)),
                new XElement(Saml + "Conditions",
                    new XAttribute("NotBefore", XmlTime(now)),
                    new XAttribute("NotOnOrAfter", XmlTime(now.AddHours(1)))),
                new XElement(Saml + "AuthnStatement",
                    new XAttribute("AuthnInstant", XmlTime(now)),
                    new XAttribute("SessionIndex", auth.SessionIndex ?? "")));
            return new NiaSecurityToken(assertion.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Appends a time-stamped line to nia.log in the site's App_Data (the temp folder when not
        /// hosted). Never throws.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                var folder = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("~/App_Data") : Path.GetTempPath();
                Directory.CreateDirectory(folder);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " "
                    + (text ?? "").TrimEnd('\r', '\n') + Environment.NewLine;
                lock (_logLock)
                {
                    File.AppendAllText(Path.Combine(folder, "nia.log"), line, new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>personalId null: any person; otherwise the ADU's person must match it and actAs.</summary>
        static ADUStatusResponse CheckStatus(string id, string personalId, SecurityToken actAs)
        {
            var response = new ADUStatusResponse { IdUkonu = id, Cas = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) };
            if (id == null || !_adus.TryGetValue(id, out var record))
            {
                response.Status = "NotFound";
                response.Detail = "No ADU with this id was started.";
                return response;
            }

            var actAsPerson = actAs == null ? null : NiaAuthResult.ReadPersonalId(NiaAuthResult.ParseXml(actAs.ToXmlString()));
            if (personalId != null && (personalId != record.PersonalId || (actAs != null && actAsPerson != record.PersonalId)))
            {
                response.Status = "Mismatch";
                response.Detail = "The ADU was started for another person.";
                return response;
            }

            response.Status = "OK";
            response.Detail = "Verified: " + record.Title;
            response.SePP = record.PersonalId;
            response.LoA = "Substantial";
            response.Cas = record.Started.ToString("s", CultureInfo.InvariantCulture);
            response.Hash = record.Hash;
            response.VysledekOvereni = true;
            return response;
        }

        /// <summary>A SAML2 protocol request with ID, version, instant, destination and issuer.</summary>
        static XElement NewRequest(string name, string id)
        {
            return new XElement(Protocol + name,
                new XAttribute(XNamespace.Xmlns + "samlp", Protocol),
                new XAttribute(XNamespace.Xmlns + "saml", Saml),
                new XAttribute("ID", id),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", XmlTime(DateTime.UtcNow)),
                new XAttribute("Destination", ServiceUrl().AbsoluteUri),
                new XElement(Saml + "Issuer", Issuer ?? ""));
        }

        /// <summary>AuthServiceUrl with SAMLRequest (and RelayState when given) added to its query.</summary>
        static string BuildUrl(XElement request, string relayState)
        {
            var xml = request.ToString(SaveOptions.DisableFormatting);
            var query = "SAMLRequest=" + HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)));
            if (relayState != null)
                query += "&RelayState=" + HttpUtility.UrlEncode(relayState);
            var url = ServiceUrl().AbsoluteUri;
            return url + (url.Contains("?") ? "&" : "?") + query;
        }

        static Uri ServiceUrl()
        {
            return AuthServiceUrl ?? throw new InvalidOperationException("Nia.AuthServiceUrl is not set.");
        }

        static string MapPath(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath))
                return null;
            if (HostingEnvironment.IsHosted)
                return HostingEnvironment.MapPath(virtualPath);
            var relative = virtualPath.StartsWith("~/") ? virtualPath.Substring(2) : virtualPath.TrimStart('~');
            return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        internal static string XmlTime(DateTime utc)
        {
            return XmlConvert.ToString(utc, XmlDateTimeSerializationMode.Utc);
        }

        /// <summary>An xs:dateTime attribute as UTC; null when missing or malformed.</summary>
        internal static DateTime? ReadTime(XAttribute attribute)
        {
            if (attribute == null)
                return null;
            try
            {
                return XmlConvert.ToDateTime(attribute.Value, XmlDateTimeSerializationMode.Utc);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>One SAML attribute of the signed-in person (names as the web front end reads them).</summary>
    public class NiaAttribute
    {
        /// <summary>Creates the attribute.</summary>
        public NiaAttribute(string name, IEnumerable<string> values)
        {
            this.name = name;
            this.values = values ?? Enumerable.Empty<string>();
        }

        /// <summary>The attribute's FriendlyName, else the part of its Name after the last '/' or ':'.</summary>
        public string name { get; }

        /// <summary>The attribute's values.</summary>
        public IEnumerable<string> values { get; }
    }

    /// <summary>A NIA sign-in: read from the SAML response, or restored from a saved session.</summary>
    public class NiaAuthResult
    {
        /// <summary>
        /// Creates a sign-in result. A null securityToken is made from saml2Token, null attributes are
        /// read from it; IsValidLogin is true when personalId is set.
        /// </summary>
        public NiaAuthResult(string inResponseTo, SecurityToken securityToken, string sessionIndex, string personalId,
            DateTime notBefore, DateTime notOnOrAfter, IList<NiaAttribute> attributes, string saml2Token)
        {
            InResponseTo = inResponseTo;
            SessionIndex = sessionIndex;
            PersonalId = personalId;
            NotBefore = notBefore;
            NotOnOrAfter = notOnOrAfter;
            Saml2Token = saml2Token;
            SecurityToken = securityToken ?? saml2Token.ToSecurityToken();
            Attributes = attributes ?? ReadAttributes(ParseXml(saml2Token));
            IsValidLogin = !string.IsNullOrEmpty(personalId);
        }

        /// <summary>True when the sign-in succeeded and names a person.</summary>
        public bool IsValidLogin { get; internal set; }

        /// <summary>ID of the request the response answers ("_&lt;state&gt;_&lt;guid&gt;").</summary>
        public string InResponseTo { get; }

        /// <summary>The person's identifier (the assertion's NameID).</summary>
        public string PersonalId { get; }

        /// <summary>Session index of the sign-in, named again at sign-out.</summary>
        public string SessionIndex { get; }

        /// <summary>Start of the assertion's validity (UTC).</summary>
        public DateTime NotBefore { get; }

        /// <summary>End of the assertion's validity (UTC).</summary>
        public DateTime NotOnOrAfter { get; }

        /// <summary>The assertion's XML.</summary>
        public string Saml2Token { get; }

        /// <summary>The assertion as a token.</summary>
        public SecurityToken SecurityToken { get; }

        /// <summary>The person's attributes from the assertion's attribute statement.</summary>
        public IList<NiaAttribute> Attributes { get; }

        /// <summary>The XML, or null when it is empty or not XML.</summary>
        internal static XElement ParseXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try
            {
                return XElement.Parse(xml);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>The first NameID in the XML, or null.</summary>
        internal static string ReadPersonalId(XElement root)
        {
            return root?.DescendantsAndSelf(Nia.Saml + "NameID").FirstOrDefault()?.Value.Trim();
        }

        static IList<NiaAttribute> ReadAttributes(XElement root)
        {
            var attributes = new List<NiaAttribute>();
            if (root == null)
                return attributes;
            foreach (var attribute in root.DescendantsAndSelf(Nia.Saml + "Attribute"))
            {
                var name = (string)attribute.Attribute("FriendlyName");
                if (string.IsNullOrEmpty(name))
                {
                    name = (string)attribute.Attribute("Name") ?? "";
                    name = name.Substring(name.LastIndexOfAny(new[] { '/', ':' }) + 1);
                }
                attributes.Add(new NiaAttribute(name, attribute.Elements(Nia.Saml + "AttributeValue").Select(v => v.Value).ToList()));
            }
            return attributes;
        }
    }

    /// <summary>A token that wraps SAML XML (an assertion or an act-as token).</summary>
    public sealed class NiaSecurityToken : SecurityToken
    {
        readonly string _id;
        readonly DateTime _validFrom;
        readonly DateTime _validTo;

        /// <summary>Wraps the XML; ID and Conditions are read from it when present.</summary>
        public NiaSecurityToken(string xml)
        {
            Xml = xml ?? throw new ArgumentNullException(nameof(xml));
            var root = NiaAuthResult.ParseXml(xml);
            var conditions = root?.Element(Nia.Saml + "Conditions");
            _id = (string)root?.Attribute("ID") ?? "_" + Guid.NewGuid().ToString("N");
            _validFrom = Nia.ReadTime(conditions?.Attribute("NotBefore")) ?? DateTime.MinValue;
            _validTo = Nia.ReadTime(conditions?.Attribute("NotOnOrAfter")) ?? DateTime.MaxValue;
        }

        /// <summary>The wrapped XML.</summary>
        public string Xml { get; }

        /// <inheritdoc />
        public override string Id => _id;

        /// <inheritdoc />
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new List<SecurityKey>());

        /// <inheritdoc />
        public override DateTime ValidFrom => _validFrom;

        /// <inheritdoc />
        public override DateTime ValidTo => _validTo;
    }

    /// <summary>Conversions between tokens and their XML, for saving sessions.</summary>
    public static class Extensions
    {
        /// <summary>The token wrapping the XML; null for null or empty.</summary>
        public static SecurityToken ToSecurityToken(this string xml)
        {
            return string.IsNullOrEmpty(xml) ? null : new NiaSecurityToken(xml);
        }

        /// <summary>The XML of a token made by this library; null for null.</summary>
        public static string ToXmlString(this SecurityToken token)
        {
            if (token == null)
                return null;
            if (token is NiaSecurityToken nia)
                return nia.Xml;
            throw new NotSupportedException("Only tokens made by Dingo.Authentication.Nia can be written as XML.");
        }
    }
}

namespace Dingo.Authentication.Nia.messages
{
    /// <summary>Answer to ADUStart.</summary>
    public class ADUStartResponse
    {
        /// <summary>Id of the started ADU.</summary>
        public string IdUkonu { get; set; }
    }

    /// <summary>Answer to ADUCheckStatus (JSON-serialised for the page that started the signing).</summary>
    public class ADUStatusResponse
    {
        /// <summary>"OK", "NotFound" or "Mismatch".</summary>
        public string Status { get; set; }

        /// <summary>Text describing the status.</summary>
        public string Detail { get; set; }

        /// <summary>Id of the ADU.</summary>
        public string IdUkonu { get; set; }

        /// <summary>Identifier of the person who signed.</summary>
        public string SePP { get; set; }

        /// <summary>Level of assurance of the sign-in.</summary>
        public string LoA { get; set; }

        /// <summary>Time of signing (of the check when not found), ISO 8601.</summary>
        public string Cas { get; set; }

        /// <summary>The signed hash.</summary>
        public string Hash { get; set; }

        /// <summary>True when the signing was verified.</summary>
        public bool VysledekOvereni { get; set; }
    }
}

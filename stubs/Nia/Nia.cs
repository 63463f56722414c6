/*
 * Stand-in for Dingo.Authentication.Nia, the third-party client library of NIA (the Czech national
 * eID SAML2 sign-in service), which cannot be had: only what Fenrivo.WebForms calls. It does not
 * talk to NIA: it gives the sign-in and sign-out redirection URLs to AuthServiceUrl, reads the
 * request id, person and session a posted SAML2 Response names (nothing is checked), keeps started
 * ADU signings in memory and answers their status from there, and appends its log to
 * App_Data/nia.log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Hosting;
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
        internal static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";

        static readonly XNamespace Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        static readonly ConcurrentDictionary<string, ADUStatusResponse> adus = new ConcurrentDictionary<string, ADUStatusResponse>();

        public static Uri AuthServiceUrl { get; set; }

        public static string Issuer { get; set; }

        public static X509Certificate2 SigningCertificate { get; set; }

        public static X509Certificate2 SignatureVerificationCertificate { get; set; }

        public static X509Certificate2 PublicADUCertificate { get; set; }

        /// <summary>The certificate at a virtual path of the site; null when there is no such file.</summary>
        public static X509Certificate2 LoadCertificateIfExist(string virtualPath, string password = null)
        {
            var path = HostingEnvironment.MapPath(virtualPath);
            return File.Exists(path) ? new X509Certificate2(path, password) : null;
        }

        /// <summary>
        /// AuthServiceUrl with SAMLRequest (an AuthnRequest whose ID is "_&lt;state&gt;_&lt;guid&gt;")
        /// and RelayState = state.
        /// </summary>
        public static string GetLoginRedirectionUrl(string state)
        {
            return RequestUrl("AuthnRequest", "_" + state + "_" + Guid.NewGuid().ToString("N"), null) + "&RelayState=" + HttpUtility.UrlEncode(state);
        }

        /// <summary>AuthServiceUrl with SAMLRequest, a LogoutRequest naming the person of the sign-in.</summary>
        public static string GetLogoutRedirectionUrl(NiaAuthResult auth)
        {
            return RequestUrl("LogoutRequest", "_" + Guid.NewGuid().ToString("N"), auth?.PersonalId);
        }

        /// <summary>
        /// Reads the posted form field SAMLResponse (base64 SAML2 Response); null when there is none.
        /// The sign-in is valid when its assertion names a person.
        /// </summary>
        public static NiaAuthResult Authenticate(HttpRequest request)
        {
            var posted = request.Form["SAMLResponse"];
            if (string.IsNullOrEmpty(posted))
                return null;
            var response = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(posted)));
            var assertion = response.Descendants(Saml + "Assertion").FirstOrDefault();
            return new NiaAuthResult((string)response.Attribute("InResponseTo"), null,
                (string)assertion?.Descendants(Saml + "AuthnStatement").FirstOrDefault()?.Attribute("SessionIndex"),
                assertion?.Descendants(Saml + "NameID").FirstOrDefault()?.Value.Trim(),
                DateTime.UtcNow, DateTime.UtcNow, null, assertion?.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Starts an ADU (document signing) of the hash for the signed-in person.</summary>
        public static ADUStartResponse ADUStart(string hash, string title, string description, NiaAuthResult auth, out SecurityToken actAsToken)
        {
            var id = Guid.NewGuid().ToString();
            adus[id] = new ADUStatusResponse { Status = "OK", Detail = "Verified: " + title, IdUkonu = id, SePP = auth.PersonalId, LoA = "Substantial", Cas = Now(), VysledekOvereni = true };
            Log($"ADU {id} started: {title}, hash {hash}");
            actAsToken = GetActAsToken(auth);
            return new ADUStartResponse { IdUkonu = id };
        }

        /// <summary>Redirects the current response to url with ?Id=idUkonu.</summary>
        public static void ADUSubmissionRedirect(string idUkonu, string url)
        {
            HttpContext.Current.Response.Redirect(url + "?Id=" + HttpUtility.UrlEncode(idUkonu), false);
        }

        /// <summary>Status of an ADU: verified when ADUStart started it.</summary>
        public static ADUStatusResponse ADUCheckStatus(string id)
        {
            return CheckStatus(id, null);
        }

        /// <summary>Status of an ADU: verified when ADUStart started it for the person of auth.</summary>
        public static ADUStatusResponse ADUCheckStatus(string id, NiaAuthResult auth, SecurityToken actAs)
        {
            return CheckStatus(id, auth?.PersonalId ?? "");
        }

        /// <summary>A token naming the signed-in person; null without a sign-in.</summary>
        public static SecurityToken GetActAsToken(NiaAuthResult auth)
        {
            return string.IsNullOrEmpty(auth?.PersonalId) ? null : new NiaSecurityToken(new XElement(Saml + "NameID", auth.PersonalId).ToString());
        }

        /// <summary>Appends a time-stamped line to nia.log in the site's App_Data. Never throws.</summary>
        public static void Log(string text)
        {
            try
            {
                var folder = HostingEnvironment.MapPath("~/App_Data");
                Directory.CreateDirectory(folder);
                lock (adus)
                    File.AppendAllText(Path.Combine(folder, "nia.log"), Now() + " " + (text ?? "").TrimEnd('\r', '\n') + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>person null: an ADU of anyone; otherwise one started for that person.</summary>
        static ADUStatusResponse CheckStatus(string id, string person)
        {
            if (id != null && adus.TryGetValue(id, out var status) && (person == null || person == status.SePP))
                return status;
            return new ADUStatusResponse { Status = "NotFound", Detail = "No ADU with this id was started.", IdUkonu = id, Cas = Now() };
        }

        /// <summary>AuthServiceUrl with the request (naming the person, when given) as SAMLRequest.</summary>
        static string RequestUrl(string name, string id, string person)
        {
            var request = new XElement(Protocol + name, new XAttribute("ID", id), new XAttribute("Version", "2.0"),
                new XElement(Saml + "Issuer", Issuer), person == null ? null : new XElement(Saml + "NameID", person));
            return AuthServiceUrl.AbsoluteUri + "?SAMLRequest=" + HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting))));
        }

        static string Now()
        {
            return DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One SAML attribute of the signed-in person.</summary>
    public class NiaAttribute
    {
        public NiaAttribute(string name, IEnumerable<string> values)
        {
            this.name = name;
            this.values = values;
        }

        public string name { get; }

        public IEnumerable<string> values { get; }
    }

    /// <summary>A NIA sign-in: read from the SAML response, or restored from a saved session.</summary>
    public class NiaAuthResult
    {
        /// <summary>
        /// A null securityToken is made from saml2Token and null attributes are read from it (by
        /// FriendlyName); the sign-in is valid when personalId is set.
        /// </summary>
        public NiaAuthResult(string inResponseTo, SecurityToken securityToken, string sessionIndex, string personalId,
            DateTime notBefore, DateTime notOnOrAfter, IList<NiaAttribute> attributes, string saml2Token)
        {
            InResponseTo = inResponseTo;
            SessionIndex = sessionIndex;
            PersonalId = personalId;
            Saml2Token = saml2Token;
            SecurityToken = securityToken ?? saml2Token.ToSecurityToken();
            Attributes = attributes ?? (string.IsNullOrEmpty(saml2Token) ? new List<NiaAttribute>() : XElement.Parse(saml2Token).Descendants(Nia.Saml + "Attribute")
                .Select(a => new NiaAttribute((string)a.Attribute("FriendlyName"), a.Elements(Nia.Saml + "AttributeValue").Select(v => v.Value).ToList())).ToList());
            IsValidLogin = !string.IsNullOrEmpty(personalId);
        }

        public bool IsValidLogin { get; }

        /// <summary>ID of the request the response answers ("_&lt;state&gt;_&lt;guid&gt;").</summary>
        public string InResponseTo { get; }

        public string PersonalId { get; }

        public string SessionIndex { get; }

        /// <summary>The assertion's XML.</summary>
        public string Saml2Token { get; }

        public SecurityToken SecurityToken { get; }

        public IList<NiaAttribute> Attributes { get; }
    }

    /// <summary>A token that wraps SAML XML (an assertion or an act-as token).</summary>
    public sealed class NiaSecurityToken : SecurityToken
    {
        public NiaSecurityToken(string xml)
        {
            Xml = xml;
        }

        public string Xml { get; }

        public override string Id { get; } = "_" + Guid.NewGuid().ToString("N");

        public override ReadOnlyCollection<SecurityKey> SecurityKeys { get; } = new ReadOnlyCollection<SecurityKey>(new SecurityKey[0]);

        public override DateTime ValidFrom => DateTime.MinValue;

        public override DateTime ValidTo => DateTime.MaxValue;
    }

    /// <summary>Conversions between tokens and their XML, for saving sessions.</summary>
    public static class Extensions
    {
        public static SecurityToken ToSecurityToken(this string xml)
        {
            return string.IsNullOrEmpty(xml) ? null : new NiaSecurityToken(xml);
        }

        public static string ToXmlString(this SecurityToken token)
        {
            return (token as NiaSecurityToken)?.Xml;
        }
    }
}

namespace Dingo.Authentication.Nia.messages
{
    /// <summary>Answer to ADUStart.</summary>
    public class ADUStartResponse
    {
        public string IdUkonu { get; set; }
    }

    /// <summary>Answer to ADUCheckStatus (JSON-serialised for the page that started the signing).</summary>
    public class ADUStatusResponse
    {
        /// <summary>"OK" or "NotFound".</summary>
        public string Status { get; set; }

        public string Detail { get; set; }

        public string IdUkonu { get; set; }

        /// <summary>Identifier of the person who signed.</summary>
        public string SePP { get; set; }

        /// <summary>Level of assurance of the sign-in.</summary>
        public string LoA { get; set; }

        /// <summary>Time of signing (of the check when not found), ISO 8601.</summary>
        public string Cas { get; set; }

        /// <summary>True when the signing was verified.</summary>
        public bool VysledekOvereni { get; set; }
    }
}

/*
 * Wraps one HttpClient whose cookie container and SSID carry state between calls, so a test can
 * act as one browser would. Call builds the request, sends the stored SSID and updates it from
 * each JSON answer. LoggedIn is Call on the Login action, returning the session for chaining.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FENDANIA.Tests
{
    /// <summary>
    /// A browser's session with the web site: its cookies and the latest SSID, sent as X-WFSid.
    /// </summary>
    public sealed class WebSession
    {
        readonly string url;

        public WebSession(string url)
        {
            this.url = url;
            // Redirects are not followed, so redirect answers reach the caller unchanged. The
            // cookie container keeps cookies the site sets for later requests.
            Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new System.Uri(url) };
            // Blocks on a first GET of Default.aspx so that cookies the site sets are in the
            // container before any Call; the response body is discarded.
            Http.GetAsync("Default.aspx").Result.Dispose();
        }

        public HttpClient Http { get; }

        public string Ssid { get; set; }

        public HttpResponseMessage LastResponse { get; private set; }

        /// <summary>
        /// Calls Data/GetData/{action} (POST when a body is given) and returns the DTO, or null for
        /// an empty answer; the DTO's SSID is kept.
        /// </summary>
        public async Task<JsonNode> Call(string action, object body = null, Dictionary<string, string> query = null)
        {
            // Query values are URL-encoded but keys are not; for example, action X with {"q":"a
            // b"} gives Data/GetData/X?q=a+b.
            var path = "Data/GetData/" + action + (query == null ? "" : "?" + string.Join("&", query.Select(p => p.Key + "=" + WebUtility.UrlEncode(p.Value))));
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
            if (body != null)
            {
                // An HttpContent body is sent as it is; any other object is serialized to JSON.
                request.Content = body as HttpContent ?? new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            if (Ssid != null)
            {
                request.Headers.Add("X-WFSid", Ssid);
            }
            LastResponse = await Http.SendAsync(request);
            var text = await LastResponse.Content.ReadAsStringAsync();
            // A failing status, an empty body or a body not starting with '{' yields null, while
            // LastResponse still holds the response for inspection.
            if (!LastResponse.IsSuccessStatusCode || text.Length == 0 || !text.StartsWith("{"))
            {
                return null;
            }
            var dto = JsonNode.Parse(text);
            // An answer without SSID keeps the previous one.
            Ssid = (string)dto["SSID"] ?? Ssid;
            return dto;
        }

        public async Task<WebSession> LoggedIn(string login = "demo", string password = "demo")
        {
            // Credentials go as a JSON array, ["demo","demo"] by default. The answer is not
            // checked, so a failed login shows only through Ssid or LastResponse.
            await Call("Login", new[] { login, password });
            return this;
        }
    }
}

/*
 * Calls the web front end over HTTP the way the browser's script does, through WebSession against
 * the "web site" fixture. It covers pages and redirects, login and session checks, registration
 * and passwords, menus and texts, and reading, saving and working on forms. It also covers
 * favourites, attachments, signing and the NIA pages. WebSession.Call returns the reply as JSON,
 * and the tests read a refused request as null together with the status in LastResponse. The
 * static helpers read datasets, records and field values out of the returned form JSON, and build
 * the trimmed form the browser posts back. Tests share the site and its QI server state, so saved
 * values persist from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The web front end's GetData actions and pages, over HTTP as the browser's script calls them.
    /// </summary>
    [Collection("web site")]
    public class WebFrontEndTests
    {
        readonly WebSiteFixture site;

        public WebFrontEndTests(WebSiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Each call gives a new browser with no session.
        /// </summary>
        WebSession Browser() => new WebSession(site.Url);

        /// <summary>
        /// Arguments alternate key and value: Query("PFPFID", "x", "MasterID", "y") gives PFPFID →
        /// x and MasterID → y. An odd last item is dropped, and a repeated key throws.
        /// </summary>
        static Dictionary<string, string> Query(params string[] pairs) =>
            Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]);

        static JsonNode Dataset(JsonNode form, int index = 0) => form["DataModule"]["Datasets"][index];

        static JsonArray Records(JsonNode form, int index = 0) => Dataset(form, index)["Records"].AsArray();

        /// <summary>
        /// Returns null when the record has no field value of that name.
        /// </summary>
        static string Value(JsonNode record, string name) =>
            (string)record["FieldValues"].AsArray().FirstOrDefault(v => (string)v["Name"] == name)?["Value"];

        /// <summary>
        /// Throws if the form has no function with that name.
        /// </summary>
        static JsonNode Function(JsonNode form, string name) => form["Functions"].AsArray().First(f => (string)f["Name"] == name);

        /// <summary>A data-only form holding the record, as the browser posts it back.</summary>
        static JsonObject DataForm(JsonNode form, JsonNode dataset, params JsonNode[] records) => new JsonObject
        {
            ["PFID"] = form["PFID"].DeepClone(),
            ["PFPFID"] = form["PFPFID"]?.DeepClone(),
            ["DataModule"] = new JsonObject
            {
                ["Datasets"] = new JsonArray(new JsonObject
                {
                    ["DSPFID"] = dataset["DSPFID"].DeepClone(),
                    ["MasterIDParent"] = dataset["MasterIDParent"]?.DeepClone(),
                    ["Records"] = new JsonArray(records.Select(r => r.DeepClone()).ToArray()),
                }),
            },
        };

        static JsonNode Changed(JsonNode record, string name, string value)
        {
            // Nodes are cloned because a JsonNode can belong to only one parent, and the posted
            // forms reuse nodes from earlier replies.
            var copy = record.DeepClone();
            // Only the changed field is sent, together with Event 2, the value these tests post
            // for an edited record.
            copy["FieldValues"] = new JsonArray(new JsonObject { ["Name"] = name, ["Value"] = value });
            copy["Event"] = 2;
            return copy;
        }

        async Task<JsonNode> OpenCustomer(WebSession browser, int row)
        {
            // Goes from the menu to the Customers list, then through the Detail function with the
            // row's RecID as MasterID.
            var menu = (await browser.Call("MainMenu"))["FormData"];
            var list = (await browser.Call("GetForm", null, Query("PFPFID", (string)Function(menu, "Customers")["PFPFID"])))["FormData"];
            // Row 1 is Beta Systems, as the form test asserts.
            var masterId = (string)Records(list)[row]["RecID"];
            return (await browser.Call("GetForm", null, Query("PFPFID", (string)Function(list, "Detail")["PFPFID"], "MasterID", masterId)))["FormData"];
        }

        [Fact]
        public async Task SiteServesPagesWithConfiguredHeadersAndRefusesSessionAndCertificateFiles()
        {
            // Files that must never be served are put in place before the requests are made.
            Directory.CreateDirectory(Path.Combine(site.SiteDir, "Sessions"));
            File.WriteAllText(Path.Combine(site.SiteDir, "Sessions", "abc.sav"), "session");
            File.WriteAllText(Path.Combine(site.SiteDir, "Sessions", "old.SAV"), "session");
            var certificate = Path.Combine(site.SiteDir, "nia", "fund.example_nia.pfx");
            Directory.CreateDirectory(Path.GetDirectoryName(certificate));
            File.WriteAllText(certificate, "certificate");
            // After this call App_Data/Storage/appConfig exists, so the later 404 for it is a
            // refusal rather than a missing file.
            await Browser().Call("SessionState", new object());
            Assert.True(File.Exists(Path.Combine(site.SiteDir, "App_Data", "Storage", "appConfig")));
            using var http = new HttpClient { BaseAddress = new Uri(site.Url) };
            var page = await http.GetAsync("");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("SAMEORIGIN", page.Headers.GetValues("X-Frame-Options").Single());
            // Both .sav and .SAV are refused, so the rule ignores case.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("Sessions/abc.sav")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("Sessions/old.SAV")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("nia/fund.example_nia.pfx")).StatusCode);
            File.Delete(certificate); // the NIA sign-in would read it
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("App_Data/Storage/appConfig")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("bin/Fenrivo.WebForms.dll")).StatusCode);

            // Redirects are not followed, so the Location header can be read. A local path is kept
            // as given.
            var redirect = await new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }).GetAsync(site.Url + "Redirect.aspx?Url=/Default.aspx");
            Assert.Equal("/Default.aspx", redirect.Headers.Location.OriginalString);
            var outside = await new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }).GetAsync(site.Url + "Redirect.aspx?Url=http://other.example/");
            // An outside address must not end up in the redirect target.
            Assert.DoesNotContain("other.example", outside.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task LoginChecksTheSessionIdAndLogoutEndsTheSession()
        {
            var browser = Browser();
            var refused = await browser.Call("Login", new[] { "demo", "wrong" });
            // A refused login gives no JSON; the status and the X-WF-LoginError header say why.
            Assert.True(refused == null, refused?.ToJsonString());
            Assert.Equal(HttpStatusCode.Unauthorized, browser.LastResponse.StatusCode);
            Assert.Equal("password", browser.LastResponse.Headers.GetValues("X-WF-LoginError").Single());

            var login = await browser.Call("Login", new[] { "demo", "demo" });
            Assert.NotNull(login["SSID"]);
            Assert.NotNull(login["FavouriteItems"]);
            // A successful login leaves an EncryptionKey element in the site's WebForms.config.
            Assert.Contains("<EncryptionKey>", File.ReadAllText(Path.Combine(site.SiteDir, "WebForms.config")));

            var menuId = (string)Function((await browser.Call("MainMenu"))["FormData"], "Customers")["PFPFID"];
            var ssid = browser.Ssid;
            // Without an SSID the call is a bad request (400). With an SSID that matches no
            // session, it is unauthorised (401).
            browser.Ssid = null;
            Assert.Null(await browser.Call("GetForm", null, Query("PFPFID", menuId)));
            Assert.Equal(HttpStatusCode.BadRequest, browser.LastResponse.StatusCode);
            browser.Ssid = "not-a-session";
            Assert.Null(await browser.Call("GetForm", null, Query("PFPFID", menuId)));
            Assert.Equal(HttpStatusCode.Unauthorized, browser.LastResponse.StatusCode);
            // The real SSID is restored for the rest of the test.
            browser.Ssid = ssid;

            var state = await browser.Call("SessionState", new { Screen = new { Width = 1280, Height = 800 } });
            Assert.Null(state["LoginType"]);
            // Logout returns nothing, and the same SSID is refused afterwards.
            Assert.Null(await browser.Call("Logout", new object()));
            Assert.Null(await browser.Call("SessionState", new object()));
            Assert.Equal(HttpStatusCode.Unauthorized, browser.LastResponse.StatusCode);
        }

        [Fact]
        public async Task EachBrowserStartsLoggedOutAndKeepsToItsOwnUser()
        {
            var demo = await Browser().LoggedIn();
            var stranger = Browser();
            // A browser that never logged in gets 401, even while other sessions are open.
            Assert.Null(await stranger.Call("SessionState", new object()));
            Assert.Equal(HttpStatusCode.Unauthorized, stranger.LastResponse.StatusCode);
            var anna = await Browser().LoggedIn("anna", "anna");

            var menu = await demo.Call("MainMenu");
            var list = await demo.Call("GetForm", null, Query("PFPFID", (string)Function(menu["FormData"], "Customers")["PFPFID"]));
            Assert.NotEmpty(Records(list["FormData"]));
            // Each session answers with its own user's name.
            Assert.Equal("Demo User", (string)(await demo.Call("GetTexts"))["Texts"]["SystemUserName"]);
            Assert.Equal("Anna Novak", (string)(await anna.Call("GetTexts"))["Texts"]["SystemUserName"]);
        }

        [Fact]
        public async Task RegistrationAndPasswordActionsWorkWithTheServiceAccount()
        {
            var browser = Browser();
            // Fields are posted as name=value strings. An invalid e-mail is reported as an
            // exception reply without a stack trace.
            var refused = await browser.Call("Register", new[] { "regSex=M", "regFirstName=Jan", "regSurname=Web", "regLogin=janweb", "regPassword=Simple-1x", "regMobile=+420", "regEmail=bad", "regContractNumber=C-50" });
            Assert.Equal("exception", (string)refused["Type"]);
            Assert.Null(refused["Data"]["StackTrace"]);
            var noSurname = await browser.Call("Register", new[] { "regSex=M", "regFirstName=Jan", "regSurname=", "regLogin=janweb", "regPassword=Simple-1x", "regMobile=+420", "regEmail=jan@web.example", "regContractNumber=C-50" });
            // An empty surname is reported with the id of the failing field.
            Assert.Equal("regSurname", (string)noSurname["Data"]["FieldId"]);
            var registered = await browser.Call("Register", new[] { "regSex=M", "regFirstName=Jan", "regSurname=Web", "regLogin=janweb", "regPassword=Simple-1x", "regMobile=+420", "regEmail=jan@web.example", "regContractNumber=C-50" });
            Assert.Equal("The account was created.", (string)registered["Data"]);

            Assert.Equal(1, (int)(await browser.Call("CheckLogin", new[] { "jan@web.example" }))["Data"]["status"]);
            // CheckLogin finds the new account by e-mail, and CheckLoginOrg reports PwdSet for it.
            Assert.Equal("PwdSet", (string)(await browser.Call("CheckLoginOrg", new[] { "janweb" }))["Data"]["Message"]);
            // A short first password is refused. A stronger one logs the browser in, which
            // SessionState and LoginPortal then confirm.
            Assert.Equal("exception", (string)(await browser.Call("SetFirstPwd", new[] { "janweb", "short" }))["Type"]);
            Assert.NotNull((await browser.Call("SetFirstPwd", new[] { "janweb", "Better-2y" }))["SSID"]);
            Assert.NotNull(await browser.Call("SessionState", new object()));
            Assert.NotNull((await browser.Call("LoginPortal"))["FavouriteItems"]);

            // Recovery needs the contract number given at registration. The mail with the new
            // password appears in outbox.txt in the QI server's state folder.
            Assert.StartsWith("A new password was sent", (string)(await browser.Call("RecoverPwd", new[] { "jan@web.example", "C-50" }))["Data"]);
            Assert.Contains("To: jan@web.example", File.ReadAllText(Path.Combine(site.Server.StateDir, "outbox.txt")));
        }

        [Fact]
        public async Task MainMenuTextsAndTemplatesComeForTheUser()
        {
            var browser = await Browser().LoggedIn();
            var menu = await browser.Call("MainMenu");
            // The main menu form is flagged as the main menu and names its template.
            Assert.True((bool)menu["FormData"]["IsMainMenu"]);
            Assert.Equal("MainMenu", (string)menu["FormData"]["TemplateName"]);

            var texts = (await browser.Call("GetTexts"))["Texts"];
            Assert.Equal("Demo User", (string)texts["SystemUserName"]);
            Assert.Equal("1", (string)texts["SystemAIEnabled"]);
            // Texts include the user name, the AI flag, the date format for scripts and the
            // server's about text.
            Assert.Equal("M/D/YYYY", (string)texts["SystemDateJSFormat"]);
            Assert.Equal("QI demo application on the QI server replacement.", (string)texts["AboutText"]);
            var config = Path.Combine(site.SiteDir, "WebForms.config");
            var configText = File.ReadAllText(config);
            // The site must notice a changed WebForms.config while it runs, so the page title is
            // rewritten in the file.
            File.WriteAllText(config, configText.Replace("<PageTitle>QI WebForms</PageTitle>", "<PageTitle>Renamed</PageTitle>"));
            // Polls up to 20 times, 250 ms apart (about 5 seconds), until the new title appears.
            for (var i = 0; i < 20 && (string)(await browser.Call("GetTexts"))["Texts"]["SystemPageTitle"] != "Renamed"; i++) await Task.Delay(250);
            var title = (string)(await browser.Call("GetTexts"))["Texts"]["SystemPageTitle"];
            // The original file is written back before the assertion, so a failure still leaves
            // the config as it was.
            File.WriteAllText(config, configText);
            Assert.Equal("Renamed", title);

            Assert.Equal("<p>I agree that my registration data are processed to run my account.</p>", (string)(await browser.Call("GetRegApprovalText"))["Data"]);
            Assert.StartsWith("<div class=\"main-menu\">", (string)(await browser.Call("GetTemplate", null, Query("Name", "MainMenu")))["TemplateHtml"]);
        }

        [Fact]
        public async Task FormsAreReadSavedAndWorkedOnWithEncryptedIds()
        {
            var browser = await Browser().LoggedIn();
            var customer = await OpenCustomer(browser, 1);
            Assert.Equal("Customer", (string)customer["Caption"]);
            // The browser receives the PFID encrypted rather than as the server's plain id.
            Assert.NotEqual("102,11241", (string)customer["PFID"]);
            var dataset = Dataset(customer);
            var record = Records(customer)[0];
            Assert.Equal("Beta Systems", Value(record, "name"));
            // A PFPFID not taken from any reply yields an exception reply.
            Assert.Equal("exception", (string)(await browser.Call("GetForm", null, Query("PFPFID", "bm90LWFuLWlk")))["Type"]);

            // Posts only the changed note. The reply type confirms the save, and the reread by
            // PFPFID and RecID shows the new value.
            var saved = await browser.Call("SetData", new JsonObject { ["FormData"] = DataForm(customer, dataset, Changed(record, "note", "Noted on the web")) });
            Assert.Equal("SetDataResult", (string)saved["Type"]);
            var reread = await browser.Call("GetFormData", null, Query("PFPFID", (string)customer["PFPFID"], "MasterID", (string)record["RecID"]));
            Assert.Equal("Noted on the web", Value(Records(reread["FormData"])[0], "note"));

            var menu = (await browser.Call("MainMenu"))["FormData"];
            var list = (await browser.Call("GetForm", null, Query("PFPFID", (string)Function(menu, "Customers")["PFPFID"])))["FormData"];
            // TextFilter takes DSPFID:text, and the lowercase vienna still matches Gamma Foods.
            var found = await browser.Call("GetFormData", null, Query("PFPFID", (string)list["PFPFID"], "TextFilter", (string)Dataset(list)["DSPFID"] + ":vienna"));
            Assert.Equal("Gamma Foods", Value(Records(found["FormData"]).Single(), "name"));

            // The function is found by its name in the customer form. The record goes along both
            // inside DataForm and as CurrentRecord.
            var executed = await browser.Call("ExecuteFunction", new JsonObject
            {
                ["SelectionParams"] = new JsonObject { ["PFPFID"] = Function(customer, "Close customer")["PFPFID"].DeepClone(), ["DSPFID"] = dataset["DSPFID"].DeepClone(), ["DataForm"] = DataForm(customer, dataset, record), ["CurrentRecord"] = record.DeepClone() },
            });
            // The returned record has status 2, as in QISession's function test.
            Assert.Equal("2", Value(Records(executed["FormData"])[0], "status"));

            // Lookup arguments travel as name/value pairs in DTOParams, and the reply is a
            // selection form flagged IsF4.
            var lookup = await browser.Call("GetSelectFunction", new JsonObject
            {
                ["DTOParams"] = new JsonArray(new JsonObject { ["Name"] = "DSPFID", ["Value"] = dataset["DSPFID"].DeepClone() }, new JsonObject { ["Name"] = "FieldName", ["Value"] = "country" }),
                ["FormData"] = DataForm(customer, dataset, record),
                ["Record"] = record.DeepClone(),
            });
            var selection = lookup["FormData"];
            Assert.True((bool)selection["IsF4"]);
            var chosen = Records(selection).First(r => Value(r, "code") == "PL");
            // The chosen row, the original record and both forms are posted back. The reply holds
            // the customer record with country and code filled from the row.
            var filled = await browser.Call("ExecuteSelectFunction", new JsonObject
            {
                ["SelectionParams"] = new JsonObject
                {
                    ["DSPFID"] = dataset["DSPFID"].DeepClone(),
                    ["FieldName"] = "country",
                    ["DataForm"] = DataForm(customer, dataset, record),
                    ["SelectionForm"] = DataForm(selection, Dataset(selection), chosen),
                    ["CurrentDSPFID"] = Dataset(selection)["DSPFID"].DeepClone(),
                    ["CurrentRecord"] = chosen.DeepClone(),
                    ["OriginalRecord"] = record.DeepClone(),
                },
            });
            Assert.Equal(new[] { "Poland", "PL" }, new[] { Value(Records(filled["FormData"])[0], "country"), Value(Records(filled["FormData"])[0], "countrycode") });

            var contactForm = (await browser.Call("GetForm", null, Query("PFPFID", (string)Function(menu, "New contact")["PFPFID"])))["FormData"];
            // A new record goes out with RecNo -1 and Event 1. ProcessData returns it with created
            // set to today and a RecID assigned, without any SetData call.
            var prepared = await browser.Call("ProcessData", new JsonObject
            {
                ["FormData"] = DataForm(contactForm, Dataset(contactForm), new JsonObject { ["RecNo"] = -1, ["Event"] = 1, ["FieldValues"] = new JsonArray(new JsonObject { ["Name"] = "name", ["Value"] = "Web Person" }) }),
            });
            var contact = Records(prepared["FormData"])[0];
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Value(contact, "created"));
            Assert.False(string.IsNullOrEmpty((string)contact["RecID"]));
        }

        [Fact]
        public async Task FavouritesAreAddedListedReplacedAndRemoved()
        {
            var browser = await Browser().LoggedIn("anna", "anna");
            // Favourites are kept per user and outlive the session, as the fresh login at the end
            // shows.
            await browser.Call("AddFavouriteItem", new { FavouriteItems = new[] { new { FormID = "f1", FormCaption = "Customers" } } });
            Assert.Equal("Customers", (string)(await browser.Call("GetFavouriteItems"))["FavouriteItems"][0]["FormCaption"]);
            // SetFavouriteItems replaces the whole list, and RemoveFavouriteItem matches entries
            // by FormID.
            await browser.Call("SetFavouriteItems", new { FavouriteItems = new[] { new { FormID = "a", FormCaption = "A" }, new { FormID = "b", FormCaption = "B" } } });
            await browser.Call("RemoveFavouriteItem", new { FavouriteItems = new[] { new { FormID = "a" } } });
            Assert.Equal(new[] { "B" }, (await browser.Call("GetFavouriteItems"))["FavouriteItems"].AsArray().Select(i => (string)i["FormCaption"]));
            var again = await (await Browser().LoggedIn("anna", "anna")).Call("GetFavouriteItems");
            Assert.Equal("B", (string)again["FavouriteItems"][0]["FormCaption"]);
        }

        [Fact]
        public async Task AttachmentIsUploadedAndServedBackThroughGetFile()
        {
            var browser = await Browser().LoggedIn();
            // The QR image must start with PngSignature. The session id travels as wfsid,
            // URL-encoded.
            Assert.Equal(PngSignature, (await (await browser.Http.GetAsync("Data/GetData/GetQrCode?qrText=hello&wfsid=" + WebUtility.UrlEncode(browser.Ssid))).Content.ReadAsByteArrayAsync()).Take(4));

            var key = (string)(await browser.Call("GetAttachmentKey", null, Query("FileName", "notes.txt")))["Data"];
            // The key is the base name, $$, a 36-character GUID, $$ and the extension.
            Assert.Matches(@"^notes\$\$[0-9a-f-]{36}\$\$\.txt$", key);
            var customer = await OpenCustomer(browser, 3);
            // The key is saved in row 3's attachment field before the upload, in the same order as
            // the QISession upload test.
            await browser.Call("SetData", new JsonObject { ["FormData"] = DataForm(customer, Dataset(customer), Changed(Records(customer)[0], "attachment", key)) });

            var upload = new MultipartFormDataContent { { new StringContent(key), "fileName" }, { new ByteArrayContent(Encoding.UTF8.GetBytes("visit notes")), "file", "notes.txt" } };
            // The upload reply has no JSON, so the file in the QI server's files folder is what
            // proves it arrived.
            Assert.Null(await browser.Call("UploadAttachment", upload));
            Assert.Equal("visit notes", File.ReadAllText(Path.Combine(site.Server.StateDir, "files", key)));
            Assert.Equal("visit notes", await browser.Http.GetStringAsync("GetFile.ashx?act=file&name=" + WebUtility.UrlEncode(key) + "&wfsid=" + WebUtility.UrlEncode(browser.Ssid)));
            // An unknown file name gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await browser.Http.GetAsync("GetFile.ashx?act=file&name=missing.txt&wfsid=" + WebUtility.UrlEncode(browser.Ssid))).StatusCode);
            // act=sign posts a signature that the server stores as signed/contract.txt.xml. The
            // non-ASCII text must survive the UTF-8 round trip.
            await browser.Http.PostAsync("GetFile.ashx?act=sign&doc=contract.txt&wfsid=" + WebUtility.UrlEncode(browser.Ssid), new MultipartFormDataContent { { new StringContent("Podpis Žluťoučký"), "signatureXml" } });
            Assert.Equal("Podpis Žluťoučký", File.ReadAllText(Path.Combine(site.Server.StateDir, "signed", "contract.txt.xml")));
        }

        /// <summary>
        /// The leading bytes the QR code response must begin with.
        /// </summary>
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };

        [Fact]
        public async Task SignedDataAndDataByTokenGoThroughTheQIServer()
        {
            var browser = await Browser().LoggedIn();
            var toSign = (await browser.Call("GetDataToSign", new[] { "?act=sign&doc=contract.txt" }))?["Data"];
            Assert.True(toSign != null, browser.LastResponse.StatusCode + " " + await browser.LastResponse.Content.ReadAsStringAsync());
            var content = (string)toSign[0];
            Assert.StartsWith("Service contract C-1001", content);
            // GetDataToSign returns the document and its SHA-512 hash, written as lowercase hex of
            // the document's UTF-8 bytes.
            Assert.Equal(Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant(), (string)toSign[1]);

            using var rsa = RSA.Create(2048);
            // A self-signed certificate valid from yesterday to tomorrow, made on a fresh 2048-bit
            // RSA key.
            using var certificate = new CertificateRequest("CN=Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var hash = (string)toSign[1];
            // The signature covers the ASCII bytes of the hex hash, not the document itself.
            var signature = rsa.SignData(Encoding.ASCII.GetBytes(hash), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var signed = await browser.Call("ProcessSignedData", new { token = "?act=sign&doc=contract.txt", data = content, fileName = "contract.txt", hash, signature = Convert.ToBase64String(signature), publicCert = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)) });
            // The reply contains the hash and equals what the server stored for the document.
            Assert.Contains(hash, (string)signed["Data"]);
            Assert.Equal((string)signed["Data"], File.ReadAllText(Path.Combine(site.Server.StateDir, "signed", "contract.txt.xml")));
            // Swapping a for b changes the hash, so it no longer fits the signature or the
            // document, and the call is refused.
            var forged = await browser.Call("ProcessSignedData", new { token = "?act=sign&doc=contract.txt", data = content, fileName = "contract.txt", hash = hash.Replace('a', 'b'), signature = Convert.ToBase64String(signature), publicCert = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)) });
            Assert.Equal("exception", (string)forged["Type"]);

            // The NIA variant carries the NIA result object instead of a signature, and its id 42
            // appears in the reply.
            var nia = await browser.Call("ProcessSignedDataNia", new { token = "?act=sign&doc=contract.txt", data = content, fileName = "contract.txt", hash, nia = new { status = "OK", idUkonu = "42", vysledekOvereni = "true" } });
            Assert.Contains("42", (string)nia["Data"]);

            // The HTML fetched by token must come back without script tags, font-family styles or
            // &nbsp; entities.
            var html = (string)(await browser.Call("GetDataByToken", null, Query("Token", "?act=html&page=info", "IsHtml", "1")))["Data"];
            Assert.StartsWith("<h1>Customer information</h1><p>Opening hours, contacts and ", html);
            Assert.DoesNotContain("<script", html);
            Assert.DoesNotContain("font-family", html);
            Assert.DoesNotContain("&nbsp;", html);
        }

        [Fact]
        public async Task NiaSignInAndSigningPagesAnswer()
        {
            var browser = await Browser().LoggedIn();
            // LoginNia returns the NIA sign-in address with a SAMLRequest parameter.
            Assert.StartsWith("https://portal.fund.example/nia/Auth.aspx?SAMLRequest=", (string)(await browser.Call("LoginNia"))["Data"]);
            // For unknown ids, NiaADU.aspx answers with a failure text and SignatureResult.aspx
            // with a page calling ProcessSignedDataNia(null).
            Assert.Equal("Ověření nebylo úspěšné.", await browser.Http.GetStringAsync("NiaADU.aspx?Id=unknown&Result=1"));
            Assert.Contains("ProcessSignedDataNia(null)", await browser.Http.GetStringAsync("SignatureResult.aspx?Id=unknown&Result=0"));
        }
    }
}

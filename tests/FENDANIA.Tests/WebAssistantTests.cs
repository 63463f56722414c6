/*
 * Exercises the web site's AI assistant through WebSession calls on the shared "web site" fixture.
 * It checks answers built from a search of the demo records and the tool results for mail, SMS and
 * calls. It also covers clearing the chat, the per-user enable flag, and refusal of incomplete or
 * unconfirmed tool calls. Ask posts AIRequest with an empty first argument and the message, and
 * returns the reply's Data string.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The AI assistant of the web front end (AIRequest, AIClearChat, GetTexts) against the QI
    /// replacement and its model stand-in.
    /// </summary>
    [Collection("web site")]
    public class WebAssistantTests
    {
        readonly WebSiteFixture site;

        public WebAssistantTests(WebSiteFixture site)
        {
            this.site = site;
        }

        static async Task<string> Ask(WebSession browser, string message) =>
            (string)(await browser.Call("AIRequest", new[] { "", message }))["Data"];

        [Fact]
        public async Task QuestionIsAnsweredFromASearchOfTheDemoRecords()
        {
            var browser = await new WebSession(site.Url).LoggedIn();
            var answer = await Ask(browser, "Which customers are in Vienna?");
            // The reply is HTML with quotes escaped as &quot;. It includes a GetForm link to the
            // found customer's form and record.
            Assert.Contains("Found 1 record(s) in area &quot;Customers&quot; for &quot;Vienna&quot;", answer);
            Assert.Contains("Name: Gamma Foods; City: Vienna", answer);
            Assert.Contains("GetForm('102,11241', '1003,11241'", answer);
        }

        [Fact]
        public async Task EmailSmsAndCallRequestsComeBackAsTheirToolResults()
        {
            var browser = await new WebSession(site.Url).LoggedIn();
            // Tool results come back as strings starting with #, with the body text URL-encoded: a
            // space as %20, @ as %40 and + as %2B.
            Assert.Equal("#mailto:office@gamma.example?subject=Message&body=Write%20to%20office%40gamma.example", await Ask(browser, "Write to office@gamma.example"));
            Assert.Equal("#sms:+420 700 200 003?body=SMS%20%2B420%20700%20200%20003", await Ask(browser, "SMS +420 700 200 003"));
            Assert.Equal("#tel:+420 600 100 003", await Ask(browser, "Call +420 600 100 003"));
        }

        [Fact]
        public async Task ClearChatEmptiesTheConversation()
        {
            var browser = await new WebSession(site.Url).LoggedIn();
            await Ask(browser, "Which products are bolts?");
            // The reply to the second question lists the earlier questions as HTML list items.
            Assert.Contains("<li>Which products are bolts?</li>", await Ask(browser, "What did I ask?"));
            await browser.Call("AIClearChat");
            Assert.Equal("<p>You have not asked anything yet.</p>\n", await Ask(browser, "What did I ask?"));
        }

        [Fact]
        public async Task AssistantIsEnabledOnlyForUsersAllowedIt()
        {
            var browser = await new WebSession(site.Url).LoggedIn("anna", "anna");
            // The texts for anna report the assistant as switched off.
            Assert.Equal("0", (string)(await browser.Call("GetTexts"))["Texts"]["SystemAIEnabled"]);
        }

        [Fact]
        public async Task ToolCallsMissingArgumentsAndUnconfirmedWritesAreNotRun()
        {
            var browser = await new WebSession(site.Url).LoggedIn();
            var missing = await Ask(browser, "Please call");
            // A call request without a number names the missing argument to and gives no #tel
            // result.
            Assert.Contains("Missing required argument(s) for make_call: to.", missing);
            Assert.DoesNotContain("#tel", missing);

            // A write needs confirmation that this session cannot give, so the reply says it was
            // not done.
            Assert.Contains("could not be confirmed by the user here (NotSupportedException), so it was NOT done", await Ask(browser, "Set City of 1003,11241 to Linz"));
            var customers = Path.Combine(site.Server.StateDir, "tables", "customers.xml");
            // The customers table in the server's state folder either does not exist or does not
            // contain Linz.
            Assert.False(File.Exists(customers) && File.ReadAllText(customers).Contains("Linz"));
        }
    }
}

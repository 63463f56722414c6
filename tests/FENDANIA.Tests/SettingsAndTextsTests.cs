/*
 * Checks the English texts of LocalizationManager, including formatting and the marker returned
 * for a missing key. Server texts from a Configuration override the built-in ones until a
 * configuration without texts is applied. Another test requires that every literal GetText key in
 * the source has a text. The last test checks that AppConfiguration is created on first load and
 * that its committed changes load back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FENDANIA.Tests
{
    public class SettingsAndTextsTests
    {
        [Fact]
        public void TextsComeFromTheCsvAndServerTextsOverrideThem()
        {
            var texts = new LocalizationManager();
            texts.SetLanguage("en");

            Assert.Equal("Log in", texts.GetText("LoginAction"));
            // Arguments fill the text's placeholders in order.
            Assert.Equal("Saving Orders…", texts.GetText("SavingFormText", "Orders"));
            Assert.Equal("The server version 2.0 is not supported, 1.X is required.", texts.GetText("ServerVersionMismatched", "2.0", "1.X"));
            // A missing key comes back as ?key?language. The key scan below relies on this marker.
            Assert.Equal("?NoSuchKey?en", texts.GetText("NoSuchKey"));

            new Configuration { Language = "en", Texts = new[] { new UIText { ID = "LoginAction", Text = "Sign in" } } }.UpdateLocalizations(texts);
            Assert.Equal("Sign in", texts.GetText("LoginAction"));
            Assert.Equal("Sign in", texts.GetItems()["LoginAction"]);

            // A configuration without Texts undoes the earlier override.
            new Configuration { Language = "en" }.UpdateLocalizations(texts);
            Assert.Equal("Log in", texts.GetText("LoginAction"));
        }

        [Fact]
        public void EveryKeyTheCodeAsksForHasAText()
        {
            // Goes five levels up from the output folder, for example from
            // tests/FENDANIA.Tests/bin/Debug/net10.0 to the repository root.
            var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppContext.BaseDirectory, "../../../../.."));
            // Only keys written as a string literal in the first argument are found; the regex
            // captures the text between the quotes.
            var keys = System.IO.Directory.GetFiles(root, "*.cs", System.IO.SearchOption.AllDirectories)
                .Where(f => !f.Contains("/tests/") && !f.Contains("/Voice/"))
                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(f), "GetText\\(\\s*\"([^\"]+)\"").Select(m => m.Groups[1].Value))
                .Distinct();
            var texts = new LocalizationManager();
            texts.SetLanguage("en");
            // A key with no text would come back starting with the ? marker.
            Assert.DoesNotContain(keys, k => texts.GetText(k).StartsWith("?"));
        }

        [Fact]
        public async Task ConfigurationIsCreatedOnceAndCommitted()
        {
            FileStorage.Register();

            // The assertions expect empty storage: FirstStart is true and the 7 default
            // connections are present.
            var first = await AppConfiguration.LoadOrDefaultConfiguration();
            Assert.True(first.FirstStart);
            Assert.Equal(7, first.Connections.Count);
            Assert.Equal("https://qi.server.example/demo/cgi-bin/icdisp.exe?act=soap", first.GetCurrentConnection().GetServerUrl());

            first.Connections.Add(new Connection("http://127.0.0.1:5080/demo", "Local", "demo", "demo", false, false));
            // ToList makes ForEach available, and the new Local connection becomes the only
            // current one.
            first.Connections.ToList().ForEach(c => c.IsCurrent = c.Name == "Local");
            first.SessionConfiguration = new Configuration { Version = "1.0", Texts = new UIText[0] };
            first.FirstStart = false;
            await first.Commit();

            // Reloading after Commit must return the stored DeviceId, the cleared flag, the
            // current connection and the session configuration.
            var again = await AppConfiguration.LoadOrDefaultConfiguration();
            Assert.Equal(first.DeviceId, again.DeviceId);
            Assert.False(again.FirstStart);
            Assert.Equal("Local", again.GetCurrentConnection().Name);
            Assert.Equal("1.0", again.SessionConfiguration.Version);
        }
    }
}

using System.IO;
using System.Linq;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Sign-in, settings, side menu, favourites, offline and saved forms of the phone app, worked
    /// through the phone host as a user would.
    /// </summary>
    [Collection("QI server")]
    public class PhoneSessionTests
    {
        readonly QIServerFixture server;

        public PhoneSessionTests(QIServerFixture server)
        {
            this.server = server;
        }

        /// <summary>Adds a connection to the QI replacement in Settings and goes back to the login page.</summary>
        internal static void AddLocalConnection(PhoneHost phone)
        {
            phone.Do("menu");
            phone.Do("tap Settings");
            phone.Do("tap Add connection");
            phone.Do("type Name Local");
            phone.Do($"type \"Server URL\" http://127.0.0.1:{phone.Server.Port}/demo");
            phone.Do("type Order 1");
            Assert.Contains($"- Local | http://127.0.0.1:{phone.Server.Port}/demo", phone.Do("tap OK"));
            phone.Do("menu");
            phone.Do("tap Login");
            phone.Do("pick Connection Local");
        }

        /// <summary>Logs in as demo through a connection of the settings to the QI replacement.</summary>
        internal static void LogInLocally(PhoneHost phone)
        {
            AddLocalConnection(phone);
            phone.Do("type \"User name\" demo");
            phone.Do("type Password demo");
            phone.Do("tap Log in");
        }

        /// <summary>The files of the phone's form cache, of every user and connection.</summary>
        static string[] CachedFiles(PhoneHost phone, string pattern = "*") =>
            Directory.GetDirectories(Path.Combine(phone.Home, "Documents"), "FormCache_*").SelectMany(d => Directory.GetFiles(d, pattern)).ToArray();

        [Fact]
        public void SettingsKeepConnectionsAndTheDebugSwitch()
        {
            using var phone = new PhoneHost(server);
            phone.LogIn();
            phone.Do("tap Customers");
            phone.Do("menu");
            phone.Do("tap Log out");
            Assert.NotEmpty(CachedFiles(phone));
            phone.Do("menu");
            phone.Do("tap Settings");
            Assert.Contains("[x] Debug mode", phone.Do("tap Debug mode"));
            phone.Do("tap Add connection");
            phone.Do("type Name Staging");
            phone.Do("type \"Server URL\" http://127.0.0.1:1/staging");
            Assert.Contains("- Staging | http://127.0.0.1:1/staging", phone.Do("tap OK"));
            phone.Do("tap Staging");
            phone.Do("type Name Staging 2");
            Assert.Contains("- Staging 2 | http://127.0.0.1:1/staging", phone.Do("tap OK"));
            phone.Do("tap Mobile");
            Assert.DoesNotContain("- Mobile |", phone.Do("tap delete"));
            Assert.Contains("[: https://qi.server.example/demo] #disabled", phone.Do("tap Demo"));
            Assert.Contains("\"delete\" is disabled", phone.Do("tap delete"));
            phone.Do("back");
            Assert.StartsWith("== Settings ==", phone.Do("tap Clear cache"));
            Assert.Empty(CachedFiles(phone));
        }

        [Fact]
        public void LoginRefusesWrongPasswordsEmptyUsersAndOtherServerVersionsAndRemembersCredentials()
        {
            string home;
            using (var phone = new PhoneHost(server))
            {
                home = phone.Home;
                AddLocalConnection(phone);
                phone.Do("type \"User name\" demo");
                phone.Do("type Password wrong");
                Assert.Contains("ALERT FENDANIA: Wrong user name or password.", phone.Do("tap Log in"));
                Assert.StartsWith("== Login ==", phone.Do("answer OK"));
                phone.Do("type \"User name\"");
                Assert.Contains("ALERT FENDANIA: Wrong user name or password.", phone.Do("tap Log in"));
                phone.Do("answer OK");
                phone.Do("type \"User name\" legacy");
                phone.Do("type Password legacy");
                Assert.Contains("ALERT FENDANIA: The server version 2.0 is not supported, 1.X is required.", phone.Do("tap Log in"));
                Assert.StartsWith("== Login ==", phone.Do("answer OK"));

                phone.Do("type \"User name\" demo");
                phone.Do("type Password demo");
                Assert.Contains("== Main menu ==", phone.Do("tap Log in"));
            }
            using (var again = new PhoneHost(server, home: home))
            {
                Assert.Contains("== Main menu ==", again.Screen);
                again.Do("menu");
                Assert.Contains("<: Local>", again.Do("tap Log out"));
                Assert.Contains("[: demo]", again.Screen);
            }
        }

        [Fact]
        public void ConnectionIsSwitchedOnTheLoginPage()
        {
            using var phone = new PhoneHost(server);
            Assert.Contains("[: demo]", phone.Screen);
            var switched = phone.Do("pick Connection Company");
            Assert.Contains("<: Company>", switched);
            Assert.Contains("[: user2]", switched);
        }

        [Fact]
        public void ScannedLoginCodeLogsIn()
        {
            using var phone = new PhoneHost(server);
            Assert.Contains("phone asks: scan", phone.Do("tap Scan and log in"));
            Assert.Contains("== Main menu ==", phone.Do($"scan http://demo:demo@127.0.0.1:{server.Port}/demo"));
        }

        [Fact]
        public void SideMenuOpensMainMenuAboutUploadAndLogsOut()
        {
            using var phone = new PhoneHost(server);
            phone.LogIn();
            phone.Do("tap Customers");
            Assert.Contains("- Main menu | Start page", phone.Do("menu"));
            Assert.Contains("== Main menu ==", phone.Do("tap Main menu"));
            phone.Do("menu");
            var upload = phone.Do("tap Upload attachments");
            Assert.Contains("Attachments waiting for upload", upload);
            Assert.Contains("(Upload)", upload);
            phone.Do("menu");
            Assert.Contains("Demo User / Demo Company", phone.Screen);
            Assert.StartsWith("== Login ==", phone.Do("tap Log out"));
            phone.Do("menu");
            var about = phone.Do("tap About");
            Assert.Contains("1.0(1)", about);
            Assert.Contains("[phone] chooser: android.intent.action.SEND type=text/plain {android.intent.extra.SUBJECT=Send log, android.intent.extra.TEXT=", phone.Do("tap Send log"));
        }

        [Fact]
        public void FavouriteIsAddedOpenedKeptAcrossARestartAndRemoved()
        {
            string home;
            using (var phone = new PhoneHost(server))
            {
                home = phone.Home;
                LogInLocally(phone);
                phone.Do("tap Customers");
                phone.Do("tap Edit");
                phone.Do("answer Add to favourites");
                Assert.Contains("# Favourites\n- Customers", phone.Do("menu").Replace("\r", ""));
            }
            using (var again = new PhoneHost(server, home: home))
            {
                again.Do("menu");
                Assert.Contains("== Customers ==", again.Do("tap Customers"));
                again.Do("tap Edit");
                again.Do("answer Remove from favourites");
                Assert.DoesNotContain("# Favourites", again.Do("menu"));
            }
        }

        [Fact]
        public void FormMadeAvailableOfflineOpensFromTheCacheAndSavedFormsAreUploaded()
        {
            using var phone = new PhoneHost(server);
            phone.LogIn();
            phone.Do("tap Customers");
            phone.Do("tap Zeta Textiles");
            phone.Do("tap Edit/actions");
            phone.Do("answer Make available offline");
            Assert.Contains("== Customer ==", phone.Do("answer Yes"));
            phone.Do("menu");
            Assert.Contains("[x] Offline mode", phone.Do("tap Offline mode"));
            phone.Do("tap Main menu");
            phone.Do("tap Customers");
            Assert.Contains("Zeta Textiles", phone.Do("tap Zeta Textiles"));
            phone.Do("tap Edit/edit");
            phone.Do("type Note Written offline");
            Assert.Contains("ALERT Offline mode: Save the form online or keep it on the device?", phone.Do("tap Save"));
            phone.Do("answer Keep on device");
            Assert.Contains("- Customer | Zeta Textiles", phone.Do("menu"));
            Assert.Contains("[: Written offline]", phone.Do("tap Zeta Textiles"));

            phone.Do("menu");
            phone.Do("tap Offline mode");
            Assert.Contains("ALERT FENDANIA: All saved forms were uploaded.", phone.Do("tap Save all"));
            phone.Do("answer OK");
            Assert.DoesNotContain("# Saved forms", phone.Do("menu"));
            phone.Do("tap Main menu");
            phone.Do("tap Customers");
            Assert.Contains("[: Written offline]", phone.Do("tap Zeta Textiles"));
        }

        [Fact]
        public void DebugPageShowsTheFormDumpAndShowAllFormsOpensTheChildForms()
        {
            using var phone = new PhoneHost(server);
            phone.Do("menu");
            phone.Do("tap Settings");
            phone.Do("tap Debug mode");
            phone.Do("menu");
            phone.Do("tap Login");
            phone.LogIn();
            phone.Do("tap Customers");
            phone.Do("tap Edit");
            var debug = phone.Do("answer Debug");
            Assert.Contains("<Form", debug);
            Assert.Contains("[phone] chooser: android.intent.action.SEND type=text/plain {android.intent.extra.SUBJECT=Customers, android.intent.extra.TEXT=<?xml", phone.Do("tap Share"));
            phone.Do("back");
            phone.Do("tap Edit");
            phone.Do("answer Show all forms");
            Assert.Contains("ALERT FENDANIA: All forms were shown.", phone.Do("wait 20"));
            Assert.NotEmpty(CachedFiles(phone, "def_103%2C11241"));
        }

        [Fact]
        public void HelpTabShowsTheDescriptionAndACopiedFormLinkOpensTheForm()
        {
            using var phone = new PhoneHost(server);
            phone.LogIn();
            phone.Do("tap Customers");
            Assert.Contains("All customers. Search by name, city or status; tap a customer to open it.", phone.Do("tap Help"));
            phone.Do("tap Customers");
            phone.Do("tap Delta Logistics");
            phone.Do("tap Edit/actions");
            var copied = phone.Do("answer Copy form link");
            var link = "https://qimobile.fenrivo.cz/form?functionId=102%2C11241&masterId=1004%2C11241";
            Assert.Contains("[phone] clipboard: " + link, copied);
            phone.Do("back");
            phone.Do("back");
            Assert.Contains("Delta Logistics", phone.Do("intent " + link));
        }
    }
}

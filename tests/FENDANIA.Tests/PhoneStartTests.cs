using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The phone app as MainActivity starts it on the phone host.
    /// </summary>
    [Collection("QI server")]
    public class PhoneStartTests
    {
        readonly QIServerFixture server;

        public PhoneStartTests(QIServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AppStartsOnTheLoginPage()
        {
            using var phone = new PhoneHost(server);
            Assert.StartsWith("== Login ==", phone.Screen);
            Assert.Contains("(Log in)", phone.Screen);
            Assert.Contains("(Scan and log in)", phone.Screen);
            Assert.Contains("<: Demo>", phone.Screen);
        }

        [Fact]
        public void FormLinkOfTheIntentOpensAfterLoginAndLaterLinksOpenTheirForms()
        {
            using var phone = new PhoneHost(server, "--intent https://qimobile.fenrivo.cz/form?functionId=102,11241&masterId=1003,11241");
            Assert.StartsWith("== Login ==", phone.Screen);
            Assert.Contains("Gamma Foods", phone.LogIn());
            Assert.Contains("== Customer ==", phone.Screen);

            Assert.Contains("Epsilon Energy", phone.Do("intent https://qimobile.fenrivo.cz/form?functionId=102,11241&masterId=1005,11241"));
            Assert.Contains("== Customers ==", phone.Do("keys https://qimobile.fenrivo.cz/form?functionId=101,11241&masterId="));
            Assert.Contains("Zeta Textiles", phone.Screen);
        }

        [Fact]
        public void ExportedForegroundServiceStartedByThePhoneShowsItsNotification()
        {
            using var phone = new PhoneHost(server);
            var texts = new LocalizationManager();
            Assert.Contains($"[phone] notification 1000 on channel qimobile \"{texts.GetText("AppName")}\": \"{texts.GetText("AppName")}\" / \"{texts.GetText("AboutText")}\", ongoing, tap opens FENDANIA.Android.MainActivity",
                phone.Do("service ForegroundService"));
            Assert.StartsWith("?", phone.Do("service Nothing"));
            Assert.Contains("(Log in)", phone.Do("screen"));
        }
    }
}

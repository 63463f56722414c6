using System;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The renderers the Android head registers, created by the phone host as Android's platform
    /// creates them: their own code sets the stand-in native views, which the screen and the
    /// element tree show.
    /// </summary>
    public class PhoneRendererTests : IDisposable
    {
        readonly QIServerFixture server = new QIServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void RenderersTintTheTileIconsSetTheNumberEntriesAndDrawTheQRCode()
        {
            using var phone = new PhoneHost(server);
            phone.LogIn();
            Assert.Contains("TintImage (0,0 -1x-1) hidden => TintImageRenderer > ImageView tint #FFFFFFFF SrcAtop", phone.Tree());

            phone.Do("tap Customers");
            phone.Do("tap Gamma Foods");
            var detail = phone.Tree();
            Assert.Contains("Entry (0,0 328x40) => CustomEntryRenderer > FormsEditText gravity End, input NumberFlagSigned", detail);
            Assert.Contains("Editor (0,0 274x300) => CustomEditorRenderer > FormsEditText touch listener, text #FF000000", detail);

            Assert.Contains("{barcode QR_CODE: https://demo.example/customer/1003 (bitmap 656x600)}", phone.Do("tap Device"));
            Assert.Contains("BarcodeView (8,24 328x300) => BarcodeRenderer > ImageView bitmap 656x600", phone.Tree());
        }
    }
}

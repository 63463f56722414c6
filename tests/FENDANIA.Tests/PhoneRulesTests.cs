using System.Collections.Generic;
using Xamarin.Forms;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Rules of the phone app's UI library that need no screen.
    /// </summary>
    public class PhoneRulesTests
    {
        [Fact]
        public void SignatureIsStoredRelativeToThePadAndDrawnBackAtItsSize()
        {
            var strokes = new List<List<Point>> { new List<Point> { new Point(150, 50), new Point(300, 100) } };
            var stored = SignatureData.SignaturePadDataToBase64String(strokes, 300, 100);
            var drawn = SignatureData.SignaturePadDataFromBase64String(stored, 600, 200);
            Assert.Equal(new[] { new Point(300, 100), new Point(600, 200) }, drawn[0]);
            Assert.Null(SignatureData.SignaturePadDataFromBase64String("not base64!", 1, 1));
        }

        [Fact]
        public void MBWBlueRowWithAnEmptyValueIsNotFulfilled()
        {
            Assert.Null(MBSRequestList.Parse("B;Pears;")[0].Value);
        }

        [Fact]
        public void TextThatIsNoFormLinkIsNotReadAsOne()
        {
            Assert.Null(AppUriHelper.ParseFormUri("8590000000017"));
            Assert.Null(AppUriHelper.ParseFormUri("https://qimobile.fenrivo.cz/other?functionId=1"));
        }
    }
}

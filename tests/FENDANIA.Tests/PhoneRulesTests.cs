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
        public void SetSwitchesReadAndWriteTheirBitOfTheMask()
        {
            var bit1 = new SetDataContext.SetValueConverter(1);
            Assert.False((bool)bit1.Convert(new SetDataContext.Mask(5, false), typeof(bool), null, null));
            Assert.True((bool)new SetDataContext.SetValueConverter(2).Convert(new SetDataContext.Mask(5, false), typeof(bool), null, null));
            var toggled = (SetDataContext.Mask)bit1.ConvertBack(true, typeof(object), null, null);
            Assert.Equal((2, true), (toggled.Value, toggled.Operation));
        }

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
        public void MBWBlueRequestsRoundTripAndGS1SeparatorsBecomeBars()
        {
            var list = MBSRequestList.Parse("A;Apples;2|B;Pears;");
            Assert.Equal((2.0, (double?)null), (list[0].Value.Value, list[1].Value));
            Assert.Equal("A;Apples;2|B;Pears", list.Serialize());
            Assert.Equal("01|17|10", GS1BarcodeTool.ConvertGS1Barcode("01\u001D17\u001D10"));
        }

        [Fact]
        public void FormLinksCarryFunctionAndMasterId()
        {
            var link = AppUriHelper.GetFormUri("102,11241", "1001,11241", null);
            Assert.Equal("https://qimobile.fenrivo.cz/form?functionId=102%2C11241&masterId=1001%2C11241", link);
            Assert.Equal(("102,11241", "1001,11241"), AppUriHelper.ParseFormUri(link).Value);
            Assert.Equal(("101,11241", (string)null), AppUriHelper.ParseFormUri("https://qimobile.fenrivo.cz/form?functionId=101,11241&masterId=").Value);
            Assert.Null(AppUriHelper.ParseFormUri("8590000000017"));
            Assert.Null(AppUriHelper.ParseFormUri("https://qimobile.fenrivo.cz/other?functionId=1"));
        }
    }
}

/*
 * Runs the phone app's device features end to end through PhoneHost, which takes text commands
 * such as tap, answer, scan or gps and returns the screen or the logged phone action. Each test
 * logs in locally and opens customer record 1003,11241 on a chosen tab. It then works one device
 * feature and reads back the value the server saved by searching the customers table file in the
 * server's state folder. A new server for each test keeps these saved files apart.
 */
using System;
using System.IO;
using System.Text;
using SkiaSharp;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The device jobs of the phone app on the demo customer Gamma Foods, with the phone's camera,
    /// pickers, GPS, NFC and other apps fed by the host's commands; each test on its own QI server.
    /// </summary>
    public class PhoneDeviceTests : IDisposable
    {
        readonly QIServerFixture server = new QIServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>Logs in through a connection of the settings and opens Gamma Foods.</summary>
        PhoneHost OnGamma(string tab = "Device")
        {
            // The customer is reached through the Customers list; the tab defaults to Device, and
            // the photo test uses Detail.
            var phone = new PhoneHost(server);
            PhoneSessionTests.LogInLocally(phone);
            phone.Do("tap Customers");
            phone.Do("tap Gamma Foods");
            phone.Do("tap " + tab);
            return phone;
        }

        /// <summary>
        /// Reads a saved field by text search rather than by XML parsing. It finds the record's
        /// RecID attribute, then the first FieldValue of that name after it, and returns the text
        /// up to the next '&lt;'.
        /// </summary>
        string Stored(string field)
        {
            var table = File.ReadAllText(Path.Combine(server.StateDir, "tables", "customers.xml"));
            int record = table.IndexOf("RecID=\"1003,11241\"", StringComparison.Ordinal);
            string start = $"<FieldValue Name=\"{field}\">";
            // Searching from the record's offset keeps a same-named field of an earlier record
            // from matching.
            int at = table.IndexOf(start, record, StringComparison.Ordinal) + start.Length;
            return table.Substring(at, table.IndexOf('<', at) - at);
        }

        static string TempFile(string name, string text)
        {
            // Each file gets its own temp folder, so the given name is kept without clashing with
            // other files.
            var path = Path.Combine(Directory.CreateTempSubdirectory("device").FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void AttachmentsAreUploadedAfterSaveOrFromTheUploadPage()
        {
            using var phone = OnGamma();
            phone.Do("tap Edit/edit");
            phone.Do("tap Attachment/Attach");
            phone.Do("answer Pick a file");
            phone.Do("file " + TempFile("attachment-order.txt", "order 42"));
            phone.Do("tap Document/Attach");
            phone.Do("answer Pick a file");
            phone.Do("file " + TempFile("contract.txt", "contract text"));
            // The save uploads only the Attachment field's file; the Document file stays on the
            // phone, as the next assert shows.
            phone.Do("tap Save");
            Assert.Equal("order 42", File.ReadAllText(Path.Combine(server.StateDir, "files", Stored("attachment"))));
            Assert.False(File.Exists(Path.Combine(server.StateDir, "files", Stored("document"))));
            phone.Do("tap Edit/edit");
            Assert.Contains("toolbar: (New) (Edit/actions) (Edit/edit)", phone.Do("tap Save"));

            phone.Do("menu");
            Assert.Contains("Attachments waiting for upload\n1\n", phone.Do("tap Upload attachments").Replace("\r", ""));
            var uploaded = phone.Do("tap Upload");
            Assert.Contains(Stored("document") + ": OK", uploaded);
            Assert.Contains("Attachments waiting for upload\n0\n", uploaded.Replace("\r", ""));
            Assert.Equal("contract text", File.ReadAllText(Path.Combine(server.StateDir, "files", Stored("document"))));
        }

        [Fact]
        public void PhotoIsPickedDownsampledRotatedSavedZoomedAndShared()
        {
            var photo = Path.Combine(Directory.CreateTempSubdirectory("device").FullName, "photo.png");
            // A 1600x1200 PNG is the input photo, larger than the stored result.
            using (var bitmap = new SKBitmap(1600, 1200))
            using (var file = File.Create(photo))
            {
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            }
            using var phone = OnGamma("Detail");
            phone.Do("tap Edit/edit");
            phone.Do("tap Original/delete");
            phone.Do("tap gallery_more");
            // Answering Medium makes the phone ask for a photo, which the next command supplies.
            Assert.Contains("phone asks: photo", phone.Do("answer Medium"));
            phone.Do("photo " + photo);
            phone.Do("tap Original/edit");
            phone.Do("tap Rotate");
            phone.Do("tap Save");
            phone.Do("tap Save");
            // The photo field stores the image itself as base64 text.
            var png = Convert.FromBase64String(Stored("photo"));
            using (var saved = SKBitmap.Decode(png))
            {
                // Medium brought the 1600x1200 image down to 1024x768, and the rotation swapped it
                // to 768 wide by 1024 high.
                Assert.Equal((768, 1024), (saved.Width, saved.Height));
            }
            Assert.Contains("{web: image}", phone.Do("tap image"));
            phone.Do("back");
            Assert.Contains("[phone] chooser: android.intent.action.SEND type=image/jpg", phone.Do("tap share"));
        }

        [Fact]
        public void LocationIsFilledFromTheGps()
        {
            using var phone = OnGamma();
            // The GPS fix is fed in before editing, so the location field is already filled when
            // the form opens in edit mode.
            phone.Do("gps 48.2082 16.3738");
            Assert.Contains("48.2082;16.3738", phone.Do("tap Edit/edit"));
            phone.Do("tap Save");
            Assert.Equal("48.2082;16.3738", Stored("location"));
        }

        [Fact]
        public void BarcodesAreScannedIntoFieldsAndFormLinksOpenFromTheSideMenu()
        {
            using var phone = OnGamma();
            phone.Do("tap Edit/edit");
            Assert.Contains("[phone] permission Camera granted", phone.Do("tap barcode"));
            Assert.Contains("[: 0104012345678901|10ABC]", phone.Do("scan 0104012345678901\u001d10ABC"));
            phone.Do("tap barcode");
            Assert.Contains("[: 0104012345678901|10ABC]", phone.Do("back"));
            phone.Do("tap Scan");
            phone.Do("scan 8590000000999");
            phone.Do("tap Scan");
            // Backing out after the second Scan tap does not clear the field, so the earlier scan
            // is what gets saved.
            phone.Do("back");
            phone.Do("tap Save");
            Assert.Equal("8590000000999", Stored("scan"));

            phone.Do("menu");
            var scanner = phone.Do("tap Scan code");
            // Camera permission was granted earlier in this test, so the side-menu scanner does
            // not ask again.
            Assert.DoesNotContain("permission", scanner);
            // Scanning a form link opens that function's form on master record 1001,11241, which
            // is a different customer.
            var opened = phone.Do("scan https://qimobile.fenrivo.cz/form?functionId=102,11241&masterId=1001,11241");
            Assert.Contains("== Customer ==", opened);
            Assert.Contains("[: Alpha Trading]", opened);
        }

        [Fact]
        public void TextFieldButtonsReachThePhonesApps()
        {
            using var phone = OnGamma();
            // Each button hands the field's value to another app; the asserts match the intents
            // the host logs.
            Assert.Contains("[phone] start activity android.intent.action.SEND type=message/rfc822 {android.intent.extra.EMAIL=[office@gamma.example]}", phone.Do("tap mail"));
            phone.Do("tap phone");
            Assert.Contains("[phone] start activity android.intent.action.VIEW data=tel:+420 600 100 003", phone.Do("answer Call"));
            phone.Do("tap contact");
            Assert.Contains("[phone] start activity android.intent.action.VIEW data=sms:+420 700 200 003", phone.Do("answer Send SMS"));
            Assert.Contains("[phone] open http://www.gamma.example/", phone.Do("tap web"));
            Assert.Contains("[phone] start activity android.intent.action.VIEW data=geo:0,0?q=Vienna%2C%20Main%20street%203", phone.Do("tap map"));
            Assert.Contains("[phone] start activity android.intent.action.INSERT type=vnd.android.cursor.dir/contact {name=Gamma office, phone=+420 600 100 003, email=office@gamma.example}", phone.Do("tap Import"));
            var calendar = phone.Do("tap Import to calendar");
            Assert.Contains("android.intent.action.EDIT type=vnd.android.cursor.item/event", calendar);
            // The expected begin time is built from a local DateTime, so the check holds in any
            // time zone the host runs in.
            Assert.Contains($"beginTime={new DateTimeOffset(new DateTime(2027, 1, 13, 9, 0, 0)).ToUnixTimeMilliseconds()}, endTime=", calendar);
            Assert.Contains("title=Visit Gamma Foods", calendar);
            phone.Do("tap Edit/edit");
            // After a new address is typed, the map intent uses the edited value, not the saved
            // one.
            phone.Do("type Address 12");
            Assert.Contains("data=geo:0,0?q=12", phone.Do("tap map"));
        }

        [Fact]
        public void NfcTagIsWrittenAndReadBack()
        {
            using var phone = OnGamma();
            phone.Do("tap Edit/edit");
            Assert.Contains("phone asks: nfc", phone.Do("tap nfcwrite"));
            // Writing to a blank tag stores the record's tag value, and reading that tag back
            // shows the value in the field.
            phone.Do("nfc blank tag");
            phone.Do("tap nfcread");
            Assert.Contains("[: TAG-GAM03]\n(nfcread)", phone.Do("nfc blank tag").Replace("\r", ""));
            phone.Do("tap nfcread");
            // Reading a tag whose content is 'shop tag' replaces the value, and that value is what
            // gets saved.
            phone.Do("nfc shop tag");
            phone.Do("tap Save");
            Assert.Equal("shop tag", Stored("nfc"));
        }

        [Fact]
        public void SignatureIsDrawnStoredAndShown()
        {
            using var phone = OnGamma();
            phone.Do("tap Edit/edit");
            phone.Do("tap Sign");
            // Strokes are separated by ';' and points by spaces, which gives two strokes of three
            // and two points.
            Assert.Contains("{signature: 2 strokes}", phone.Do("type signature 10,10 50,50 90,10;20,80 80,80"));
            Assert.Contains("{signature: 2 strokes} #disabled", phone.Do("tap OK"));
            phone.Do("tap Save");
            var strokes = Encoding.UTF8.GetString(Convert.FromBase64String(Stored("signature")));
            Assert.StartsWith("[[{\"X\":", strokes);
            // The five X keys in the stored JSON match the five points drawn.
            Assert.Equal(5, strokes.Split("\"X\"").Length - 1);
        }

        [Fact]
        public void FileIsDownloadedAndPrinted()
        {
            using var phone = OnGamma();
            var downloaded = Path.Combine(phone.Home, "Documents", "Downloads", "pricelist.txt");
            // The download writes into the phone's Documents/Downloads folder and opens the file
            // from there.
            Assert.Contains("[phone] open file://" + downloaded, phone.Do("tap Download file"));
            // The downloaded copy must match the text of the server's shipped pricelist file.
            Assert.Equal(File.ReadAllText(Path.Combine(QIServerFixture.RepositoryRoot, "stubs", "QIServer", "data", "files", "pricelist.txt")), File.ReadAllText(downloaded));
            Assert.Contains("[phone] chooser: \"pricelist.txt\" android.intent.action.SEND type=text/plain", phone.Do("tap Print file"));
        }

        [Fact]
        public void PaymentRequestGoesToTheTerminalAndItsRefusalIsSaved()
        {
            using var phone = OnGamma();
            Assert.Contains("(Pay) #disabled", phone.Screen);
            phone.Do("tap Prepare payment");
            // The prepared request is stored in the payment field as pipe-separated parts that
            // start with the record id and the server's address and port.
            Assert.StartsWith($"REQUEST|1003,11241|127.0.0.1|{server.Port}|nexo|nexo|", Stored("payment"));
            phone.Do("tap Pay");
            var response = Stored("payment").Split('|');
            // The terminal's answer replaces the request: RESPONSE, the record id, 200, then a
            // base64 body whose text contains Refusal.
            Assert.Equal(new[] { "RESPONSE", "1003,11241", "200" }, response[..3]);
            Assert.Contains("Refusal", Encoding.UTF8.GetString(Convert.FromBase64String(response[3])));
        }

        [Fact]
        public void MbwBlueValuesAreReadAndCounted()
        {
            using var phone = OnGamma();
            phone.Do("tap Edit/edit");
            // The read request lists the wanted values as index;name pairs joined by '|'.
            Assert.Contains("phone asks: result – cz.mbw.blue.action.READ {android.intent.extra.TEXT=1;weight|2;height}", phone.Do("tap Read MBW Blue"));
            // The answer gives each pair a value, and two of two filled yields the count message.
            Assert.Contains("Fulfilled 2 of 2.", phone.Do("result 1;weight;72.4|2;height;180"));
            phone.Do("tap Save");
            Assert.Equal("1;weight;72.4|2;height;180", Stored("mbw"));
        }
    }
}

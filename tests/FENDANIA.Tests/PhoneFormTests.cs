using System;
using System.IO;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Forms, lists, records and functions of the phone app, worked through the phone host, each
    /// test on its own QI server as the tests change its data.
    /// </summary>
    public class PhoneFormTests : IDisposable
    {
        readonly QIServerFixture server = new QIServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

        PhoneHost LoggedIn()
        {
            var phone = new PhoneHost(server);
            phone.LogIn();
            return phone;
        }

        static string StoredRecord(PhoneHost phone, string recId)
        {
            var table = File.ReadAllText(Path.Combine(phone.Server.StateDir, "tables", "customers.xml"));
            int start = table.IndexOf($"RecID=\"{recId}\"", StringComparison.Ordinal);
            return table.Substring(start, table.IndexOf("</Record>", start, StringComparison.Ordinal) - start);
        }

        [Fact]
        public void FormsOpenAsTabsOrAsOnePageWithTheRecordOnTop()
        {
            using var phone = LoggedIn();
            Assert.Contains("tabs: *Customers* | Help", phone.Do("tap Customers"));
            var customer = phone.Do("tap Delta Logistics");
            Assert.Contains("== Customer ==", customer);
            Assert.Contains("tabs: *Detail* | Device | Contacts | Help\nDelta Logistics\nClosed\n", customer.Replace("\r", ""));
            phone.Do("back");
            phone.Do("back");
            var cards = phone.Do("tap Customer cards");
            Assert.Contains("== Customer cards ==", cards);
            Assert.DoesNotContain("tabs:", cards);
        }

        [Fact]
        public void ListsFormatTheirColumnsAndSearchLocallyOnTheServerAndByScan()
        {
            using var phone = LoggedIn();
            var list = phone.Do("tap Customers");
            Assert.Contains("Records: 6", list);
            Assert.Contains("- Delta Logistics | Bratislava | Closed | 4/15/2002", list);
            Assert.Contains("- Gamma Foods | Vienna | Active | 3/15/1999", phone.Do("type search vienna"));
            Assert.DoesNotContain("Alpha", phone.Screen);
            phone.Do("tap barcode");
            Assert.Contains("- Zeta Textiles | Ostrava | New | 6/15/2008", phone.Do("scan Zeta"));
            Assert.Contains("== Customer ==", phone.Do("tap Zeta Textiles"));
            phone.Do("back");
            phone.Do("back");

            var products = phone.Do("tap Products");
            Assert.Contains("25 records match. Search to narrow the list, in:", products);
            Assert.Contains("- Bolt 10 | P-001 | 0.50 | 0", phone.Do("type search bolt"));
            Assert.Contains("Records: 1", phone.Screen);
        }

        [Fact]
        public void RecordsAreSavedDeletedPagedAndUnsavedChangesAskFirst()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            phone.Do("tap Beta Systems");
            phone.Do("tap Edit/edit");
            phone.Do("type City Olomouc");
            Assert.Contains("[: Olomouc] #disabled", phone.Do("tap Save"));
            Assert.Contains("<FieldValue Name=\"city\">Olomouc</FieldValue>", StoredRecord(phone, "1002,11241"));

            phone.Do("tap Edit/edit");
            phone.Do("type City Brno");
            Assert.Contains("ALERT FENDANIA: The form has unsaved changes. [Back] [Discard]", phone.Do("back"));
            Assert.Contains("[: Brno]", phone.Do("answer Back"));
            phone.Do("back");
            phone.Do("answer Discard");
            Assert.Contains("- Beta Systems | Olomouc |", phone.Screen);

            phone.Do("tap Epsilon Energy");
            phone.Do("tap Edit/actions");
            Assert.DoesNotContain("Epsilon Energy", phone.Do("answer Delete"));
            Assert.DoesNotContain("RecID=\"1005,11241\"", File.ReadAllText(Path.Combine(server.StateDir, "tables", "customers.xml")));
            phone.Do("back");

            phone.Do("tap Customer cards");
            var saved = phone.Do("tap Save");
            Assert.Contains("(Next)", saved);
            Assert.Contains("[: Beta Systems]", phone.Do("tap Next"));
            Assert.Contains("[: Alpha Trading]", phone.Do("tap Previous"));
        }

        [Fact]
        public void SaveRefusesEmptyRequiredFieldsAndTextInNumberFields()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            phone.Do("tap Alpha Trading");
            phone.Do("tap Edit/edit");
            phone.Do("type Name");
            phone.Do("type Employees many");
            phone.Do("type \"Unit price\" cheap");
            var refused = phone.Do("tap Save");
            Assert.Contains("Name is required.", refused);
            Assert.Contains("Employees: enter a whole number.", refused);
            Assert.Contains("Unit price: enter a number.", refused);
            Assert.Contains("(Save)", phone.Do("answer OK"));
        }

        [Fact]
        public void EveryFieldKindIsShownEditedAndSaved()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            var detail = phone.Do("tap Gamma Foods");
            Assert.Contains("<Status: Active> #disabled", detail);
            Assert.Contains("[x] VIP #disabled", detail);
            Assert.Contains("<1999-03-15> #disabled", detail);
            Assert.Matches(@"\n\d+\.\d\d:\d\d:\d\d\r?\n", detail);
            Assert.Contains("[phone] clipboard: Regular customer.", phone.Do("tap copy"));

            phone.Do("tap Edit/edit");
            phone.Do("tap Active");
            phone.Do("pick Status Closed");
            phone.Do("tap High");
            phone.Do("tap Supplier");
            phone.Do("type Note Line one\\nLine two");
            phone.Do("pick Founded 2000-02-29");
            phone.Do("pick \"Opens at\" 09:45");
            phone.Do("pick \"Last visit\" 2026-12-01");
            phone.Do("pick \"Last visit\" 14:15");
            phone.Do("tap Save");
            var stored = StoredRecord(phone, "1003,11241");
            Assert.Contains("<FieldValue Name=\"active\">0</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"status\">2</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"priority\">H</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"tags\">5</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"founded\">2000-02-29</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"opens\">09:45:00</FieldValue>", stored);
            Assert.Contains("<FieldValue Name=\"lastvisit\">2026-12-01T14:15:00</FieldValue>", stored);
            Assert.Contains("Line one\nLine two", stored);
            Assert.Contains($"<FieldValue Name=\"stamp\">{DateTime.Now:yyyy-MM-dd}", stored);

            var device = phone.Do("tap Device");
            Assert.Contains("{barcode QR_CODE: https://demo.example/customer/1003 (bitmap 656x600)}", device);
            Assert.Contains("/demo/cgi-bin/icdisp.exe?act=html&page=info&cid=", device);
        }

        [Fact]
        public void LookupWritesTheChosenRowAndASingleRowIsChosenAtOnce()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            phone.Do("tap Zeta Textiles");
            phone.Do("tap Edit/edit");
            var list = phone.Do("tap more");
            Assert.Contains("== Countries ==", list);
            var filled = phone.Do("tap Hungary");
            Assert.Contains("[: Hungary] #disabled", filled);
            Assert.Contains("[: HU] #disabled", filled);
            Assert.Contains("[: CZK] #disabled", phone.Do("tap Currency/more"));
            phone.Do("tap Save");
            Assert.Contains("<FieldValue Name=\"countrycode\">HU</FieldValue>", StoredRecord(phone, "1006,11241"));
        }

        [Fact]
        public void FunctionsOpenLinkedFormsRunMacrosAndGoBack()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            phone.Do("tap Alpha Trading");
            var closed = phone.Do("tap Close customer");
            Assert.Contains("Alpha Trading\nClosed\n", closed.Replace("\r", ""));
            Assert.Contains($"\n{DateTime.Today:M/d/yyyy}\n", closed.Replace("\r", ""));

            var contact = phone.Do("tap Add contact");
            Assert.Contains("== New contact ==", contact);
            Assert.Contains("(Save)", contact);
            Assert.Contains($"<{DateTime.Today:yyyy-MM-dd}>", contact);
            phone.Do("type Name Ivana Web");
            phone.Do("tap Save and add another");
            Assert.Contains("[: ]", phone.Screen);
            phone.Do("type Name Oto Web");
            Assert.Contains("== Customer ==", phone.Do("tap Save and back"));
            phone.Do("tap Add contact");
            phone.Do("back");
            Assert.Contains("== Customers ==", phone.Do("tap Back"));
            phone.Do("tap Alpha Trading");
            var contacts = phone.Do("tap Contacts");
            Assert.Contains("Records: 4", contacts);
            Assert.Contains("- Ivana Web", contacts);
            Assert.Contains("- Oto Web", contacts);
        }

        [Fact]
        public void ListRowsAreEditedAndInsertedInline()
        {
            using var phone = LoggedIn();
            phone.Do("tap Customers");
            phone.Do("tap Delta Logistics");
            phone.Do("tap Contacts");
            phone.Do("tap New");
            phone.Do("type Name Inline Person");
            phone.Do("type Phone +421 900 000 000");
            phone.Do("tap Save");
            phone.Do("back");
            var contacts = phone.Do("tap Contacts");
            Assert.Contains("- Inline Person | +421 900 000 000", contacts);
            phone.Do("tap Inline Person");
            phone.Do("tap Edit/edit");
            phone.Do("type Phone +421 911 111 111");
            phone.Do("tap Save");
            phone.Do("back");
            Assert.Contains("- Inline Person | +421 911 111 111", phone.Do("tap Contacts"));
        }
    }
}

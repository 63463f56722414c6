/*
 * Drives the QISession client end to end against the QI server process of QIServerFixture. It
 * covers login and logout, forms with definition, data and filters, saving inserts, updates and
 * deletes, server functions and lookups, attachment upload, and the registration, password and NIA
 * calls. Each test builds its own session through Session(). That method registers FileStorage and
 * a fixed ISystemInfoService in ServiceLocator, then creates and initialises a QISession and
 * points it at the fixture's SOAP address. LoggedIn() adds the demo login on top. All tests share
 * one server process and state folder, so data saved by one test stays saved for the others.
 */
using System.Linq;
using System.Threading.Tasks;
using CorePCL;
using FENDANIA.DataModel;
using Xunit;
using Record = FENDANIA.DataModel.Record;

namespace FENDANIA.Tests
{
    /// <summary>
    /// QISession's calls against the QI server replacement.
    /// </summary>
    [Collection("QI server")]
    public class QISessionTests
    {
        /// <summary>
        /// The collection fixture that xUnit passes in. Its SoapUrl and StateDir are used by the
        /// tests.
        /// </summary>
        readonly QIServerFixture server;

        public QISessionTests(QIServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Fixed ISystemInfoService answers: the version is "test", and keeping the screen on does
        /// nothing.
        /// </summary>
        internal class SystemInfo : ISystemInfoService
        {
            public string Version => "test";

            public void SetKeepScreenOn(bool enabled)
            {
            }
        }

        async Task<QISession> Session()
        {
            // Both registrations are made before the QISession is constructed, and they are
            // repeated for every test.
            FileStorage.Register();
            ServiceLocator.Instance.Register<ISystemInfoService>(new SystemInfo());
            var session = new QISession();
            // SetUrl comes after the awaited InitConfiguration, so the session ends up addressed
            // to this fixture's server.
            await session.InitConfiguration();
            session.SetUrl(server.SoapUrl);
            return session;
        }

        async Task<QISession> LoggedIn()
        {
            var session = await Session();
            // A failed demo login stops the calling test here, before any form call is made.
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.LoginAsync("demo", "demo", null, null)).Status);
            return session;
        }

        /// <summary>
        /// Returns the first dataset in the form's DataModule.Datasets whose DSPFID matches.
        /// </summary>
        static Dataset Dataset(Form form, string dspfid) => form.DataModule.Datasets.Find(d => d.DSPFID == dspfid);

        [Fact]
        public async Task LoginLoadsTheUsersConfigurationAndLogoutEndsTheTicket()
        {
            var session = await Session();
            // A wrong password and an unknown user both come back as InvalidCredentials and leave
            // the session logged out.
            Assert.Equal(QISession.ResultStatusEnum.InvalidCredentials, (await session.LoginAsync("demo", "wrong", null, null)).Status);
            Assert.Equal(QISession.ResultStatusEnum.InvalidCredentials, (await session.LoginAsync("nobody", "demo", null, null)).Status);
            Assert.False(session.IsLogged);

            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.LoginAsync("demo", "demo", null, null)).Status);
            Assert.True(session.IsLogged);
            // After the demo login the session configuration comes from the server: a 1.x version,
            // the main menu id, the server's texts reachable through LocalizationManager, and the
            // AI flag.
            Assert.StartsWith("1.", session.Configuration.SessionConfiguration.Version);
            Assert.Equal("100,11241", session.Configuration.SessionConfiguration.MainMenuID);
            Assert.Equal("QI demo application on the QI server replacement.", session.LocalizationManager.GetText("AboutText"));
            Assert.True(session.Configuration.SessionConfiguration.IsAIEnabled);

            // The ticket is kept so it can be put back after logout. LogoutAsync(false) keeps the
            // user name in the configuration.
            var ticket = session.Configuration.SessionTicket;
            await session.LogoutAsync(false);
            Assert.Equal("demo", session.Configuration.SessionUserName);
            session.Configuration.SessionTicket = ticket;
            // Sending the ended ticket must be refused with TicketExpired, which shows the server
            // dropped it on logout.
            Assert.Equal(QISession.ResultStatusEnum.TicketExpired, (await session.GetFormAsync("100,11241", null, true, false)).Status);

            // LoginAsync(null) logs in again with no password argument, and the new ticket opens
            // the form.
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.LoginAsync(null)).Status);
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.GetFormAsync("100,11241", null, true, false)).Status);
        }

        [Fact]
        public async Task FormsComeWithDefinitionOrDataForTheMasterIdAndFilters()
        {
            var session = await LoggedIn();
            // The two flags choose what comes back. (true, false) gives the design with no data
            // records; (false, true) gives the records with Design null. Both carry the same
            // TimeStamp.
            var definition = (await session.GetFormAsync("102,11241", "1001,11241", true, false)).Form;
            Assert.Equal("Customer", definition.Caption);
            Assert.Equal(4, definition.Design.Containers.Count);
            Assert.Empty(Dataset(definition, "202,11241").Records);
            // The third container holds a Memo whose Action is QIMobile.SignaturePad.
            Assert.Contains(definition.Design.Containers[2].Items, i => i is Memo && i.Action == "QIMobile.SignaturePad");

            var data = (await session.GetFormAsync("102,11241", "1001,11241", false, true)).Form;
            Assert.Null(data.Design);
            Assert.Equal(definition.TimeStamp, data.TimeStamp);
            Assert.Equal("Alpha Trading", Assert.Single(Dataset(data, "202,11241").Records).GetFieldValue("name"));
            // The detail dataset 203 holds two contact rows for master 1001.
            Assert.Equal(2, Dataset(data, "203,11241").Records.Count);

            // Trailing arguments are filters of the form DSPFID=text. The text act yields these
            // three customers, in this order.
            var list = (await session.GetFormAsync("101,11241", null, false, true, "201,11241=act")).Form;
            Assert.Equal(new[] { "Alpha Trading", "Gamma Foods", "Epsilon Energy" }, Dataset(list, "201,11241").Records.Select(r => r.GetFieldValue("name")));
            // Two filters on the same dataset narrow the result together, down to the one record
            // that matches both.
            var filtered = (await session.GetFormAsync("101,11241", null, false, true, "201,11241=prague", "201,11241=active")).Form;
            Assert.Equal("Alpha Trading", Assert.Single(Dataset(filtered, "201,11241").Records).GetFieldValue("name"));

            // Without a filter, dataset 205 reports a RecordCount of 25 but sends no records. With
            // a filter, only the matching rows come back, here exactly one.
            var tooMany = Dataset((await session.GetFormAsync("105,11241", null, false, true)).Form, "205,11241");
            Assert.Equal(25, tooMany.RecordCount);
            Assert.Empty(tooMany.Records);
            Assert.Equal("Bolt 10", Assert.Single(Dataset((await session.GetFormAsync("105,11241", null, false, true, "205,11241=bolt")).Form, "205,11241").Records).GetFieldValue("name"));

            // An unknown form id yields the SoapError status rather than an exception.
            Assert.Equal(QISession.ResultStatusEnum.SoapError, (await session.GetFormAsync("999,1", null, true, true)).Status);
        }

        [Fact]
        public async Task SaveInsertsUpdatesAndDeletes()
        {
            var session = await LoggedIn();
            // The definition is loaded first and the data merged into it, giving one form with
            // both design and records.
            var form = (await session.GetFormAsync("102,11241", "1002,11241", true, false)).Form;
            FormHelper.MergeDataModules(form.DataModule, (await session.GetFormAsync("102,11241", "1002,11241", false, true)).Form.DataModule);
            var customer = Dataset(form, "202,11241");
            var contacts = Dataset(form, "203,11241");
            // The CurrencyManager is loaded with the master dataset 202 and then passed to
            // InsertRecord. The reloaded contact carries the master's id 1002,11241 in its
            // customer field.
            var cm = new Utils.CurrencyManager();
            cm.LoadDataModule(form.DataModule, "202,11241");

            // One save carries three kinds of change: an update on the master, a new contact, and
            // an existing contact marked Delete.
            customer.Records[0].SetFieldValue(customer.Header.FieldDefs.Find(f => f.Name == "note"), "Updated note");
            var added = FormHelper.InsertRecord(cm, contacts);
            added.SetFieldValue(contacts.Header.FieldDefs[0], "New Person");
            contacts.Records[0].Event = Record.RecordEventEnum.Delete;

            var saved = await session.SetDataAsync(form);
            Assert.Equal(QISession.ResultStatusEnum.OK, saved.Status);
            // Merging the reply with true and then committing brings server-assigned values, such
            // as the new record's RecID, into the local records.
            FormHelper.MergeDataModules(form.DataModule, saved.Form.DataModule, true);
            FormHelper.CommitDataModule(form.DataModule);
            Assert.False(string.IsNullOrEmpty(added.RecID));

            var reloaded = (await session.GetFormAsync("102,11241", "1002,11241", false, true)).Form;
            Assert.Equal("Updated note", Dataset(reloaded, "202,11241").Records[0].GetFieldValue("note"));
            var names = Dataset(reloaded, "203,11241").Records.Select(r => r.GetFieldValue("name")).ToList();
            // Only the inserted contact remains, so the contact marked Delete was removed on the
            // server.
            Assert.Equal(new[] { "New Person" }, names);
            Assert.Equal("1002,11241", Dataset(reloaded, "203,11241").Records[0].GetFieldValue("customer"));
        }

        [Fact]
        public async Task SaveRecalculatesFormulasAndRefusesAnEmptyRequiredField()
        {
            var session = await LoggedIn();
            var form = (await session.GetFormAsync("102,11241", "1002,11241", true, true)).Form;
            var dataset = Dataset(form, "202,11241");
            var record = dataset.Records[0];
            // Only price and quantity are sent; the server computes total itself, 3.25 × 7 =
            // 22.75.
            record.SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "price"), "3.25");
            record.SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "quantity"), "7");
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.SetDataAsync(form)).Status);
            FormHelper.CommitDataModule(form.DataModule);

            // An empty required name makes the whole save fail with SoapError. The message carries
            // the field's caption and its name.
            record.SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "name"), "");
            var refused = await session.SetDataAsync(form);
            Assert.Equal(QISession.ResultStatusEnum.SoapError, refused.Status);
            Assert.Contains("Name (name) is required", refused.Exception.Message);

            // The reload shows the first save's total and the old name, so the refused save stored
            // nothing.
            var stored = Dataset((await session.GetFormAsync("102,11241", "1002,11241", false, true)).Form, "202,11241").Records[0];
            Assert.Equal(("22.75", "Beta Systems"), (stored.GetFieldValue("total"), stored.GetFieldValue("name")));
        }

        [Fact]
        public async Task FunctionsFieldChangesAndLookupsWorkOnTheRecord()
        {
            var session = await LoggedIn();
            var form = (await session.GetFormAsync("102,11241", "1004,11241", true, true)).Form;
            var dataset = Dataset(form, "202,11241");
            var record = dataset.Records[0];

            // Function 150 runs on record 1004 on the server. Its reply sets status to 2 and
            // closed to today's date.
            var executed = await session.ExecuteFunctionAsync("150,11241", form, "202,11241", record);
            Assert.Equal(QISession.ResultStatusEnum.OK, executed.Status);
            // MergeDataModules returns true here, and merging the reply with true leaves the form
            // unchanged in FormHelper's view.
            Assert.True(FormHelper.MergeDataModules(form.DataModule, executed.Form.DataModule, true));
            Assert.Equal("2", record.GetFieldValue("status"));
            Assert.Equal(System.DateTime.Today.ToString("yyyy-MM-dd"), record.GetFieldValue("closed"));
            Assert.False(FormHelper.IsChanged(form));

            // The lookup for the country field returns selection form 110, holding only the row
            // that matches the filter slov.
            var list = await session.GetSelectFunctionAsync("202,11241", "country", form, record, "210,11241=slov");
            var countries = Dataset(list.Form, "210,11241");
            Assert.Equal("110,11241", list.Form.PFID);
            var chosen = Assert.Single(countries.Records);
            // The selection form's definition is fetched separately and the lookup's data merged
            // into it, so ExecuteSelectFunctionAsync gets a full selection form.
            var selection = (await session.GetFormAsync(list.Form.PFID, null, true, false)).Form;
            FormHelper.MergeDataModules(selection.DataModule, list.Form.DataModule);

            // Choosing the row copies country and countrycode into the record. Unlike the function
            // result, this counts as a change.
            var filled = await session.ExecuteSelectFunctionAsync("202,11241", "country", form, selection, "210,11241", chosen, record);
            FormHelper.MergeDataModules(form.DataModule, filled.Form.DataModule, true);
            Assert.Equal("Slovakia", record.GetFieldValue("country"));
            Assert.Equal("SK", record.GetFieldValue("countrycode"));
            Assert.True(FormHelper.IsChanged(form));

            record.SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "quantity"), "4");
            // The changed quantity goes to the server, which returns a recomputed total in its own
            // reply form. That reply is not merged into the local record.
            var changed = await session.ProcessFieldChangeAsync("202,11241", "quantity", form, "202,11241", record);
            Assert.Equal("58", Dataset(changed.Form, "202,11241").Records[0].GetFieldValue("total"));
        }

        [Fact]
        public async Task AttachmentOfASavedFieldIsUploadedInChecksummedParts()
        {
            var session = await LoggedIn();
            // 4096 × 1024 + 1000 = 4,195,304 bytes, which is 1000 bytes beyond the size the loop
            // below treats as whole parts. Seed 7 gives the same bytes on every run.
            var content = new byte[4096 * 1024 + 1000];
            new System.Random(7).NextBytes(content);
            // AddAttachment hands back the key that is then stored in the record's attachment
            // field.
            var key = await session.AttachmentManager.AddAttachment(new System.IO.MemoryStream(content), "/photos/site.jpg");

            var form = (await session.GetFormAsync("102,11241", "1003,11241", true, true)).Form;
            var dataset = Dataset(form, "202,11241");
            dataset.Records[0].SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "attachment"), key);
            // The key is saved into the field before UploadAttachment is called.
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.SetDataAsync(form)).Status);

            Assert.True(await session.AttachmentManager.UploadAttachment(key));
            // The server keeps the upload under files/<key> in its state folder, and the bytes
            // must match exactly.
            Assert.Equal(content, System.IO.File.ReadAllBytes(System.IO.Path.Combine(server.StateDir, "files", key)));
            // An unknown key gives false instead of throwing.
            Assert.False(await session.AttachmentManager.UploadAttachment("unknown$$1$$.jpg"));

            // A file of whole parts, or an empty one, still ends with the hash, and a quote in the name is searched as text.
            foreach (var size in new[] { 4096 * 1024, 0 })
            {
                // The file name contains an apostrophe and still goes through key, save and
                // upload.
                var other = await session.AttachmentManager.AddAttachment(new System.IO.MemoryStream(new byte[size]), "/scans/Lee's page.pdf");
                dataset.Records[0].SetFieldValue(dataset.Header.FieldDefs.Find(f => f.Name == "attachment"), other);
                Assert.Equal(QISession.ResultStatusEnum.OK, (await session.SetDataAsync(form)).Status);
                Assert.True(await session.AttachmentManager.UploadAttachment(other));
                Assert.Equal(size, new System.IO.FileInfo(System.IO.Path.Combine(server.StateDir, "files", other)).Length);
                // After a successful upload, the same key uploads no more and returns false.
                Assert.False(await session.AttachmentManager.UploadAttachment(other));
            }
        }

        [Fact]
        public async Task RegistrationPasswordAndNiaCallsAnswerFromTheUsers()
        {
            var session = await Session();
            // Registration runs through the service account on a session that is not logged in.
            var registered = await session.LoginRegistrationRequest("service", "service", "F", "Eva", "Nova", "eva", "eva1", "+420", "eva@demo.example", "Demo", "C-9");
            Assert.Equal((1, "The account was created."), (registered.NewAccount, registered.Message));
            // Registering the login eva a second time gives NewAccount 0.
            Assert.Equal(0, (await session.LoginRegistrationRequest("service", "service", "F", "Eva", "Nova", "eva", "x", null, null, null, null)).NewAccount);
            // The demo account is not accepted for the registration call.
            Assert.Equal(QISession.ResultStatusEnum.InvalidCredentials, (await session.LoginRegistrationRequest("demo", "demo", null, null, null, "x", "x", null, null, null, null)).Status);

            Assert.Equal(1, (await session.LoginPasswordCheckRequest("service", "service", "eva@demo.example")).Result);
            // The new password for eva is the one that works at the next login.
            Assert.Equal(1, (await session.LoginPasswordNewRequest("service", "service", "eva", "eva2")).Result);
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.LoginAsync("eva", "eva2", null, null)).Status);
            // Recovery needs the contract given at registration: C-1 fails and C-9 succeeds.
            // Afterwards eva2 no longer logs in.
            Assert.Equal(0, (await session.LoginPasswordRecoveryRequest("service", "service", "eva@demo.example", "C-1")).Result);
            Assert.Equal(1, (await session.LoginPasswordRecoveryRequest("service", "service", "eva@demo.example", "C-9")).Result);
            Assert.Equal(QISession.ResultStatusEnum.InvalidCredentials, (await session.LoginAsync("eva", "eva2", null, null)).Status);

            // A known NIA identifier maps to the demo account's login and password; an unknown one
            // gives InvalidCredentials.
            var nia = await session.LoginNiaAsync("service", "service", "WF", "NIA-DEMO-0001", "<token/>");
            Assert.Equal(("demo", "demo"), (nia.Login, nia.Password));
            Assert.Equal(QISession.ResultStatusEnum.InvalidCredentials, (await session.LoginNiaAsync("service", "service", "WF", "NIA-NOBODY", "<token/>")).Status);
        }
    }
}

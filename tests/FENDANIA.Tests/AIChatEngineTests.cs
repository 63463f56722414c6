/*
 * Drives the chat engine against a running QI server. Each test logs in as demo through a real
 * QISession, sends one plain-language request, and checks both the engine's reply and the
 * customers table file that the server writes to its state folder. The nested Platform records the
 * write confirmation it is asked and answers with a fixed value. This shows that an update reaches
 * the server only after a yes, and that a field the area does not allow is refused before any
 * question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CorePCL;
using FENDANIA.Services;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// AIChatEngine's writes through a platform that asks the user, against the QI replacement and
    /// its model stand-in.
    /// </summary>
    public class AIChatEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own server, which
        /// Dispose shuts down.
        /// </summary>
        readonly QIServerFixture server = new QIServerFixture();

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>A platform whose user answers every write confirmation the same way.</summary>
        class Platform : IAIPlatformBridge
        {
            /// <summary>
            /// The answer to every confirmation; it stays false until a test sets it.
            /// </summary>
            public bool Confirms;

            /// <summary>
            /// The last request shown to the user; it stays null when the engine never asks.
            /// </summary>
            public WriteConfirmationRequest Asked;

            public Task<string> LoadSuperSystemPromptAsync() => Task.FromResult("");

            public Task<AIRuntimeContext> GetRuntimeContextAsync(CancellationToken ct = default) => Task.FromResult(new AIRuntimeContext());

            public Task<string> ComposeEmailAsync(IList<string> to, string subject, string body) => Task.FromResult("");

            public Task<string> ComposeSmsAsync(IList<string> to, string body) => Task.FromResult("");

            public string OpenPhoneDialer(string to) => "";

            public Task<bool> ConfirmWriteAsync(WriteConfirmationRequest request)
            {
                Asked = request;
                return Task.FromResult(Confirms);
            }
        }

        /// <summary>
        /// Storage and system info are registered before the session is created and its
        /// configuration initialized; then the session is pointed at the server and must log in
        /// with status OK.
        /// </summary>
        async Task<AIChatEngine> Engine(Platform platform)
        {
            FileStorage.Register();
            ServiceLocator.Instance.Register<ISystemInfoService>(new QISessionTests.SystemInfo());
            var session = new QISession();
            await session.InitConfiguration();
            session.SetUrl(server.SoapUrl);
            Assert.Equal(QISession.ResultStatusEnum.OK, (await session.LoginAsync("demo", "demo", null, null)).Status);
            return new AIChatEngine(session, platform, null, null);
        }

        string StoredCustomers() => File.ReadAllText(Path.Combine(server.StateDir, "tables", "customers.xml"));

        [Fact]
        public async Task WriteRunsOnlyWhenTheUserConfirmsIt()
        {
            var platform = new Platform();
            var engine = await Engine(platform);
            Assert.Contains("The user did not confirm the update; it was NOT done.", await engine.SendMessageAsync("Set City of 1003,11241 to Linz", CancellationToken.None));
            Assert.Equal(("City", "Linz"), platform.Asked.Fields[0]);
            // The server writes customers.xml to its state folder only when a table is saved, so a
            // missing file proves the refused update never reached the server.
            Assert.False(File.Exists(Path.Combine(server.StateDir, "tables", "customers.xml")));

            platform.Confirms = true;
            Assert.Contains("Updated record 1003,11241 in area \"Customers\"", await engine.SendMessageAsync("Set City of 1003,11241 to Linz", CancellationToken.None));
            Assert.Contains("<FieldValue Name=\"city\">Linz</FieldValue>", StoredCustomers());
            Assert.Equal("102,11241", engine.LastViewFunctionId);
        }

        [Fact]
        public async Task FieldsTheAreaDoesNotAllowAreRefused()
        {
            var platform = new Platform { Confirms = true };
            var engine = await Engine(platform);
            var answer = await engine.SendMessageAsync("Set Name of 1003,11241 to Omega", CancellationToken.None);
            Assert.Contains("Unknown field(s) for qi_update in area \"Customers\": \"Name\". Allowed fields: City. Nothing was done.", answer);
            Assert.Null(platform.Asked);
        }
    }
}

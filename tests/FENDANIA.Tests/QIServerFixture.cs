/*
 * Runs the QIServer project as a child dotnet process for the tests. The constructor picks a free
 * loopback port and makes a temporary state folder. It starts the built QIServer.dll with both of
 * them and blocks until the SOAP address answers. One instance serves every test class in the "QI
 * server" collection. When the collection ends, the server and its child processes are killed. The
 * static helpers find the repository root and build output, pick a port, start dotnet and poll a
 * URL, and they need no instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENDANIA.Tests
{
    /// <summary>
    /// The QI server replacement as its own process on a free loopback port, with a fresh state
    /// folder.
    /// </summary>
    public sealed class QIServerFixture : IDisposable
    {
        readonly Process process;

        public QIServerFixture()
        {
            // The port has to be known before the process starts, because it goes into the --urls
            // argument. The listener that found it is already closed again.
            Port = FreePort();
            StateDir = Directory.CreateTempSubdirectory("qiserver").FullName;
            process = StartDotnet(Built("stubs/QIServer", "QIServer.dll"), $"--urls {BaseUrl} --state {StateDir}");
            // Returning before the server answers would let the first test meet a refused
            // connection.
            WaitFor(SoapUrl);
        }

        public int Port { get; }

        public string StateDir { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public string AppUrl => BaseUrl + "/demo";

        public string SoapUrl => AppUrl + "/cgi-bin/icdisp.exe?act=soap";

        public static string RepositoryRoot
        {
            get
            {
                // Climbs from the test output folder until it reaches a folder holding
                // FENDANIA.sln. The solution file has to exist in some ancestor.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "FENDANIA.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>The built output of a project of the solution, in this test run's configuration.</summary>
        public static string Built(string project, string file)
        {
            // The configuration is the name of the folder above the output folder. For an output
            // folder bin/Debug/net10.0 it is Debug, so the path ends in
            // stubs/QIServer/bin/Debug/net10.0/QIServer.dll.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(RepositoryRoot, project, "bin", configuration, "net10.0", file);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. Stopping the listener frees that port
            // for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process StartDotnet(string dll, string arguments)
        {
            // The dll path is quoted so that a path with spaces stays one argument.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            var started = Process.Start(info);
            // Redirected output and error are read asynchronously and dropped. A redirected pipe
            // that nobody reads can fill up and stall the child.
            started.OutputDataReceived += (s, e) => { };
            started.ErrorDataReceived += (s, e) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        /// <summary>
        /// Waits until the address answers, and not with a gateway's error.
        /// </summary>
        public static void WaitFor(string url)
        {
            using var client = new HttpClient();
            // Up to 300 tries 100 ms apart, which is about 30 seconds plus the time the requests
            // take.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    // A refused connection surfaces as an AggregateException from .Result and just
                    // leads to another try.
                    using var response = client.GetAsync(url).Result;
                    // Any status below 502 counts as up, including 404 or 500. Only 502 and higher
                    // keep the loop waiting.
                    if ((int)response.StatusCode < 502)
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(url + " did not answer");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. The wait makes sure the server is gone
            // before the fixture is dropped.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit creates one QIServerFixture for all classes marked [Collection("QI server")] and
    /// disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("QI server")]
    public class QIServerCollection : ICollectionFixture<QIServerFixture>
    {
    }
}

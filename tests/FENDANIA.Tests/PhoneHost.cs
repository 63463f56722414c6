using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The phone app run by its host (stubs/AndroidHost) with a fresh phone storage, driven through
    /// the host's commands as a user would.
    /// </summary>
    public sealed class PhoneHost : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        /// <param name="home">The phone's home folder of an earlier start, to start the phone again.</param>
        public PhoneHost(QIServerFixture server, string arguments = "", string home = null)
        {
            Server = server;
            Home = home ?? Directory.CreateTempSubdirectory("phone").FullName;
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            var info = new ProcessStartInfo("dotnet", $"\"{QIServerFixture.Built("stubs/AndroidHost", "AndroidHost.dll")}\" {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.Environment["HOME"] = Home;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Screen = ReadScreen();
        }

        public QIServerFixture Server { get; }

        /// <summary>The phone's home folder (its storage is under Documents).</summary>
        public string Home { get; }

        /// <summary>The last screen printed.</summary>
        public string Screen { get; private set; }

        /// <summary>
        /// Runs a command and returns what the host printed for it: the screen, or a line
        /// starting with '?' when it could not be done.
        /// </summary>
        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            string line;
            while ((line = Next()) != "> " + command)
            {
            }
            var output = ReadScreen();
            if (!output.StartsWith("?"))
            {
                Screen = output;
            }
            return output;
        }

        /// <summary>
        /// Logs in to the QI replacement as a user scanning a login code on the login page does.
        /// </summary>
        public string LogIn(string user = "demo", string password = "demo")
        {
            Do("tap Scan and log in");
            return Do($"scan http://{user}:{password}@127.0.0.1:{Server.Port}/demo");
        }

        /// <summary>
        /// Runs the "tree" command and returns the element tree it printed (which, unlike a
        /// screen, has no closing "==": a "screen" command after it marks its end).
        /// </summary>
        public string Tree()
        {
            process.StandardInput.WriteLine("tree");
            process.StandardInput.WriteLine("screen");
            process.StandardInput.Flush();
            while (Next() != "> tree")
            {
            }
            var tree = new StringBuilder();
            string line;
            while ((line = Next()) != "> screen")
            {
                tree.AppendLine(line);
            }
            ReadScreen();
            return tree.ToString();
        }

        string Next()
        {
            if (!lines.TryTake(out var line, TimeSpan.FromSeconds(90)))
            {
                throw new TimeoutException("the phone host printed nothing");
            }
            return line;
        }

        string ReadScreen()
        {
            var text = new StringBuilder();
            while (true)
            {
                var line = Next();
                text.AppendLine(line);
                if (line == "==" || (text.Length == line.Length + Environment.NewLine.Length && line.StartsWith("?")))
                {
                    return text.ToString();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                {
                    process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}

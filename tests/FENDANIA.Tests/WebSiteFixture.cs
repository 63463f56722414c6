/*
 * Starts a QIServerFixture and a private copy of the web site in a temporary directory, then runs
 * the front end's start.sh on a free port against that copy and waits until Default.aspx answers.
 * Before the site starts, the copied WebForms.config is pointed at the QI server's URL and its
 * encryption entries are removed. Dispose kills the site's process tree and then disposes the QI
 * server. WebSiteCollection shares one fixture across the test classes in the "web site" xUnit
 * collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The QI server replacement and a copy of the web site, served by the web front end's start.sh
    /// (Mono's fastcgi server behind nginx), each on a free loopback port.
    /// </summary>
    public sealed class WebSiteFixture : IDisposable
    {
        /// <summary>
        /// Top-level files copied alongside every *.aspx page in the source directory; bin and
        /// resources are copied as whole trees.
        /// </summary>
        static readonly string[] siteFiles = { "Global.asax", "web.config", "WebForms.config", "RegisterApproval.htm" };

        readonly Process process;

        public WebSiteFixture()
        {
            Server = new QIServerFixture();
            Port = QIServerFixture.FreePort();
            var source = Path.Combine(QIServerFixture.RepositoryRoot, "Fenrivo.WebForms");
            SiteDir = Directory.CreateTempSubdirectory("website").FullName;
            foreach (var file in siteFiles.Concat(Directory.GetFiles(source, "*.aspx").Select(Path.GetFileName)))
            {
                File.Copy(Path.Combine(source, file), Path.Combine(SiteDir, file));
            }
            Copy(Path.Combine(source, "bin"), Path.Combine(SiteDir, "bin"));
            Copy(Path.Combine(source, "resources"), Path.Combine(SiteDir, "resources"));
            var config = Path.Combine(SiteDir, "WebForms.config");
            // Without a key the site makes one and saves it into its configuration.
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config).Replace("http://127.0.0.1:5080", Server.BaseUrl), "<Encryption(IV|Key)>[^<]*</Encryption(IV|Key)>", ""));

            // --no-build runs what is already in the copied bin, and --site points start.sh at the
            // temporary copy rather than the source directory.
            process = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(source, "start.sh")}\" --no-build --port {Port} --site \"{SiteDir}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            // Both redirected streams are read asynchronously so the site process does not block
            // on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The constructor waits on Default.aspx before returning, so tests do not race the
            // site's start-up.
            QIServerFixture.WaitFor(Url + "Default.aspx");
        }

        public QIServerFixture Server { get; }

        public int Port { get; }

        public string SiteDir { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// Copies every file under from recursively and recreates its subdirectories; File.Copy
        /// throws if a target file already exists.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through bash, not only bash itself.
            // The QI server is disposed after the site that was configured to use it.
            process.Kill(true);
            process.WaitForExit();
            Server.Dispose();
        }
    }

    [CollectionDefinition("web site")]
    public class WebSiteCollection : ICollectionFixture<WebSiteFixture>
    {
    }
}

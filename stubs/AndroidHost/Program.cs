/*
 * The phone host: `dotnet run --project stubs/AndroidHost [--intent URL]` starts the phone app
 * (FENDANIA.Core + FENDANIA + Core.Android, built against the phone stand-in stubs/Android) without
 * a phone. The host plays Android's part: it creates the Android head's MainActivity on a UI thread
 * of its own (with an ACTION_VIEW intent for URL when --intent is given) and calls OnCreate,
 * OnStart and OnResume; it raises the pages' Appearing and Disappearing and lays them out as
 * renderers would, shows alerts and action sheets, and prints the screen as text once the app is
 * idle. It also plays the user's part: it reads commands from standard input, one a line (see
 * Commands.cs), and prints the screen after each. End of input or "quit" pauses, stops and destroys
 * the activity and ends with exit code 0.
 *
 * Options: --intent URL; --quiet MS (idle means no UI work for this long, default 300);
 * --busy-quiet MS (the same while async handlers still run, default 1000); --max-wait S (upper
 * bound of each wait, default 60).
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace AndroidHost
{
    /// <summary>
    /// Entry point of the phone host.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Starts the app, prints its first screen and runs the commands read from standard input.
        /// </summary>
        /// <param name="args">The options (see the top of this file).</param>
        /// <returns>0 after quit or end of input; 2 for wrong options; 1 when the app did not start.</returns>
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);

            var settings = new IdleSettings();
            string intent = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--intent" when value != null:
                        intent = value;
                        i++;
                        break;
                    case "--quiet" when Milliseconds(value, out TimeSpan quiet):
                        settings.Quiet = quiet;
                        i++;
                        break;
                    case "--busy-quiet" when Milliseconds(value, out TimeSpan busyQuiet):
                        settings.BusyQuiet = busyQuiet;
                        i++;
                        break;
                    case "--max-wait" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds) && seconds > 0:
                        settings.MaxWait = TimeSpan.FromSeconds(seconds);
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine("usage: AndroidHost [--intent URL] [--quiet MS] [--busy-quiet MS] [--max-wait S]");
                        return 2;
                }
            }

            // Android gives the app its files folder (the personal folder: $HOME/Documents).
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Output.Detail("unhandled: " + e.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Output.Detail("unobserved task exception: " + e.Exception);
                e.SetObserved();
            };

            var host = new Host(settings);
            bool started = host.Launch(intent);
            host.WaitForIdle();
            host.PrintScreen(false);

            var commands = new Commands(host);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (!commands.Run(line))
                {
                    break;
                }
            }

            host.Finish();
            return started ? 0 : 1;
        }

        static bool Milliseconds(string text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            if (text == null || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int ms))
            {
                return false;
            }
            value = TimeSpan.FromMilliseconds(ms);
            return true;
        }
    }
}

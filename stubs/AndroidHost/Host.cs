/*
 * The phone host's state and Android's part: the UI thread, the page lifecycle (Pages), the dialogs,
 * the app's MainActivity and its lifecycle calls (create, start and resume at launch; pause, stop
 * and destroy at the end), starting an exported service of the app when asked to, waiting for the
 * app to settle and printing the screen (after creating the renderers of the page shown, see
 * Renderers).
 */
using System;
using System.Linq;
using System.Reflection;

namespace AndroidHost
{
    /// <summary>
    /// Plays Android for the phone app.
    /// </summary>
    internal sealed class Host
    {
        readonly HttpMonitor httpMonitor;

        /// <summary>
        /// Creates the host and its UI thread; the app is not started yet.
        /// </summary>
        /// <param name="settings">How long to wait for the app to settle.</param>
        public Host(IdleSettings settings)
        {
            Settings = settings;
            Ui = new UiThread();
            Pages = new Pages();
            Dialogs = new Dialogs();

            Ui.Crashed = ReportCrash;
            Pages.Crashed = ReportCrash;
            Ui.AfterEachItem = Pages.Sync;
            Dialogs.Arrived = Ui.Touch;
            httpMonitor = new HttpMonitor { Stopped = Ui.Touch };

            Stubs.Phone.Shown += what => Output.Line("[phone] " + Text.OneLine(what));
            Stubs.Phone.Requested += request => Ui.Touch();
        }

        /// <summary>How long to wait for the app to settle.</summary>
        public IdleSettings Settings { get; }

        /// <summary>The UI thread.</summary>
        public UiThread Ui { get; }

        /// <summary>The pages' lifecycle.</summary>
        public Pages Pages { get; }

        /// <summary>The dialogs waiting for the user.</summary>
        public Dialogs Dialogs { get; }

        /// <summary>The app's activity, or null when it could not be created.</summary>
        public FENDANIA.Android.MainActivity Activity { get; private set; }

        /// <summary>
        /// Launches the app as Android does: creates MainActivity on the UI thread, gives it the
        /// intent that opened it, then calls OnCreate, OnStart and OnResume.
        /// </summary>
        /// <param name="url">The address of an ACTION_VIEW intent that opens the app, or null.</param>
        /// <returns>False when the activity could not be created.</returns>
        public bool Launch(string url)
        {
            try
            {
                OnUi(() => Dialogs.Subscribe());
                OnUi(() =>
                {
                    Activity = new FENDANIA.Android.MainActivity();
                    if (url != null)
                    {
                        Activity.Intent = ViewIntent(url);
                    }
                    Activity.PerformCreate((global::Android.OS.Bundle)null);
                    Activity.PerformStart();
                    Activity.PerformResume();
                });
            }
            catch (Exception e)
            {
                ReportCrash(e);
            }
            return Activity != null;
        }

        /// <summary>
        /// Ends the app as Android does when the user leaves it for good: OnPause, OnStop and
        /// OnDestroy, then waits for what they started.
        /// </summary>
        public void Finish()
        {
            if (Activity == null)
            {
                httpMonitor.Dispose();
                return;
            }
            try
            {
                OnUi(() =>
                {
                    Activity.PerformPause();
                    Activity.PerformStop();
                    Activity.PerformDestroy();
                });
                WaitForIdle();
            }
            catch (Exception e)
            {
                ReportCrash(e);
            }
            finally
            {
                httpMonitor.Dispose();
            }
        }

        /// <summary>
        /// Starts an exported service of the app as Android does when another app or the system
        /// asks for it by an explicit intent: creates the service (on the UI thread, as the caller
        /// must be) and calls its OnStartCommand with that intent. The stand-in's contexts all
        /// reach the one phone, so the new service has the app's context.
        /// </summary>
        /// <param name="name">The service's class name, e.g. ForegroundService.</param>
        /// <returns>What went wrong, or null.</returns>
        public static string StartService(string name)
        {
            var type = typeof(FENDANIA.Android.MainActivity).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == name && t.IsSubclassOf(typeof(global::Android.App.Service)) && !t.IsAbstract);
            if (type == null)
            {
                return "the app has no service " + name;
            }
            if (type.GetCustomAttribute<global::Android.App.ServiceAttribute>()?.Exported != true)
            {
                return "the service " + name + " is not exported: only the app itself may start it";
            }
            var service = (global::Android.App.Service)Activator.CreateInstance(type);
            service.OnStartCommand(new global::Android.Content.Intent(service, type), (global::Android.App.StartCommandFlags)0, 1);
            return null;
        }

        /// <summary>
        /// An ACTION_VIEW intent for an address.
        /// </summary>
        public static global::Android.Content.Intent ViewIntent(string url)
        {
            return new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(url));
        }

        /// <summary>
        /// Runs a function on the UI thread and waits for it.
        /// </summary>
        public T OnUi<T>(Func<T> function)
        {
            return Ui.Invoke(function, Settings.MaxWait);
        }

        /// <summary>
        /// Runs an action on the UI thread and waits for it.
        /// </summary>
        public void OnUi(Action action)
        {
            Ui.Invoke(action, Settings.MaxWait);
        }

        /// <summary>
        /// Waits until the app is idle; says so when it is still busy after the upper bound.
        /// </summary>
        public void WaitForIdle()
        {
            if (!Ui.WaitForIdle(Settings, () => Dialogs.Any || Stubs.Phone.Pending != null))
            {
                Output.Line("! the app is still busy after " + Settings.MaxWait.TotalSeconds + " s");
            }
        }

        /// <summary>
        /// Prints the screen.
        /// </summary>
        /// <param name="listItems">Whether to list each picker's items.</param>
        public void PrintScreen(bool listItems)
        {
            Screen screen;
            try
            {
                screen = OnUi(() =>
                {
                    Pages.Sync();
                    Renderers.Create(Pages.Visible, Activity, ReportCrash);
                    return Screen.Capture(Dialogs, listItems);
                });
            }
            catch (Exception e)
            {
                ReportCrash(e);
                return;
            }
            Output.Lines(screen.Lines);
        }

        /// <summary>
        /// Reports an exception that escaped the app's code: a line "! Type: message" in the
        /// transcript and the whole exception on standard error.
        /// </summary>
        public static void ReportCrash(Exception e)
        {
            Exception inner = Innermost(e);
            Output.Line("! " + inner.GetType().Name + ": " + Text.OneLine(inner.Message));
            Output.Detail(e.ToString());
        }

        /// <summary>
        /// The exception that says what went wrong, without the wrappers of reflection and tasks.
        /// </summary>
        public static Exception Innermost(Exception e)
        {
            while (true)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                else if (e is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    e = aggregate.InnerExceptions[0];
                }
                else
                {
                    return e;
                }
            }
        }
    }
}

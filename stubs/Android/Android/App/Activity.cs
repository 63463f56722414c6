/*
 * Stands in for Android.App.Activity of Mono.Android: one screen of the app. The Android head's
 * MainActivity (through FormsAppCompatActivity and CoreActivity) overrides its lifecycle methods,
 * reads its intent, window and package manager, sets its theme, starts other activities (some for a
 * result) and handles key events and permission results. On a phone Android calls the lifecycle
 * methods; here the phone host (stubs/AndroidHost) does, through the public Perform* methods, which
 * call the protected On* methods as Android would.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// One screen of the app.
    /// </summary>
    public class Activity : ContextWrapper
    {
        /// <summary>
        /// Creates the activity, started by the launcher intent ("android.intent.action.MAIN").
        /// </summary>
        public Activity()
        {
            Intent = new Intent("android.intent.action.MAIN");
        }

        /// <summary>
        /// The intent that started the activity. Android does not change it when a new intent
        /// arrives (<see cref="PerformNewIntent"/>); the host may set it before
        /// <see cref="PerformCreate"/> to start the activity with a link.
        /// </summary>
        public Intent Intent { get; set; }

        /// <summary>
        /// The activity's window.
        /// </summary>
        public Window Window { get; } = new Window();

        /// <summary>
        /// The theme resource id last set.
        /// </summary>
        internal int ThemeResourceId { get; private set; }

        /// <summary>
        /// Sets the activity's theme.
        /// </summary>
        /// <param name="resid">The style's resource id.</param>
        public void SetTheme(int resid)
        {
            ThemeResourceId = resid;
        }

        /// <summary>
        /// Starts another activity whose result comes back to <see cref="OnActivityResult"/> with
        /// <paramref name="requestCode"/>. The other activity is played by the host: the phone
        /// asks it (kind "result") with the intent as text; its answer comes back as
        /// <see cref="Result.Ok"/> with the answer in the extra <see cref="Intent.ExtraText"/>, and
        /// a dropped question as <see cref="Result.Canceled"/>.
        /// </summary>
        /// <param name="intent">What to start.</param>
        /// <param name="requestCode">Comes back with the result.</param>
        public async void StartActivityForResult(Intent intent, int requestCode)
        {
            string answer = await Stubs.Phone.Ask("result", intent.ToString());
            OnActivityResult(requestCode, answer == null ? Result.Canceled : Result.Ok, answer == null ? null : new Intent().PutExtra(Intent.ExtraText, answer));
        }

        /// <summary>
        /// Called when the activity is created.
        /// </summary>
        /// <param name="savedInstanceState">The state saved by an earlier instance, or null.</param>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>
        /// Called when the activity becomes visible.
        /// </summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// Called when the activity is started again after being stopped.
        /// </summary>
        protected virtual void OnRestart()
        {
        }

        /// <summary>
        /// Called when the activity comes to the foreground.
        /// </summary>
        protected virtual void OnResume()
        {
        }

        /// <summary>
        /// Called when the activity leaves the foreground.
        /// </summary>
        protected virtual void OnPause()
        {
        }

        /// <summary>
        /// Called when the activity is no longer visible.
        /// </summary>
        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Called when the activity is destroyed.
        /// </summary>
        protected virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Called when a new intent is sent to a running single-instance activity.
        /// </summary>
        /// <param name="intent">The new intent.</param>
        protected virtual void OnNewIntent(Intent intent)
        {
        }

        /// <summary>
        /// Called with the result of an activity started for a result.
        /// </summary>
        /// <param name="requestCode">The request code it was started with.</param>
        /// <param name="resultCode">Its result.</param>
        /// <param name="data">Its result data, or null.</param>
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// Handles a key event; returns whether it was handled. The base handles none.
        /// </summary>
        /// <param name="e">The key event.</param>
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            return false;
        }

        /// <summary>
        /// Called with the user's answer to a runtime permission request.
        /// </summary>
        /// <param name="requestCode">The request code.</param>
        /// <param name="permissions">The permissions asked for.</param>
        /// <param name="grantResults">The answer for each.</param>
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>
        /// For the host: creates the activity (calls <see cref="OnCreate"/>).
        /// </summary>
        /// <param name="savedInstanceState">The saved state, usually null.</param>
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        /// <summary>
        /// For the host: makes the activity visible (calls <see cref="OnStart"/>).
        /// </summary>
        public void PerformStart()
        {
            OnStart();
        }

        /// <summary>
        /// For the host: brings the activity to the foreground (calls <see cref="OnResume"/>).
        /// </summary>
        public void PerformResume()
        {
            OnResume();
        }

        /// <summary>
        /// For the host: takes the activity out of the foreground (calls <see cref="OnPause"/>).
        /// </summary>
        public void PerformPause()
        {
            OnPause();
        }

        /// <summary>
        /// For the host: hides the activity (calls <see cref="OnStop"/>).
        /// </summary>
        public void PerformStop()
        {
            OnStop();
        }

        /// <summary>
        /// For the host: destroys the activity (calls <see cref="OnDestroy"/>).
        /// </summary>
        public void PerformDestroy()
        {
            OnDestroy();
        }

        /// <summary>
        /// For the host: sends a new intent (a link) to the running activity (calls
        /// <see cref="OnNewIntent"/>). As on Android, <see cref="Intent"/> is not changed.
        /// </summary>
        /// <param name="intent">The new intent.</param>
        public void PerformNewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }

        /// <summary>
        /// For the host: delivers a key event, e.g. text from a hardware scanner (calls
        /// <see cref="DispatchKeyEvent"/>); returns whether it was handled.
        /// </summary>
        /// <param name="e">The key event.</param>
        public bool PerformKeyEvent(KeyEvent e)
        {
            return DispatchKeyEvent(e);
        }
    }

    /// <summary>
    /// The result of an activity started for a result.
    /// </summary>
    public enum Result
    {
        /// <summary>The activity succeeded.</summary>
        Ok = -1,

        /// <summary>The activity was cancelled.</summary>
        Canceled = 0,

        /// <summary>The first user-defined result.</summary>
        FirstUser = 1,
    }

    /// <summary>
    /// A dialog box with a title, message and buttons. The Android head only names it in a using
    /// alias.
    /// </summary>
    public class AlertDialog : Java.Lang.Object
    {
        AlertDialog()
        {
        }
    }
}

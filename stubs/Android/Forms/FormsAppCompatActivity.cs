/*
 * Stands in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity a Xamarin.Forms
 * app derives from (the Android head's CoreActivity does). LoadApplication keeps the application,
 * which the phone host reads as LoadedApplication to show its pages; there is no native screen. As
 * on Android, the first OnStart starts the application (Application.OnStart), OnPause puts it to
 * sleep and the OnResume after a pause resumes it.
 */
using AndroidX.AppCompat.App;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The activity of a Xamarin.Forms app.
    /// </summary>
    public class FormsAppCompatActivity : AppCompatActivity
    {
        bool started;
        bool paused;

        /// <summary>
        /// Creates the activity.
        /// </summary>
        protected FormsAppCompatActivity()
        {
        }

        /// <summary>
        /// The layout resource of the toolbar.
        /// </summary>
        public static int ToolbarResource { get; set; }

        /// <summary>
        /// The layout resource of the tab bar.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        /// <summary>
        /// For the host: the application last loaded by an activity, or null.
        /// </summary>
        public static Application LoadedApplication { get; private set; }

        /// <summary>
        /// Shows an application in this activity. (Its constructor already made it
        /// Application.Current.)
        /// </summary>
        /// <param name="application">The application.</param>
        protected void LoadApplication(Application application)
        {
            LoadedApplication = application;
        }

        /// <inheritdoc />
        protected override void OnStart()
        {
            base.OnStart();
            if (!started && LoadedApplication != null)
            {
                started = true;
                LoadedApplication.SendStart();
            }
        }

        /// <inheritdoc />
        protected override void OnPause()
        {
            base.OnPause();
            if (!paused && LoadedApplication != null)
            {
                paused = true;
                LoadedApplication.SendSleep();
            }
        }

        /// <inheritdoc />
        protected override void OnResume()
        {
            base.OnResume();
            if (paused && LoadedApplication != null)
            {
                paused = false;
                LoadedApplication.SendResume();
            }
        }
    }
}

/*
 * Stands in for Android.App.Service and its enums of Mono.Android: only what 003's ForegroundService
 * compiles against. Nothing starts that service on the stand-in phone.
 */
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Work the app does without a screen.
    /// </summary>
    public abstract class Service : ContextWrapper
    {
        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public void StartForeground(int id, Notification notification)
        {
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1,
    }

    public enum StartCommandFlags
    {
    }
}

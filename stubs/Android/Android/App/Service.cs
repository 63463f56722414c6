/*
 * Stands in for Android.App.Service and its enums of Mono.Android: only what the Android head's
 * ForegroundService calls. The phone host starts an exported service as Android does (its command
 * "service NAME"); StartForeground tells the host the service's notification through
 * Stubs.Phone.Show.
 */
using Android.Content;
using Android.OS;
using Stubs;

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

        /// <summary>
        /// Makes the service a foreground one with its ongoing notification in the status bar. The
        /// host is told "notification ID on channel CHANNEL "NAME": "TITLE" / "TEXT", ongoing, tap
        /// opens ACTIVITY".
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            var channel = ((NotificationManager)GetSystemService(NotificationService)).GetNotificationChannel(notification.ChannelId);
            Phone.Show("notification " + id + " on channel " + notification.ChannelId + " \"" + channel?.Name + "\": \""
                + notification.Title + "\" / \"" + notification.Text + "\"" + (notification.Ongoing ? ", ongoing" : string.Empty)
                + ", tap opens " + (notification.ContentIntent?.Intent.Component ?? "nothing"));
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

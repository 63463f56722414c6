/*
 * Stands in for Android.App.Service and its enums of Mono.Android: 003's ForegroundService is a
 * started service that posts an ongoing notification with StartForeground. Nothing starts it on
 * the stand-in phone; if something does, StartForeground shows the notification to the host.
 */
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Work the app does without a screen.
    /// </summary>
    public abstract class Service : ContextWrapper
    {
        /// <summary>
        /// Called when a client binds to the service; returns its interface, or null for a
        /// started-only service.
        /// </summary>
        /// <param name="intent">The binding intent.</param>
        public abstract IBinder OnBind(Intent intent);

        /// <summary>
        /// Called each time the service is started; says what the system does if it kills the
        /// service. The base returns <see cref="StartCommandResult.Sticky"/>.
        /// </summary>
        /// <param name="intent">The starting intent (null on a sticky restart).</param>
        /// <param name="flags">How the service was started.</param>
        /// <param name="startId">This start's id.</param>
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Makes the service a foreground service that shows a notification; the host is told
        /// "notification: " and its title and text.
        /// </summary>
        /// <param name="id">The notification's id.</param>
        /// <param name="notification">The notification.</param>
        public void StartForeground(int id, Notification notification)
        {
            ((NotificationManager)GetSystemService(NotificationService)).Post(id, notification);
        }
    }

    /// <summary>
    /// What the system does with a service it killed.
    /// </summary>
    public enum StartCommandResult
    {
        /// <summary>Restart it, maybe without OnStartCommand.</summary>
        StickyCompatibility = 0,

        /// <summary>Restart it with a null intent.</summary>
        Sticky = 1,

        /// <summary>Do not restart it.</summary>
        NotSticky = 2,

        /// <summary>Restart it with the last intent.</summary>
        RedeliverIntent = 3,
    }

    /// <summary>
    /// How a service was started.
    /// </summary>
    [Flags]
    public enum StartCommandFlags
    {
        /// <summary>The intent is delivered again after a kill.</summary>
        Redelivery = 1,

        /// <summary>The start is retried.</summary>
        Retry = 2,
    }
}

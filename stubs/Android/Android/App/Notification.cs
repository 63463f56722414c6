/*
 * Stands in for the notification part of Android.App of Mono.Android (Notification and its
 * Builder, NotificationChannel, NotificationManager, NotificationImportance, PendingIntent and
 * PendingIntentFlags): only what 003's ForegroundService compiles against, doing nothing.
 */
using System;
using Android.Content;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentTitle(string title) => this;

            public Builder SetContentText(string text) => this;

            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetOngoing(bool ongoing) => this;

            public Notification Build() => new Notification();
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
        }

        public string Description { get; set; }
    }

    /// <summary>
    /// The phone's notifications (the <see cref="Context.NotificationService"/> system service).
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class PendingIntent : Java.Lang.Object
    {
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000,
        UpdateCurrent = 0x8000000,
    }
}

/*
 * Stands in for the notification part of Android.App of Mono.Android (Notification and its Builder,
 * NotificationChannel, NotificationManager, NotificationImportance, PendingIntent and
 * PendingIntentFlags): only what the Android head's ForegroundService calls. The builder keeps what
 * it is given in the notification it builds, the manager keeps the channels created on it and a
 * pending intent keeps its intent, so that Service.StartForeground can tell the host the whole
 * notification.
 */
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        /// <summary>The channel it is posted on.</summary>
        internal string ChannelId { get; private set; }

        internal string Title { get; private set; }

        internal string Text { get; private set; }

        internal int Icon { get; private set; }

        /// <summary>What a tap on it starts, or null.</summary>
        internal PendingIntent ContentIntent { get; private set; }

        /// <summary>Whether the user cannot dismiss it.</summary>
        internal bool Ongoing { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.Icon = icon;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            public Notification Build() => notification;
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Description { get; set; }
    }

    /// <summary>
    /// The phone's notifications (the <see cref="Context.NotificationService"/> system service).
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        /// <summary>
        /// Creates a channel, or renames the one with its id.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            channels[channel.Id] = channel;
        }

        /// <summary>
        /// The channel with an id, or null when none was created.
        /// </summary>
        public NotificationChannel GetNotificationChannel(string channelId)
        {
            return channelId != null && channels.TryGetValue(channelId, out var channel) ? channel : null;
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>The intent it starts.</summary>
        internal Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = intent };
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000,
        UpdateCurrent = 0x8000000,
    }
}

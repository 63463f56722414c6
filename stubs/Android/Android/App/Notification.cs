/*
 * Stands in for the notification part of Android.App of Mono.Android (Notification and its
 * Builder, NotificationChannel, NotificationManager, NotificationImportance, PendingIntent and
 * PendingIntentFlags): 003's ForegroundService builds an ongoing notification on channel
 * "qimobile" whose tap opens MainActivity. The manager keeps the channels; a posted notification is
 * shown to the host as "notification: title / text".
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Stubs;

namespace Android.App
{
    /// <summary>
    /// A notification in the phone's status bar.
    /// </summary>
    public class Notification : Java.Lang.Object
    {
        Notification()
        {
        }

        /// <summary>The channel it is posted on.</summary>
        public string ChannelId { get; private set; }

        /// <summary>Its title.</summary>
        public string Title { get; private set; }

        /// <summary>Its text.</summary>
        public string Text { get; private set; }

        /// <summary>Its icon's resource id.</summary>
        public int SmallIcon { get; private set; }

        /// <summary>What a tap on it starts, or null.</summary>
        public PendingIntent ContentIntent { get; private set; }

        /// <summary>Whether the user cannot dismiss it.</summary>
        public bool Ongoing { get; private set; }

        /// <summary>
        /// Builds a notification.
        /// </summary>
        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();

            /// <summary>
            /// Starts a notification on a channel.
            /// </summary>
            /// <param name="context">The app's context.</param>
            /// <param name="channelId">The channel's id.</param>
            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            /// <summary>Sets the title.</summary>
            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            /// <summary>Sets the text.</summary>
            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            /// <summary>Sets the icon.</summary>
            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            /// <summary>Sets what a tap starts.</summary>
            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            /// <summary>Sets whether the user cannot dismiss it.</summary>
            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            /// <summary>
            /// The notification built.
            /// </summary>
            public Notification Build()
            {
                return notification;
            }
        }
    }

    /// <summary>
    /// A channel notifications are posted on (the user sets its sound and importance).
    /// </summary>
    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// Creates a channel.
        /// </summary>
        /// <param name="id">Its id.</param>
        /// <param name="name">Its name, shown to the user.</param>
        /// <param name="importance">How much it interrupts.</param>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        /// <summary>Its id.</summary>
        public string Id { get; }

        /// <summary>Its name.</summary>
        public string Name { get; }

        /// <summary>How much it interrupts.</summary>
        public NotificationImportance Importance { get; }

        /// <summary>Its description, shown to the user.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// The phone's notifications (the <see cref="Context.NotificationService"/> system service).
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        internal NotificationManager()
        {
        }

        /// <summary>
        /// Creates a channel, or updates the one with the same id.
        /// </summary>
        /// <param name="channel">The channel.</param>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
            {
                channels[channel.Id] = channel;
            }
        }

        /// <summary>
        /// Shows a notification: tells the host "notification: title / text".
        /// </summary>
        internal void Post(int id, Notification notification)
        {
            Phone.Show("notification: " + notification.Title + " / " + notification.Text);
        }
    }

    /// <summary>
    /// How much a channel's notifications interrupt.
    /// </summary>
    public enum NotificationImportance
    {
        /// <summary>Not shown.</summary>
        None = 0,

        /// <summary>Shown only in the shade.</summary>
        Min = 1,

        /// <summary>Shown, no sound.</summary>
        Low = 2,

        /// <summary>Shown with sound.</summary>
        Default = 3,

        /// <summary>Shown with sound, may peek.</summary>
        High = 4,
    }

    /// <summary>
    /// An intent another app (here the status bar) may start on the app's behalf.
    /// </summary>
    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// The intent it starts.
        /// </summary>
        public Intent Intent { get; }

        /// <summary>
        /// A pending intent that starts an activity.
        /// </summary>
        /// <param name="context">The app's context.</param>
        /// <param name="requestCode">Tells pending intents of the same intent apart.</param>
        /// <param name="intent">The activity's intent.</param>
        /// <param name="flags">How it is created.</param>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(intent);
        }
    }

    /// <summary>
    /// How a pending intent is created.
    /// </summary>
    [Flags]
    public enum PendingIntentFlags
    {
        /// <summary>The receiver may fill in the intent.</summary>
        Mutable = 0x2000000,

        /// <summary>The receiver may not change the intent.</summary>
        Immutable = 0x4000000,

        /// <summary>Replace the extras of an existing one.</summary>
        UpdateCurrent = 0x8000000,

        /// <summary>Cancel an existing one first.</summary>
        CancelCurrent = 0x10000000,

        /// <summary>Usable once.</summary>
        OneShot = 0x40000000,
    }
}

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Plugin.CurrentActivity;

namespace FENDANIA.Android
{
    [Service(Exported = true)]
    public class ForegroundService : Service
    {
        /// <summary>
        /// Resolved when the service is constructed: the live QISession's texts, or the texts of
        /// the device's language when the system starts the service before the App exists.
        /// </summary>
        public LocalizationManager Localization = (Xamarin.Forms.Application.Current as FENDANIA.App)?.QISession.LocalizationManager ?? new LocalizationManager();

        public override IBinder OnBind(Intent intent)
        {
            // Returning null means the service is started only, never bound.
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            RegisterForegroundService();

            // Sticky asks the system to recreate the service after it is killed; OnStartCommand
            // may then receive a null intent, which is never read here.
            return StartCommandResult.Sticky;
        }

        private void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26; below that the builder is made without
            // a channel id.
            if (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            var channel = new NotificationChannel("qimobile", Localization.GetText("AppName"), NotificationImportance.Default)
            {
                Description = Localization.GetText("AboutText")
            };

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        private void RegisterForegroundService()
        {
            CreateNotificationChannel();
            var notification = (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.O ? new Notification.Builder(this) : new Notification.Builder(this, "qimobile"))
                                    .SetContentTitle(Localization.GetText("AppName"))
                                    .SetContentText(Localization.GetText("AboutText"))
                                    .SetSmallIcon(Resource.Drawable.icon)
                                    .SetContentIntent(BuildIntentToShowMainActivity())
                                    .SetOngoing(true)
                                    .Build();
            // StartForeground must follow building a notification on the "qimobile" channel; on
            // API 26+ that channel has to exist first, which is why CreateNotificationChannel runs
            // before the builder.
            StartForeground(1000, notification);
        }

        private PendingIntent BuildIntentToShowMainActivity()
        {
            var notificationIntent = new Intent(this, typeof(MainActivity));

            // Request code 0 with UpdateCurrent reuses one pending intent across restarts,
            // replacing its extras.
            return PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);
        }
    }
}

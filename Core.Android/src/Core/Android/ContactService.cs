/*
 * Hands contact actions to other apps through intents started from the activity. These actions are
 * dialling, composing an SMS or an email, and opening an insert-contact form filled from a vCard.
 * The capability checks read device features from the activity's package manager, and all
 * lifecycle subscriber callbacks are empty.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Webkit;
using Core.PCL;
using FolkerKinzel.VCards;
using Java.IO;
using Uri = Android.Net.Uri;

namespace Core.Android
{
    public class ContactService : IContactService, IActivityLifecycleSubscriber
    {
        private CoreActivity coreActivity;

        public ContactService(CoreActivity coreActivity)
        {
            this.coreActivity = coreActivity;
        }

        public void CallNumber(string phoneNumber)
        {
            // A view intent on a tel: URI opens the dialer with the number filled in. For example,
            // "+123" becomes tel:+123, and the user still confirms the call.
            var uri = Uri.Parse(String.Format("tel:{0}", phoneNumber));
            var viewIntent = new Intent(Intent.ActionView, uri);
            coreActivity.StartActivity(viewIntent);
        }

        public void ComposeSms(string phoneNumber)
        {
            // Same pattern with an sms: URI, so the messaging app opens addressed to the number.
            var uri = Uri.Parse(String.Format("sms:{0}", phoneNumber));
            var viewIntent = new Intent(Intent.ActionView, uri);
            coreActivity.StartActivity(viewIntent);
        }

        public void ComposeEmail(string email)
        {
            var emailIntent = new Intent(Intent.ActionSend);
            // The address is wrapped in a one-element array because this extra holds a list of
            // recipients. The message/rfc822 type steers the chooser toward apps that handle email
            // messages.
            emailIntent.PutExtra(Intent.ExtraEmail, new string[] { email });
            emailIntent.SetType("message/rfc822");
            coreActivity.StartActivity(emailIntent);
        }

		public void ImportVCard(string vCard)
		{
            // Null input is parsed as an empty string, and only the first card is used. If no card
            // results, every field below is null and the form opens with an empty name and no
            // phone or email.
            var card = Vcf.Parse(vCard ?? string.Empty).FirstOrDefault();
            var name = card?.NameViews?.FirstOrDefault(n => n != null)?.Value;
            var phone = card?.Phones?.FirstOrDefault(p => p != null);
            var email = card?.EMails?.FirstOrDefault(e => e != null);

            Intent intent = new Intent(Intent.ActionInsert);
            intent.SetType("vnd.android.cursor.dir/contact");
            // The name falls back in this order: first display name, then first given name, then
            // first surname, then empty. For example, a card with no display name whose name has
            // surname Doe and given name Jane yields "Jane".
            intent.PutExtra("name", card?.DisplayNames?.FirstOrDefault(n => n != null)?.Value ?? name?.Given.FirstOrDefault() ?? name?.Surnames.FirstOrDefault() ?? string.Empty);
            // Phone and email extras are added only when found, and each uses the first non-null
            // entry.
            if (phone != null)
            {
                intent.PutExtra("phone", phone.Value);
            }

            if (email != null)
            {
                intent.PutExtra("email", email.Value);
            }

            coreActivity.StartActivity(intent);
        }

		public bool CanMakePhoneCalls()
		{
			// Phone calls and SMS both check the telephony feature, so the two methods always
			// return the same value.
			return coreActivity.PackageManager.HasSystemFeature(PackageManager.FeatureTelephony);
		}

		public bool CanSendSMS()
		{
			return coreActivity.PackageManager.HasSystemFeature(PackageManager.FeatureTelephony);
		}

		private void OpenVCard(File vCardData)
        {
            try
            {
                var type = MimeTypeMap.Singleton.GetMimeTypeFromExtension("vcf");
                var intent = new Intent(Intent.ActionView);
                intent.SetData(Uri.FromFile(vCardData));
                intent.SetType(type);
                try {
					var pm = coreActivity.PackageManager;
					if (pm != null) {
                        var list = pm.QueryIntentActivities(intent, 0).ToList();
						if (list != null) {
							foreach (var resolveInfo in list) {
								var activityInfo = resolveInfo.ActivityInfo;
								if (activityInfo != null) {
									var targetPkg = activityInfo.PackageName;
									var targetCls = activityInfo.Name;
                                    if (targetPkg != null && targetPkg.Equals("com.android.contacts")
										&& targetCls != null && targetCls.Contains("ImportVCardActivity")
									) {
										intent.SetPackage(targetPkg);
										break;
									}
								}
							}
						}
					}
				} catch (Exception e) {
					// i don't know whether this error need to be handled or not.
					// so it's catched to hide it.
				}
                coreActivity.StartActivity(intent);
            }
            catch (System.Exception ex)
            {
            }
        }

        private byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        #region IActivityLifecycleSubscriber
        /// <summary>
        /// Every lifecycle callback in this region is empty.
        /// </summary>
        public void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent data)
        {
        }

        public void OnCreate(Bundle savedInstanceState)
        {
        }

        public void OnStart()
        {
        }

        public void OnStop()
        {
        }

        public void OnPause()
        {
        }

        public void OnResume()
        {
        }

        public void OnDestroy()
        {
        }

        public void OnRestart()
        {
        }
        #endregion
    }
}

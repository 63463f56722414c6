/*
 * Launcher activity that starts the app and routes incoming links into it. OnCreate initialises
 * the libraries, swaps the splash theme for the main one, loads the Forms application, waits for
 * it to run and then passes any launch URI to AppUriHelper. Later links arrive through OnNewIntent
 * and scanner-style text through DispatchKeyEvent, and both go to the same helper with the stored
 * app instance. AndroidTheme holds static colours read from app resources.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Java.Lang;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.CurrentActivity;
using Plugin.NFC;
using System;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using ZXing.Net.Mobile.Forms.Android;
using Application = Xamarin.Forms.Application;

namespace FENDANIA.Android
{
	/// <summary>
	/// SingleInstance makes later view intents reach this running instance through OnNewIntent
	/// instead of creating a new activity. Because the activity handles orientation and screen size
	/// changes itself, rotation does not recreate it or the loaded app.
	/// </summary>
	[Activity(Label = "QI Mobile", 
			  MainLauncher = true, 
			  Theme = "@style/MyTheme.Splash", 
			  ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, /* always allow landscape or portrait */
			  WindowSoftInputMode = SoftInput.StateHidden,
				LaunchMode = LaunchMode.SingleInstance
			  )]
    // Handle document urls
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataPathPrefix = "/form", DataHost = "qimobile.fenrivo.cz")]
    public class MainActivity : Core.Android.CoreActivity
    {
		private const string hockeyAppId = "<hockey-app-id>";
        // Set in OnCreate once the app is created; all URI handling passes this instance to
        // AppUriHelper.
        App? qiApp;

		protected override async void OnCreate(Bundle bundle)
        {
            // Forms and Essentials are initialised before LoadApplication and before any page uses
            // them.
            Xamarin.Forms.Forms.Init(this, bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);
            ZXingScannerViewRenderer.Init();

            AppCenter.Start("<app-center-secret>",
                  typeof(Analytics), typeof(Crashes));

            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            CrossCurrentActivity.Current.Activity = this; // register current activirt
            CrossNFC.Init(this);

            Window.SetBackgroundDrawable(null); // remove from black background for look of the unloaded app
            // The main theme replaces the splash theme from the attribute before base.OnCreate, so
            // the activity's views use it.
            SetTheme(Resource.Style.MainTheme);
            // This base call also notifies the lifecycle subscribers of OnCreate.
            base.OnCreate(bundle);

            qiApp = new App();
			LoadApplication(qiApp);
            // Awaited so the app has finished starting before a launch URI is routed into it.
            await qiApp.Run();

            // Process app uri
            if (Intent != null && Intent.Data != null) 
            {
                AppUriHelper.ProcessUri(qiApp, Intent.Data.ToString());
            }

			// Applied after startup, so the window then resizes when the keyboard shows.
			Window.SetSoftInputMode(SoftInput.AdjustResize);
		}	

		public override bool DispatchKeyEvent(KeyEvent e)
		{
            // Extract and process qrcode search data
            bool handled = false;
            // A Multiple action with Characters carries a whole string in one event, as a scanner
            // typing text does. That string goes to the URI helper, and normal key dispatch runs
            // only if the helper does not handle it.
            if (e.Action == KeyEventActions.Multiple && e.Characters != null && e.Characters.Length > 0)
            {
                handled = AppUriHelper.ProcessUri(qiApp, e.Characters);
            }

            if (!handled)
            {
                handled = base.DispatchKeyEvent(e);
            }

			return handled;
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
            // Links delivered to the running activity are routed the same way as the launch URI,
            // and then the intent is passed to the NFC plugin.
            if(intent.Data != null)
                AppUriHelper.ProcessUri(qiApp, intent.Data.ToString());
            CrossNFC.OnNewIntent(intent);
		}

		protected override void OnResume()
		{
			base.OnResume();
			CrossNFC.OnResume(); // NFC listening again after a pause
		}

		// Necessary for anything that uses Xamarin.Essentials.Permissisons functionality.  
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults); 
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }

    /// <summary>
    /// Static fields read resources through Forms.Context when the type initialises, which happens
    /// no later than the first static field access. Forms must therefore be initialised by then.
    /// CustomBoxViewRenderer reads SeparatorColor.
    /// </summary>
    public class AndroidTheme : Theme
    {
        public AndroidTheme()
        {
        }

        static global::Android.Graphics.Color white = global::Android.Graphics.Color.White;
		static global::Android.Graphics.Color lightGrey = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(238, 238, 238));
		static global::Android.Graphics.Color mediumGrey = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(216, 216, 216));
		static global::Android.Graphics.Color darkGrey = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(60, 60, 60));
		static global::Android.Graphics.Color blue = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(33, 54, 131));
		static global::Android.Graphics.Color red = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(232, 31, 69));
		static global::Android.Graphics.Color disabledGrey = new global::Android.Graphics.Color(global::Android.Graphics.Color.Rgb(245, 245, 245));
		static global::Android.Graphics.Color separatorGrey = Xamarin.Forms.Forms.Context.Resources.GetColor(global::Android.Resource.Color.BackgroundDark);

		public static global::Android.Graphics.Color PrimaryCellLabelTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.deepblue);
		public static global::Android.Graphics.Color SecondaryCellLabelTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.gray900);

		public static global::Android.Graphics.Color CaptionLabelRequiredTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.red);
		public static global::Android.Graphics.Color CaptionLabelTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.gray900);
		public static global::Android.Graphics.Color CaptionLabelEnabledTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.black);

        public static global::Android.Graphics.Color FormLabelTextColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.gray900);

		public static global::Android.Graphics.Color SeparatorColor = Xamarin.Forms.Forms.Context.Resources.GetColor(Resource.Color.gray100);
    }
}

/*
 * Base activity that wires the platform services into the shared service locator and forwards
 * every lifecycle callback to its observer. Construction replaces both the global locator and the
 * static Instance, so the most recently constructed activity owns them, and the services
 * registered here keep a reference to that activity. Each lifecycle override runs the base
 * implementation first and then notifies the subscribers, so they see the activity after the
 * platform has handled the event.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using CorePCL;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms.Platform.Android;
using AlertDialog = Android.App.AlertDialog;

namespace Core.Android
{
    public class CoreActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		public const string TAG = "CoreActivity";

        public ActivityLifecycleObserver ActivityLifecycleObserver { get; private set; }
        public static CoreActivity Instance { get; private set; }

		public CoreActivity()
		{
			Instance = this;
			ActivityLifecycleObserver = new ActivityLifecycleObserver();
            // Each constructed activity creates a new locator. Its constructor already registers
            // storage, and the registrations below are added to it.
            ServiceLocator.Instance = new AndroidServiceLocator();
			// The contact, map, barcode and calendar services capture this activity. The
			// clipboard, share and system-info services instead read Forms.Context on each call.
			ServiceLocator.Instance.Register<Core.PCL.IContactService>(new ContactService(this));
			ServiceLocator.Instance.Register<Core.PCL.IMapService>(new MapService(this));
			ServiceLocator.Instance.Register<IBarcodeService>(new BarcodeService(this));
			ServiceLocator.Instance.Register<ICalendarService>(new CalendarService(this));
			ServiceLocator.Instance.Register<IClipboard>(new ClipboardService());
			ServiceLocator.Instance.Register<IShareService>(new PhotoShareService());
			ServiceLocator.Instance.Register<ISystemInfoService>(new SystemInfoService());
            // Register the MBWBLlueConnector Service using the Android Implementation of IMBWBlueConnector so that
            // we will have access to the MBWBLlueConnector on our shared codebase
            ServiceLocator.Instance.Register<FENDANIA.IMBWBlueConnector>(new FENDANIA.Android.MBWBlueConnector());
            ServiceLocator.Instance.Register<FENDANIA.IPrintingService>(new FENDANIA.Android.PrintingService());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Base first, then subscribers; every override below keeps the same order.
            base.OnActivityResult(requestCode, resultCode, data);
            ActivityLifecycleObserver.OnActivityResult(requestCode, resultCode, data);
        }

        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ActivityLifecycleObserver.OnCreate(savedInstanceState);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            ActivityLifecycleObserver.OnDestroy();
        }

        protected override void OnPause()
        {
			base.OnPause();
			ActivityLifecycleObserver.OnPause();
        }

        protected override void OnRestart()
		{
			base.OnRestart();
			ActivityLifecycleObserver.OnRestart();
		}

        protected override void OnResume()
        {
            base.OnResume();
			ActivityLifecycleObserver.OnResume();
        }

        protected override void OnStart()
        {
            base.OnStart();
			ActivityLifecycleObserver.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
			ActivityLifecycleObserver.OnStop();
        }
    }
}

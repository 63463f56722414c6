/*
 * Stands in for Xamarin.Forms.Forms of Xamarin.Forms.Platform.Android (the class lives in that
 * assembly, in namespace Xamarin.Forms): MainActivity calls Forms.Init first, and the Android
 * head's services and renderers reach the activity through Forms.Context. Init installs the
 * headless platform services (HeadlessPlatformServices: UI thread, timers, sizes, storage), the
 * device information of a 360x640 phone at scale 2, the phone idiom, and the system styles and
 * property store that Xamarin.Forms asks the platform for; then, as the platform does, it registers
 * the renderers named by ExportRenderer attributes in the loaded assemblies with Xamarin.Forms'
 * Registrar (from which the phone host creates them).
 */
using System;
using System.Threading;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    /// <summary>
    /// Sets Xamarin.Forms up on the phone.
    /// </summary>
    public static class Forms
    {
        static Context context;

        /// <summary>
        /// The activity Xamarin.Forms was set up with.
        /// </summary>
        [Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
        public static Context Context => context;

        /// <summary>
        /// Whether <see cref="Init"/> has run.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Sets Xamarin.Forms up for an activity. Call it on the UI thread: its
        /// SynchronizationContext (or, if it has none, the thread pool) becomes the main thread of
        /// Device.BeginInvokeOnMainThread and of timer ticks.
        /// </summary>
        /// <param name="activity">The activity.</param>
        /// <param name="bundle">Its saved state.</param>
        public static void Init(Context activity, Bundle bundle)
        {
            var ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Device.PlatformServices = new HeadlessPlatformServices(ui, Thread.CurrentThread.ManagedThreadId);
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            ExpressionSearch.Default = new HeadlessExpressionSearch();
            DependencyService.Register<HeadlessSystemResourcesProvider>();
            DependencyService.Register<HeadlessDeserializer>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            context = activity;
            IsInitialized = true;
        }
    }
}

/*
 * Part of the stand-in for Xamarin.Forms.Platform.Android: the marker with which the headless
 * platform services post timer ticks (Device.StartTimer and the animation ticker) to the UI
 * SynchronizationContext, so that the phone host can tell them from real work.
 */
namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The state object of every timer tick posted to the UI thread.
    /// </summary>
    public sealed class TimerTick
    {
        /// <summary>
        /// The one marker: a post whose state is this object is a timer tick.
        /// </summary>
        public static readonly TimerTick Marker = new TimerTick();

        TimerTick()
        {
        }
    }
}

/*
 * What the host watches besides the UI queue to tell whether the app is still busy: HTTP requests
 * in flight (the runtime's "System.Net.Http" event source reports each request's start and stop,
 * so a call to the QI server running on the thread pool holds the host back although it posts
 * nothing to the UI thread until it ends), and which posted items are timer ticks (the headless
 * platform services of stubs/Android post them with TimerTick.Marker as their state).
 */
using System;
using System.Diagnostics.Tracing;
using System.Threading;

namespace AndroidHost
{
    /// <summary>
    /// Counts the HTTP requests of this process that have started and not yet stopped.
    /// </summary>
    internal sealed class HttpMonitor : EventListener
    {
        const string SourceName = "System.Net.Http";
        const int RequestStartEvent = 1;
        const int RequestStopEvent = 2;

        static int inFlight;

        /// <summary>
        /// The number of HTTP requests in flight.
        /// </summary>
        public static int InFlight
        {
            get { return Volatile.Read(ref inFlight); }
        }

        /// <summary>
        /// Called when a request stops (on the thread that ran it).
        /// </summary>
        public Action Stopped { get; set; }

        /// <inheritdoc />
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name == SourceName)
            {
                EnableEvents(eventSource, EventLevel.Informational);
            }
        }

        /// <inheritdoc />
        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            if (eventData.EventSource.Name != SourceName)
            {
                return;
            }

            if (eventData.EventId == RequestStartEvent)
            {
                Interlocked.Increment(ref inFlight);
            }
            else if (eventData.EventId == RequestStopEvent)
            {
                if (Interlocked.Decrement(ref inFlight) < 0)
                {
                    Interlocked.Exchange(ref inFlight, 0);
                }
                Stopped?.Invoke();
            }
        }
    }

    /// <summary>
    /// Tells timer ticks from other posted work.
    /// </summary>
    internal static class TimerTicks
    {
        /// <summary>
        /// True when a posted item's state marks it as a timer tick.
        /// </summary>
        /// <param name="state">The state passed to SynchronizationContext.Post.</param>
        public static bool IsTick(object state)
        {
            return state != null && Equals(Xamarin.Forms.Platform.Android.TimerTick.Marker, state);
        }
    }
}

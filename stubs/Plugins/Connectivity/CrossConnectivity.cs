/*
 * Stands in for Plugin.Connectivity's entry point CrossConnectivity (package
 * Xam.Plugin.Connectivity, not served here). The phone UI's FormPage reads Current.IsConnected and
 * listens to Current.ConnectivityChanged to show its "no internet" banner. The answers come from
 * the phone host's Stubs.Phone.IsConnected.
 */
using Plugin.Connectivity.Abstractions;
using Stubs;

namespace Plugin.Connectivity
{
    /// <summary>
    /// Access to the phone's network state.
    /// </summary>
    public static class CrossConnectivity
    {
        static readonly IConnectivity current = new PhoneConnectivity();

        /// <summary>
        /// The phone's network state.
        /// </summary>
        public static IConnectivity Current => current;

        /// <summary>
        /// The network state as Stubs.Phone reports it.
        /// </summary>
        sealed class PhoneConnectivity : IConnectivity
        {
            public PhoneConnectivity()
            {
                Phone.ConnectivityChanged += isConnected =>
                    ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = isConnected });
            }

            public bool IsConnected => Phone.IsConnected;

            public event ConnectivityChangedEventHandler ConnectivityChanged;
        }
    }
}

/*
 * Stands in for the Plugin.Connectivity.Abstractions types (package Xam.Plugin.Connectivity, not
 * served here) that the phone UI's FormPage uses: the IConnectivity behind
 * CrossConnectivity.Current, and the ConnectivityChanged event with its arguments.
 */
using System;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Handler of <see cref="IConnectivity.ConnectivityChanged"/>.
    /// </summary>
    /// <param name="sender">The connectivity object.</param>
    /// <param name="e">The new state.</param>
    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);

    /// <summary>
    /// The phone's network state.
    /// </summary>
    public interface IConnectivity
    {
        /// <summary>Whether the phone has a network connection.</summary>
        bool IsConnected { get; }

        /// <summary>Raised when the phone gains or loses its connection.</summary>
        event ConnectivityChangedEventHandler ConnectivityChanged;
    }

    /// <summary>
    /// Arguments of <see cref="IConnectivity.ConnectivityChanged"/>.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        /// <summary>Whether the phone now has a network connection.</summary>
        public bool IsConnected { get; set; }
    }
}

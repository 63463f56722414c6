/*
 * Stands in for the location part of Xamarin.Essentials (Geolocation, GeolocationRequest,
 * GeolocationAccuracy, Location). The served Xamarin.Essentials 1.8.1 is a reference build whose
 * device members throw NotImplementedInReferenceAssemblyException off a phone, so the phone UI
 * builds against this instead. The phone UI's GetCurrentLocationDataContext asks for the current
 * position; the answer is the phone host's Stubs.Phone.Location, and FeatureNotEnabledException is
 * thrown when the host gave none (location switched off).
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The phone's position.
    /// </summary>
    public static class Geolocation
    {
        /// <summary>
        /// Gets the current position.
        /// </summary>
        /// <param name="request">Wanted accuracy and time limit.</param>
        /// <param name="cancelToken">Stops the wait.</param>
        /// <exception cref="FeatureNotEnabledException">Location is switched off on the phone.</exception>
        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken = default(CancellationToken))
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            cancelToken.ThrowIfCancellationRequested();

            (double Latitude, double Longitude)? position = Phone.Location;
            if (position == null)
            {
                throw new FeatureNotEnabledException("Location services are not enabled on the device.");
            }
            return Task.FromResult(new Location(position.Value.Latitude, position.Value.Longitude));
        }
    }

    /// <summary>
    /// What <see cref="Geolocation.GetLocationAsync"/> is asked for.
    /// </summary>
    public class GeolocationRequest
    {
        /// <summary>
        /// Creates a request.
        /// </summary>
        /// <param name="accuracy">Wanted accuracy.</param>
        /// <param name="timeout">Longest wait for a position.</param>
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        /// <summary>Wanted accuracy.</summary>
        public GeolocationAccuracy DesiredAccuracy { get; }

        /// <summary>Longest wait for a position.</summary>
        public TimeSpan Timeout { get; }
    }

    /// <summary>
    /// Accuracy of a position request.
    /// </summary>
    public enum GeolocationAccuracy
    {
        /// <summary>The platform's default (medium).</summary>
        Default = 0,

        /// <summary>About 3000 m.</summary>
        Lowest = 1,

        /// <summary>About 1000 m.</summary>
        Low = 2,

        /// <summary>About 100 m.</summary>
        Medium = 3,

        /// <summary>About 10 m.</summary>
        High = 4,

        /// <summary>The best the phone can do.</summary>
        Best = 5
    }

    /// <summary>
    /// A position on the earth.
    /// </summary>
    public class Location
    {
        /// <summary>
        /// Creates a position.
        /// </summary>
        /// <param name="latitude">Latitude in degrees.</param>
        /// <param name="longitude">Longitude in degrees.</param>
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>Latitude in degrees.</summary>
        public double Latitude { get; set; }

        /// <summary>Longitude in degrees.</summary>
        public double Longitude { get; set; }
    }
}

/*
 * Stands in for the reverse geocoding of Xamarin.Essentials (Geocoding, Placemark); the served
 * 1.8.1 reference build throws off a phone. The phone UI's GetCurrentLocationDataContext turns a
 * position into an address with it. The phone host supplies no addresses, so the answer is always
 * an empty list, as a phone without a geocoding service gives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Turns positions into addresses.
    /// </summary>
    public static class Geocoding
    {
        /// <summary>
        /// Gets the addresses at a position; here always none.
        /// </summary>
        /// <param name="latitude">Latitude in degrees.</param>
        /// <param name="longitude">Longitude in degrees.</param>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            return Task.FromResult(Enumerable.Empty<Placemark>());
        }
    }

    /// <summary>
    /// An address.
    /// </summary>
    public class Placemark
    {
        /// <summary>Street.</summary>
        public string Thoroughfare { get; set; }

        /// <summary>House number.</summary>
        public string SubThoroughfare { get; set; }

        /// <summary>City or town.</summary>
        public string Locality { get; set; }

        /// <summary>ISO country code.</summary>
        public string CountryCode { get; set; }
    }
}

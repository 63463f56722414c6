/*
 * Holds optional device, app, culture, network and location details as nullable properties, so any
 * of them can stay null when unknown; the class has no logic of its own.
 */
using System;

namespace FENDANIA.Services
{
    public class AIRuntimeContext
    {
        public string? DevicePlatform { get; set; }
        public string? DeviceVersion { get; set; }
        public string? DeviceIdiom { get; set; }
        public string? DeviceManufacturer { get; set; }
        public string? DeviceModel { get; set; }
        public string? DeviceName { get; set; }

        public string? AppName { get; set; }
        public string? AppVersion { get; set; }
        public string? AppBuild { get; set; }

        public string? SystemCulture { get; set; }

        public string? NetworkAccess { get; set; }
        public string? NetworkProfiles { get; set; }

        /// <summary>
        /// Coordinates, accuracy and timestamp are each nullable, and a separate reason string sits
        /// beside them; nothing here ties these together, so readers must null-check each one.
        /// </summary>
        public double? LocationLatitude { get; set; }
        public double? LocationLongitude { get; set; }
        public double? LocationAccuracyMeters { get; set; }
        public DateTimeOffset? LocationTimestamp { get; set; }
        public string? LocationUnavailableReason { get; set; }
    }
}

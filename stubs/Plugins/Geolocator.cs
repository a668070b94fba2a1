// Stand-in for the Plugin.Geolocator package (not served here): the GPS of the device stand-in.
// The position is the one the device sets (the `gps LAT,LON [ADDRESS]` command); with none set the
// request fails as it does on a phone with GPS off. Called members only.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static Geolocator Current { get; } = new Geolocator();
    }

    public class Geolocator
    {
        public double DesiredAccuracy { get; set; }

        /// <summary>The device's position, null while GPS is off (set by the device).</summary>
        public Position DevicePosition { get; set; }

        /// <summary>The address the geocoder gives for the device's position (set by the device).</summary>
        public string DeviceAddress { get; set; }

        public Task<Position> GetPositionAsync(TimeSpan? timeout, CancellationToken? token = null, bool includeHeading = false)
        {
            token?.ThrowIfCancellationRequested();
            if (DevicePosition == null)
                throw new InvalidOperationException("Location services are not enabled on the device.");
            return Task.FromResult(DevicePosition);
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }
}

// Stand-in for the Xamarin.Forms.Maps package (not served here): positions, an empty map view
// and a geocoder that answers the address the device stand-in gives with its position.
// Called members only.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Geolocator;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        public double Meters { get; private set; }

        public static Distance FromMiles(double miles) => new Distance { Meters = miles * 1609.344 };
    }

    public class MapSpan
    {
        public Position Center { get; private set; }
        public Distance Radius { get; private set; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan { Center = center, Radius = radius };
    }

    public class Map : View
    {
        public Map(MapSpan region) => VisibleRegion = region;

        public MapSpan VisibleRegion { get; }
        public bool IsShowingUser { get; set; }
    }

    public class Geocoder
    {
        public Task<IEnumerable<string>> GetAddressesForPositionAsync(Position position)
        {
            var device = CrossGeolocator.Current;
            var found = device.DevicePosition != null && device.DeviceAddress != null;
            return Task.FromResult<IEnumerable<string>>(found ? new[] { device.DeviceAddress } : new string[0]);
        }
    }
}

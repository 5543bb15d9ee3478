/*
 * Registers itself with Android's LocationManager in Init and turns each GPS fix into a
 * LocationInfo kept as LastLocation. It raises LocationChanged for every fix and BearingChanged
 * only when the fix has a bearing. Until Init runs, IsGpsEnabled is false and no fix arrives.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.OS;
using Phx42.Services;
using Application = Android.App.Application;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Follows the GPS from Init on and keeps the last fix.
    /// </summary>
    public class LocationService : Java.Lang.Object, ILocationService, ILocationListener
    {
        private LocationManager locationManager;

        public event EventHandler<LocationChangedEventArgs> LocationChanged;

        public event EventHandler<BearingChangedEventArgs> BearingChanged;

        /// <summary>
        /// Null until the first fix.
        /// </summary>
        public LocationInfo LastLocation { get; private set; }

        public bool IsGpsEnabled => locationManager != null && locationManager.IsProviderEnabled(LocationManager.GpsProvider);

        public void Init()
        {
            locationManager = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
            // Asks for updates no more often than every 1000 ms and only after 1 m of movement,
            // delivered to this object's OnLocationChanged.
            locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 1000, 1, this);
        }

        public void OnLocationChanged(Location location)
        {
            // The timestamp is the phone's local time at the callback, not the fix's own time.
            LastLocation = new LocationInfo
            {
                LocationRetrievedDateTime = DateTime.Now,
                Bearing = location.Bearing,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Accuracy = location.Accuracy,
                Altitude = location.Altitude
            };
            LocationChanged?.Invoke(this, new LocationChangedEventArgs(LastLocation));
            if (location.HasBearing)
            {
                BearingChanged?.Invoke(this, new BearingChangedEventArgs(location.Bearing));
            }
        }

        /// <summary>
        /// Provider changes are not tracked, because IsGpsEnabled asks the manager each time.
        /// </summary>
        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }
    }
}

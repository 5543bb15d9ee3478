// Stands in for Android.Locations, Android.Media and Android.Net.Wifi of Mono.Android. The GPS
// fix is the PHX42_GPS setting (latitude,longitude[,altitude]; GPS is off when it is unset); the
// alarm sound and Wi-Fi changes show on the text screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Headless;

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        internal Location(double[] fix)
        {
            Latitude = fix[0];
            Longitude = fix[1];
            Altitude = fix.Length > 2 ? fix[2] : 0;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double Altitude { get; }
        public float Accuracy => 0;
        public float Bearing => 0;
        public bool HasBearing => false;
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        public bool IsProviderEnabled(string provider) => provider == GpsProvider && HostSettings.Gps != null;

        /// <summary>Delivers the fix on the UI thread, again whenever the setting changes.</summary>
        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener) => Task.Run(async () =>
        {
            // minDistanceM is ignored, and a new fix is sent only when the setting's text changes,
            // whereas Android also applies the distance threshold; OnProviderEnabled,
            // OnProviderDisabled and OnStatusChanged are never called here.
            string last = null;
            while (true)
            {
                var fix = IsProviderEnabled(provider) ? HostSettings.Gps : null;
                if (fix != null && fix != last)
                {
                    var location = new Location(fix.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                    UiThread.Post(() => listener.OnLocationChanged(location));
                }
                last = fix;
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(minTimeMs, 100)));
            }
        });
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Alarm = 4
    }

    public static class RingtoneManager
    {
        /// <summary>
        /// Gives the alarm URI whatever type is asked for, while Android gives the default URI of
        /// each ringtone type.
        /// </summary>
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/alarm_alert");

        public static Ringtone GetRingtone(Context context, Android.Net.Uri ringtoneUri) => new Ringtone();
    }

    public class Ringtone : Java.Lang.Object
    {
        public bool IsPlaying { get; private set; }

        public void Play()
        {
            IsPlaying = true;
            TextScreen.Notice("alarm sounding");
        }

        public void Stop()
        {
            if (IsPlaying) TextScreen.Notice("alarm stopped");
            IsPlaying = false;
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiConfiguration : Java.Lang.Object
    {
        public string Ssid { get; set; }
        public string PreSharedKey { get; set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        static readonly List<WifiConfiguration> networks = new List<WifiConfiguration>();

        public int AddNetwork(WifiConfiguration config)
        {
            lock (networks) networks.Add(config);
            return networks.Count - 1;
        }

        public bool EnableNetwork(int netId, bool attemptConnect)
        {
            WifiConfiguration network;
            lock (networks) network = netId >= 0 && netId < networks.Count ? networks[netId] : null;
            if (network != null && attemptConnect) TextScreen.Notice("Wi-Fi joined " + network.Ssid);
            return network != null;
        }
    }
}

/*
 * Adds a WPA network from the given SSID and passphrase and connects to it.
 */
using Android.Content;
using Android.Net.Wifi;
using Phx42.Services;
using Application = Android.App.Application;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Adds the WPA network and switches to it.
    /// </summary>
    public class WifiConnector : IWifiConnector
    {
        public void ConnectToWifi(string ssid, string password)
        {
            var wifiManager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
            // Android expects a plain-text SSID and passphrase wrapped in double quotes.
            var networkId = wifiManager.AddNetwork(new WifiConfiguration
            {
                Ssid = $"\"{ssid}\"",
                PreSharedKey = $"\"{password}\""
            });
            // The true argument disables the other saved networks, so the device switches to this
            // one.
            wifiManager.EnableNetwork(networkId, true);
        }
    }
}

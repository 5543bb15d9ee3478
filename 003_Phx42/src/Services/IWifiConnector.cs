/*
 * Connects to a Wi-Fi network given its SSID and password.
 */
namespace Phx42.Services
{
    public interface IWifiConnector
    {
        void ConnectToWifi(string ssid, string password);
    }
}

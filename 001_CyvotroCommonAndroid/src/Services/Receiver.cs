/*
 * Turns Bluetooth broadcasts into callbacks for AndroidBluetoothService. A found device becomes a
 * Device passed to OnDeviceDiscoveredFunc, the end of discovery calls OnDiscoveryCompleteFunc, and
 * other actions are ignored.
 */
using System;
using Android.Content;
using Android.Bluetooth;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Android.Services
{
    public class Receiver : BroadcastReceiver
    {
        public Action<IDevice> OnDeviceDiscoveredFunc;

        public Action OnDiscoveryCompleteFunc;

        public override void OnReceive(Context context, Intent intent)
        {
            switch (intent.Action)
            {
                case BluetoothDevice.ActionFound:
                    var device = (BluetoothDevice) intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // Devices that report no name are dropped here, so they never reach discovery
                    // listeners.
                    if (string.IsNullOrEmpty(device.Name))
                    {
                        return;
                    }

                    // RSSI arrives as a short; short.MinValue (-32768) marks a broadcast that
                    // carried no reading.
                    var rssi = intent.GetShortExtra(BluetoothDevice.ExtraRssi, short.MinValue);
                    OnDeviceDiscoveredFunc(new Device(device, rssi));
                    break;
                case BluetoothAdapter.ActionDiscoveryFinished:
                    if (OnDiscoveryCompleteFunc != null)
                    {
                        OnDiscoveryCompleteFunc();
                    }

                    break;
            }
        }
    }
}

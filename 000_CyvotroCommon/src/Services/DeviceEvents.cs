/*
 * Event payloads and handler delegates for device discovery, connection and reading updates. Two
 * styles coexist: most handlers take DeviceEventArgs or DevicesFoundEventArgs, which wrap
 * IDeviceService connections, while the last three take IDevice values directly. Each payload is
 * fixed at construction through a getter-only property.
 */
using System;

namespace Cyvotro.Common.Services
{
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(IDeviceService device)
        {
            Device = device;
        }

        public IDeviceService Device { get; }
    }

    public class DevicesFoundEventArgs : EventArgs
    {
        /// <summary>
        /// Keeps the caller's array itself, not a copy, so later changes to that array show through
        /// Devices.
        /// </summary>
        public DevicesFoundEventArgs(IDeviceService[] devices)
        {
            Devices = devices;
        }

        public IDeviceService[] Devices { get; }
    }

    public delegate void ConnectedHandler(DeviceEventArgs args);

    public delegate void DisconnectedHandler(DeviceEventArgs args);

    public delegate void ReconnectingHandler(DeviceEventArgs args);

    public delegate void ReconnectSuccessHandler(DeviceEventArgs args);

    public delegate void ReadingUpdatedHandler(DeviceEventArgs args);

    public delegate void DevicesFoundHandler(DevicesFoundEventArgs args);

    public delegate void DevicesRemovedHandler(DevicesFoundEventArgs args);

    public delegate void DeviceConnectedHandler(DeviceEventArgs args);

    public delegate void DeviceDisconnectedHandler(DeviceEventArgs args);

    public delegate void SignalStrengthUpdateHandler(DeviceEventArgs args);

    public delegate void DeviceDiscoveredHandler(IDevice[] devices);

    public delegate void DeviceRemovedHandler(IDevice device);

    public delegate void SignalStrengthUpdatedHandler(IDevice device);
}

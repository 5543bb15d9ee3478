/*
 * Stands in for device discovery with a fixed list of fake instruments and does no real connection
 * work. The constructor builds the list, and each FindDevices call rebuilds it, raises
 * DevicesFound with the new array, then raises DevicesFoundComplete. The enable, disable, stop,
 * disconnect and connect members do nothing, and this class never raises the other events.
 */
namespace Phx42.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using global::Cyvotro.Common.Devices.Services;
    using global::Cyvotro.Common.Services;

    public class MockDeviceManagerService : IDeviceManagerService
    {
        public MockDeviceManagerService()
        {
            this.NonPhxDevices = new List<string>();
            this.MakeDevices();
        }

        public event DevicesFoundHandler DevicesFound;

        public event DevicesRemovedHandler DevicesRemoved;

        public event DeviceConnectedHandler DeviceConnected;

        public event DeviceDisconnectedHandler DeviceDisconnected;

        public event EventHandler DevicesFoundComplete;

        public event SignalStrengthUpdateHandler SignalStrengthUpdate;

        /// <summary>
        /// Never assigned here, so it stays false.
        /// </summary>
        public bool IsSearching { get; }

        /// <summary>
        /// Never assigned here, so it stays null.
        /// </summary>
        public IDeviceService[] ConnectedDevices { get; }

        public IDeviceService[] Devices { get; protected set; }

        public List<string> NonPhxDevices { get; }

        public void Disable()
        {
        }

        public void DisconnectAll()
        {
        }

        public void Enable()
        {
        }

        public void FindDevices()
        {
            // A rebuild creates new mock instances on every call, so handlers receive fresh device
            // objects rather than the ones made in the constructor.
            this.MakeDevices();
            this.OnDevicesFound(new DevicesFoundEventArgs(this.Devices));
            this.OnDevicesFoundComplete();
        }

        private void MakeDevices()
        {
            var devices = new List<IPhxDeviceService>();

            // Runs for numbers 1 through 4; the D4 format pads with zeros, so 3 gives phx42-0003.
            for (int number = 1; number < 5; number++)
            {
                var serial = $"phx42-{number:D4}";
                devices.Add(new MockPhx42DeviceService(serial));
            }

            devices.Add(new MockPhx42DeviceService("phx42-6050"));
            devices.Add(new MockPhx42DeviceService("phx42-NewSerial0001"));
            devices.Add(new MockPhx21DeviceService("phx21-1000"));
            // A phx21 mock with a phx42-style serial; after this line the array holds eight
            // devices.
            devices.Add(new MockPhx21DeviceService("phx42-SIM10"));
            this.Devices = devices.ToArray();
        }

        public void StopFindingDevices()
        {
        }

        public async Task FindAndConnect(string phx42Serial)
        {
            // Completes at once without searching or connecting, and the serial is not used.
            await Task.FromResult(0);
        }

        protected virtual void OnDevicesFound(DevicesFoundEventArgs args)
        {
            this.DevicesFound?.Invoke(args);
        }

        protected virtual void OnDevicesFoundComplete()
        {
            this.DevicesFoundComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}

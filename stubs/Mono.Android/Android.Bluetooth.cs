// Stands in for Android.Bluetooth of Mono.Android. The adapter knows the devices named in
// PHX42_BT_DEVICES (name=host:port;...): discovery broadcasts ActionFound for each, then
// DiscoveryFinished, and an RFCOMM socket reaches the device over TCP at host:port.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Android.Content;
using Android.OS;
using Headless;
using Java.Util;

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

        bool enabled = true;
        int discovery;

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>The hardware address of this machine's first network interface.</summary>
        public string Address => string.Join(":", (NetworkInterface.GetAllNetworkInterfaces()
            .Select(n => n.GetPhysicalAddress().GetAddressBytes()).FirstOrDefault(b => b.Length == 6) ?? new byte[6]).Select(b => b.ToString("X2")));

        public bool IsDiscovering { get; private set; }

        public bool Enable() => enabled = true;

        public bool Disable() => !(enabled = false);

        public bool StartDiscovery()
        {
            if (!enabled) return false;
            var run = ++discovery;
            IsDiscovering = true;
            foreach (var entry in HostSettings.BluetoothDevices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('=');
                var found = new Intent(BluetoothDevice.ActionFound).Put(BluetoothDevice.ExtraDevice, new BluetoothDevice(parts[0].Trim(), parts[1].Trim()));
                UiThread.Post(() => { if (run == discovery) Context.SendBroadcast(found); });
            }
            UiThread.Post(() => { if (run == discovery) Finish(); });
            return true;
        }

        public bool CancelDiscovery()
        {
            if (!IsDiscovering) return false;
            discovery++;
            Finish();
            return true;
        }

        void Finish()
        {
            IsDiscovering = false;
            Context.SendBroadcast(new Intent(ActionDiscoveryFinished));
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraRssi = "android.bluetooth.device.extra.RSSI";

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        /// <summary>host:port where the device listens.</summary>
        public string Address { get; }

        /// <summary>
        /// Returns true but broadcasts nothing, whereas Android later sends a UUID broadcast with
        /// the device's service UUIDs.
        /// </summary>
        public bool FetchUuidsWithSdp() => true;

        /// <summary>
        /// An empty array whatever was fetched, while Android returns the cached UUIDs or null when
        /// none are known.
        /// </summary>
        public ParcelUuid[] GetUuids() => new ParcelUuid[0];

        /// <summary>
        /// The UUID is ignored, and the socket dials the device's host:port over TCP.
        /// </summary>
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(Address);
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        readonly string address;
        TcpClient client;

        internal BluetoothSocket(string address)
        {
            this.address = address;
        }

        public Stream InputStream => client?.GetStream();

        public Stream OutputStream => client?.GetStream();

        public void Connect()
        {
            var at = address.LastIndexOf(':');
            try
            {
                client = new TcpClient();
                client.Connect(address.Substring(0, at), int.Parse(address.Substring(at + 1)));
            }
            catch (SocketException e)
            {
                client = null;
                throw new IOException("read failed, socket might closed or timeout", e);
            }
        }

        public void Close() => client?.Close();
    }
}

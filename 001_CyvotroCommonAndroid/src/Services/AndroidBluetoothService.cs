/*
 * Wraps the default Android Bluetooth adapter for device discovery and serial RFCOMM connections.
 * The constructor registers a Receiver for found-device and discovery-finished broadcasts, and the
 * receiver's callbacks raise DeviceDiscovered and DeviceDiscoveryComplete. Connecting opens one
 * insecure RFCOMM socket at a time on SERIAL_UUID: a new connect closes the previous socket, and
 * InputStream, OutputStream and Disconnect act on whichever socket is current. Device carries the
 * platform BluetoothDevice that the connect methods need, so only Device instances can be passed
 * to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using Java.Util;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;

namespace Cyvotro.Common.Android.Services
{
    /// <summary>
    /// Snapshot of a discovered device. Name and Address are copied once from the platform device,
    /// and SignalStrength stays 0 unless the second constructor supplies the RSSI.
    /// </summary>
    public class Device : IDevice
    {
        public string Name { get; protected set; }
        public bool IsConnected { get; protected set; }
        public int SignalStrength { get; set; }
        public string Address { get; protected set; }
        internal BluetoothDevice BluetoothDevice { get; set; }

        public Device(BluetoothDevice bluetoothDevice)
        {
            BluetoothDevice = bluetoothDevice;
            Name = bluetoothDevice.Name;
            Address = bluetoothDevice.Address;
        }

        public Device(BluetoothDevice bluetoothDevice, int signalStrength)
        {
            BluetoothDevice = bluetoothDevice;
            Name = bluetoothDevice.Name;
            Address = bluetoothDevice.Address;
            SignalStrength = signalStrength;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class AndroidBluetoothService : IBluetoothService
    {
        #region Private Members

        /// <summary>
        /// Service record UUID used for every socket this class opens; the remote device must offer
        /// this service for a connect to succeed.
        /// </summary>
        private static readonly UUID SERIAL_UUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        private readonly Context context;
        private BluetoothAdapter bluetoothAdapter;
        private Receiver receiver;
        private BluetoothSocket bluetoothSocket;

        #endregion
        
        #region Public Members

        public string Address { get; protected set; }

        #endregion
        
        #region Events

        public event DeviceDiscoveredHandler DeviceDiscovered;

        public event EventHandler DeviceDiscoveryComplete;

        public event DeviceRemovedHandler DeviceRemoved;

        public event SignalStrengthUpdatedHandler SignalStrengthUpdated;
        #endregion

        #region Constructors

        /// <summary>
        /// Address stays null on a device with no Bluetooth adapter. One Receiver is registered for
        /// two broadcasts, so a single OnReceive handles both found devices and the end of
        /// discovery.
        /// </summary>
        public AndroidBluetoothService(Context context)
        {
            this.context = context;
            bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            Address = bluetoothAdapter?.Address;
            receiver = new Receiver
            {
                OnDeviceDiscoveredFunc = OnDeviceDiscovered,
                OnDiscoveryCompleteFunc = OnDeviceDiscoveryComplete
            };
           
        
            var intent = new IntentFilter(BluetoothDevice.ActionFound);
            context.RegisterReceiver(receiver, intent);

            intent = new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished);
            context.RegisterReceiver(receiver, intent);
        }

        #endregion
        
        #region Public Methods

        public Stream InputStream => bluetoothSocket?.InputStream;

        public Stream OutputStream => bluetoothSocket?.OutputStream;

        public void Enable()
        {
            bluetoothAdapter.Enable();
        }

        public void Disable()
        {
            bluetoothAdapter.Disable();
        }

        public void StartDiscovery ()
        {
            bluetoothAdapter?.StartDiscovery();
        }
        
        protected virtual void OnDeviceDiscovered(IDevice device)
        {
            var handler = DeviceDiscovered;
            // Copying to a local before invoking stops a subscriber that leaves between the null
            // check and the call from causing a null call. The device goes out as a one-element
            // array.
            handler?.Invoke(new[] {device});
        }


        /// <summary>
        /// Blocking connect without retries that returns only the output stream; the input stream
        /// stays reachable through InputStream. An IDevice that is not a Device makes the cast
        /// yield null.
        /// </summary>
        public Stream Connect(IDevice device)
        {
            var btd = (device as Device).BluetoothDevice;
            btd.FetchUuidsWithSdp();
            btd.GetUuids();

            // An insecure RFCOMM socket does not require an authenticated, encrypted link. Connect
            // below blocks until it succeeds or throws. A socket from an earlier connect is closed.
            bluetoothSocket?.Close();
            bluetoothSocket = btd.CreateInsecureRfcommSocketToServiceRecord(SERIAL_UUID);

            bluetoothSocket.Connect();

            return bluetoothSocket.OutputStream;
        }


        public void StopDiscovery()
        {
            bluetoothAdapter?.CancelDiscovery();
        }

        public void Disconnect(IDevice device)
        {
            bluetoothSocket.Close();
        }

        /// <summary>
        /// Casting to IBluetoothService selects the explicit Connect below, with its retries and
        /// StreamContainer result, rather than the public Connect that returns a single Stream.
        /// </summary>
        public StreamContainer Reconnect(IDevice device)
        {
            Disconnect(device);
            return ((IBluetoothService)this).Connect(device);
        }

        public bool IsSearching => bluetoothAdapter.IsDiscovering;

        public Task<string> Unpair(IDevice device)
        {
            throw new NotImplementedException();
        }

        public Task<string> Pair(IDevice device)
        {
            throw new NotImplementedException();
        }

        public Dictionary<string, IDevice> DiscoveredDevices { get; }

        protected virtual void OnDeviceDiscoveryComplete()
        {
            var handler = DeviceDiscoveryComplete;
            handler?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Retrying connect used by IBluetoothService callers and by Reconnect; on success it
        /// returns both socket streams, each wrapped in a StreamAdapter.
        /// </summary>
        StreamContainer IBluetoothService.Connect(IDevice device)
        {
            var btd = (device as Device).BluetoothDevice;
            btd.FetchUuidsWithSdp();


            bluetoothSocket?.Close();
            bluetoothSocket = btd.CreateInsecureRfcommSocketToServiceRecord(SERIAL_UUID);
            if (bluetoothSocket == null)
            {
                throw new Exception("Could not create BlueTooth socket");
            }

            try
            {
                // Try.Retry is handed the blocking Connect call with 5 and a 1500 ms span; if it
                // still throws, the catch below closes the socket and rethrows.
                Try.Retry(() =>
                {
                    bluetoothSocket.Connect();
                }, 5, TimeSpan.FromMilliseconds(1500));
            }
            catch (Exception)
            {
                // The socket of a connect that failed every retry is closed.
                bluetoothSocket.Close();
                throw;
            }
            // Both wrappers sit on the one current socket, so closing it through Disconnect or a
            // later connect ends both streams.
            return new StreamContainer
            {
                InputStream = new StreamAdapter(bluetoothSocket.InputStream),
                OutputStream = new StreamAdapter(bluetoothSocket.OutputStream)
            };
        }
    }
}

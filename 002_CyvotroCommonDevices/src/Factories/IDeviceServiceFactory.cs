/*
 * Contract for a factory that checks whether it handles a device name and builds a device service
 * from Bluetooth, device and file dependencies.
 */
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Devices.Factories
{
    public interface IDeviceServiceFactory
    {
        bool CanCreateServiceFrom(string deviceName);

        IDeviceService Create(IBluetoothService bluetoothService, IDevice device, IFileManager fileManager);
    }
}

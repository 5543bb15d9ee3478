/*
 * Takes a serial and asks the background service to keep its device service alive.
 */
using Cyvotro.Common.Devices.Services;

namespace Phx42.Services
{
    public interface IAnalyzerBackgroundService
    {
        void KeepAliveDeviceService(string serial);
    }
}

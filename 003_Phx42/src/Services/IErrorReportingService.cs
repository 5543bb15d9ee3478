/*
 * Attaches to a phx42 device service; reporting can be switched off and on as a whole, shown by
 * Enabled, or per error through an errorContains string.
 */
using Cyvotro.Common.Devices.Services;

namespace Phx42.Services
{
    public interface IErrorReportingService
    {
        bool Enabled { get; }
        void RegisterDevice(IPhx42DeviceService phx42DeviceService);
        void Disable();
        void Enable();
        void DisableError(string errorContains);
        void EnableError(string errorContains);
    }
}

/*
 * Holds a settable ppm alarm level and takes a phx42 device service to register.
 */
using Cyvotro.Common.Devices.Services;

namespace Phx42.Services
{
    public interface IAlarmService
    {
        int PpmAlarm{get;set;}
        void RegisterDevice(IPhx42DeviceService phx42DeviceService);
    }
}

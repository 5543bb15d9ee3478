/*
 * Starts the background service with the serial as its "serial" extra, which OnStartCommand
 * stores. Calling again while the service runs gives the same service the new serial.
 */
using Android.Content;
using Phx42.Services;
using Application = Android.App.Application;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Starts AnalyzerAndroidBackgroundService for the connected unit's serial.
    /// </summary>
    public class StartAnalyzerAndroidService : IAnalyzerBackgroundService
    {
        public void KeepAliveDeviceService(string serial)
        {
            var intent = new Intent(Application.Context, typeof(AnalyzerAndroidBackgroundService));
            intent.PutExtra(AnalyzerAndroidBackgroundService.SerialExtra, serial);
            Application.Context.StartService(intent);
        }
    }
}

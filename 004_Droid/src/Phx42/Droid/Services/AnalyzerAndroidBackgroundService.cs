using Android.App;
using Android.Content;
using Android.OS;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Keeps the app's process, and with it the connection to the analyzer, running while the app
    /// is in the background; MainActivity stops it when it is destroyed.
    /// </summary>
    [Service]
    public class AnalyzerAndroidBackgroundService : Service
    {
        public const string SerialExtra = "serial";

        public string Serial { get; private set; }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Serial = intent?.GetStringExtra(SerialExtra);
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }
}

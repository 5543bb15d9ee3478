// Stands in for the Android side of Xamarin.Essentials: Platform.Init, Browser.OpenAsync and
// DeviceDisplay.KeepScreenOn, on the Android stand-in.
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        internal static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }
    }

    public static class Browser
    {
        /// <summary>
        /// Opens the address in the device's browser.
        /// </summary>
        public static Task OpenAsync(string uri)
        {
            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri));
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Keeps the screen of the current activity on while set.
        /// </summary>
        public static bool KeepScreenOn
        {
            get => keepScreenOn;
            set
            {
                keepScreenOn = value;
                Platform.CurrentActivity?.Window.SetFlags(value ? WindowManagerFlags.KeepScreenOn : 0, WindowManagerFlags.KeepScreenOn);
            }
        }

        private static bool keepScreenOn;
    }
}

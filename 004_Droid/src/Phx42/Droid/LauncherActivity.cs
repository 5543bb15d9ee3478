using Android.App;
using Android.OS;

namespace Phx42.Droid
{
    /// <summary>
    /// The app's entry on the launcher: it starts MainActivity and closes.
    /// </summary>
    [Activity(Label = "PhxApp", Icon = "@drawable/icon", Theme = "@style/MyTheme", MainLauncher = true)]
    public class LauncherActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivity(typeof(MainActivity));
            Finish();
        }
    }
}

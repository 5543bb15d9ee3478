using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Application = Android.App.Application;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Asks the app's download page for the newest version. The page's address is the setting
    /// PHX42_STORE_URL, which answers with the newest version name; without one there is nothing
    /// to check.
    /// </summary>
    public class UpdateService
    {
        private static readonly string StoreUrl = System.Environment.GetEnvironmentVariable("PHX42_STORE_URL");

        public async Task<bool> CheckForUpdate()
        {
            if (string.IsNullOrEmpty(StoreUrl))
            {
                return false;
            }

            using (var http = new HttpClient())
            {
                var newest = (await http.GetStringAsync(StoreUrl)).Trim();
                var installed = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName;
                return new Version(newest) > new Version(installed);
            }
        }

        public void OpenDownloadPage()
        {
            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(StoreUrl));
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
    }
}

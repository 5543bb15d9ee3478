/*
 * Answers app and device questions from an Android Context: the Android ID secure setting, the
 * package name, version data from the PackageManager, and screen size. Each property queries the
 * platform anew on every read; nothing is cached.
 */
using Cyvotro.Common.Services;
using Android.Content;
using Android.Provider;

namespace Cyvotro.Common.Android.Services
{
    public class AndroidAppInfoService : IAppInfoService
    {
        private readonly Context _context;

        public AndroidAppInfoService(Context context)
        {
            _context = context;
        }

        public string DeviceId => Settings.Secure.GetString(_context.ContentResolver, Settings.Secure.AndroidId);

        public string PackageName => _context.PackageName;

        public string AppVersionName => _context.PackageManager.GetPackageInfo(_context.PackageName, 0).VersionName;

        public int AppVersionCode => _context.PackageManager.GetPackageInfo(_context.PackageName, 0).VersionCode;
        
        public double DeviceScreenWidth
        {
            get
            {
                var displayMetrics = _context.Resources.DisplayMetrics;
                // Dividing physical pixels by the display density gives density-independent
                // pixels, e.g. 1080 px at density 3.0 is 360 dp; Density is a float, so the
                // division keeps fractions.
                return displayMetrics.WidthPixels / displayMetrics.Density;
            }
        }

        /// <summary>
        ///     Height in device-independent pixels (dp)
        /// </summary>
        public double DeviceScreenHeight
        {
            get
            {
                var displayMetrics = _context.Resources.DisplayMetrics;
                return displayMetrics.HeightPixels / displayMetrics.Density;
            }
        }
    }
}

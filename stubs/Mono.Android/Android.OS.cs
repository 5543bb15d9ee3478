// Stands in for Android.OS of Mono.Android: the API level from PHX42_SDK_INT, storage folders from
// PHX42_DATA_DIR, and StatFs with the real figures of the disk holding a path.
using System.IO;
using Headless;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public class ParcelUuid : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Kitkat = 19
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)HostSettings.SdkInt;
        }
    }

    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(HostSettings.DataDir, type));

        /// <summary>All-files access is granted or denied like the other permissions.</summary>
        public static bool IsExternalStorageManager => HostSettings.GrantPermissions;
    }

    public class StatFs : Java.Lang.Object
    {
        readonly DriveInfo drive;

        public StatFs(string path)
        {
            drive = new DriveInfo(path);
        }

        public long TotalBytes => drive.TotalSize;

        public long AvailableBytes => drive.AvailableFreeSpace;
    }
}

// Part of the Android stand-in: the PHX42_* settings that play the device's configuration
// (storage folders, API level, the user's answer to permission requests, nearby Bluetooth devices)
// and the manifest the package manager reads.
using System;
using System.IO;
using System.Xml.Linq;

namespace Headless
{
    public static class HostSettings
    {
        static string Get(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        static string Root => Path.Combine(Path.GetTempPath(), "phx42");

        /// <summary>Primary external storage (Android's /storage/emulated/0).</summary>
        public static string DataDir => Get("PHX42_DATA_DIR", Path.Combine(Root, "storage", "emulated", "0"));

        /// <summary>The app's own folder (Android's /data/user/0/package).</summary>
        public static string AppDir => Get("PHX42_APP_DIR", Path.Combine(Root, "data"));

        /// <summary>Removable SD card root; none when unset.</summary>
        public static string SdCardDir => Get("PHX42_SDCARD_DIR", null);

        public static int SdkInt => int.Parse(Get("PHX42_SDK_INT", "35"));

        public static bool GrantPermissions => Get("PHX42_PERMISSIONS", "grant").Trim().ToLowerInvariant() != "deny";

        /// <summary>The GPS fix, latitude,longitude[,altitude]; GPS is off when unset.</summary>
        public static string Gps => Get("PHX42_GPS", null);

        /// <summary>name=host:port entries separated by ';'.</summary>
        public static string BluetoothDevices => Get("PHX42_BT_DEVICES", "");

        /// <summary>AndroidManifest.xml beside the launched assembly, read by the package manager.</summary>
        public static XElement Manifest { get; set; }

        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public static string PackageName => (string)Manifest?.Attribute("package") ?? "app";

        public static string VersionName => (string)Manifest?.Attribute(AndroidNs + "versionName");

        public static int VersionCode => (int?)Manifest?.Attribute(AndroidNs + "versionCode") ?? 0;

        internal static void LoadManifest(string folder)
        {
            var path = Path.Combine(folder, "AndroidManifest.xml");
            Manifest = File.Exists(path) ? XElement.Load(path) : null;
        }
    }
}

// Stands in for Android.Content (with .PM and .Res) of Mono.Android: contexts, intents, broadcast
// receivers delivered on the headless UI thread, permissions decided by PHX42_PERMISSIONS, the
// package manager reading AndroidManifest.xml, and the app's external files folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Headless;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string WifiService = "wifi";

        internal static readonly HashSet<string> Granted = new HashSet<string>();
        static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public string PackageName => HostSettings.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        public Resources Resources { get; } = new Resources();

        public Java.IO.File[] GetExternalFilesDirs(string type)
        {
            var roots = new[] { HostSettings.DataDir, HostSettings.SdCardDir }.Where(r => r != null);
            return roots.Select(root =>
            {
                var dir = Path.Combine(root, "Android", "data", PackageName, "files", type ?? "");
                Directory.CreateDirectory(dir);
                return new Java.IO.File(dir);
            }).ToArray();
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add((this, receiver, filter));
            return null;
        }

        /// <summary>Delivers the intent to each receiver registered for its action, on the UI thread.</summary>
        internal static void SendBroadcast(Intent intent)
        {
            lock (receivers)
                foreach (var (context, receiver, filter) in receivers.Where(r => r.filter.Actions.Contains(intent.Action)).ToList())
                    UiThread.Post(() => receiver.OnReceive(context, intent));
        }

        /// <summary>
        /// Each call builds a new manager here, while Android hands back the same service object
        /// from a context.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == LocationService ? new Android.Locations.LocationManager() : name == WifiService ? (Java.Lang.Object)new Android.Net.Wifi.WifiManager() : null;

        /// <summary>Below API 23 permissions are granted at install; from it, once a request was answered yes
        /// and while the user's answer (PHX42_PERMISSIONS) stays yes.</summary>
        public Permission CheckSelfPermission(string permission) =>
            HostSettings.SdkInt < 23 || HostSettings.GrantPermissions && Granted.Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>Creates the activity the intent names and calls its OnCreate, after the current work;
        /// an intent to view a URI shows on the text screen.</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Component == null)
            {
                TextScreen.Notice("opened " + (intent.Data?.ToString() ?? intent.Action));
                return;
            }
            // The new activity is not given the intent's extras, flags or data, unlike Android,
            // where the activity can read the intent that started it.
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            UiThread.Post(activity.Create);
        }

        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public void StartService(Intent service) => UiThread.Post(() =>
        {
            if (!Service.Started.TryGetValue(service.Component, out var instance))
            {
                instance = Service.Started[service.Component] = (Service)Activator.CreateInstance(service.Component);
                instance.OnCreate();
            }
            // Flags are always 0 and the start id always 1, while Android raises the start id with
            // each start of the same service.
            instance.OnStartCommand(service, 0, 1);
        });

        public bool StopService(Intent service)
        {
            if (!Service.Started.TryGetValue(service.Component, out var instance)) return false;
            Service.Started.Remove(service.Component);
            instance.OnDestroy();
            return true;
        }
    }

    public class ContentResolver
    {
        /// <summary>
        /// Does nothing, whereas Android records the grant so the URI stays readable after a
        /// restart, and throws when no such grant was offered.
        /// </summary>
        public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        internal Type Component { get; }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public ActivityFlags Flags { get; set; }

        internal string Type { get; private set; }

        internal List<string> Categories { get; } = new List<string>();

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        internal Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value as string : null;

        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var value) ? value as Java.Lang.Object : null;

        public short GetShortExtra(string name, short defaultValue) => extras.TryGetValue(name, out var value) && value is short s ? s : defaultValue;
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        internal List<string> Actions { get; } = new List<string>();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
        NewTask = 268435456
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0,
        Denied = -1
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    public class PackageManager
    {
        /// <summary>Version name and code come from AndroidManifest.xml.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) =>
            new PackageInfo { VersionName = HostSettings.VersionName, VersionCode = HostSettings.VersionCode };
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

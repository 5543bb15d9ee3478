// Part of the Android stand-in: plays the Android launcher. It lays out the app's folders the way
// Android gives them (HOME is the app's files folder, with the .local/share and .config folders
// .NET's special folders point into), loads the app's assemblies and starts, on the UI thread, the
// activity whose [Activity] attribute says MainLauncher = true.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;

namespace Headless
{
    public static class Launcher
    {
        public static void Start(Assembly app)
        {
            HostSettings.LoadManifest(Path.GetDirectoryName(app.Location));
            var files = Path.Combine(HostSettings.AppDir, "files");
            Directory.CreateDirectory(Path.Combine(files, ".local", "share"));
            Directory.CreateDirectory(Path.Combine(files, ".config"));
            Directory.CreateDirectory(HostSettings.DataDir);
            Environment.SetEnvironmentVariable("HOME", files);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            foreach (var reference in app.GetReferencedAssemblies())
                try { Assembly.Load(reference); }
                catch (FileNotFoundException) { }
            var launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                           ?? throw new InvalidOperationException("No activity of " + app.GetName().Name + " says MainLauncher = true.");
            UiThread.Start();
            TextScreen.HasQuit = false;
            UiThread.Post(() => Application.Context.StartActivity(launcher));
        }
    }
}

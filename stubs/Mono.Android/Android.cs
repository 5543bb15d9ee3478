// Stands in for the smaller parts of Mono.Android: Android.Resource and Android.Manifest ids,
// Android.Runtime, Android.Util, Android.Provider, Android.Net, Android.Views and Android.Widget.
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Views;
using Headless;

namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Content = 16908290;
            public const int Home = 16908332;
        }
    }

    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids are the constants compiled in; there is nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised for an exception that escapes work on the UI thread.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void Raise(RaiseThrowableEventArgs args) => UnhandledExceptionRaiser?.Invoke(null, args);
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    /// <summary>The headless screen: 1080 x 1920 pixels at density 3 (360 x 640 dp).</summary>
    public class DisplayMetrics
    {
        /// <summary>
        /// These are fixed values, while Android reports the real display of the device.
        /// </summary>
        public int WidthPixels => 1080;
        public int HeightPixels => 1920;
        public float Density => 3f;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>The Android id is this machine's id (/etc/machine-id), 16 hex digits.</summary>
            public static string GetString(ContentResolver resolver, string name) =>
                name == AndroidId && File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim().Substring(0, 16) : null;
        }
    }

    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri uri;

        Uri(System.Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// System.Uri throws on a relative or malformed string, unlike Android's Uri.Parse, which
        /// accepts any string without throwing.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));

        internal string Scheme => uri.Scheme;

        public string Path => System.Uri.UnescapeDataString(uri.AbsolutePath);

        /// <summary>The decoded path segments (a document id keeps its encoded slashes).</summary>
        internal string[] Segments => uri.AbsolutePath.Split('/').Select(System.Uri.UnescapeDataString).ToArray();

        public override string ToString() => uri.OriginalString;
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        internal (int left, int top, int right, int bottom) Padding { get; private set; }

        public void SetPadding(int left, int top, int right, int bottom) => Padding = (left, top, right, bottom);
    }

    public class Window : Java.Lang.Object
    {
        internal WindowManagerFlags Flags { get; private set; }

        internal bool DecorFitsSystemWindows { get; set; } = true;

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128
    }

    [Flags]
    public enum GravityFlags
    {
        Center = 17
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }
}

namespace Android.Widget
{
    public class TextView : View
    {
        public string Text { get; set; }
        public GravityFlags Gravity { get; set; }
        internal int MaxLines { get; private set; } = int.MaxValue;
        internal bool SingleLine { get; private set; }
        internal bool AllCaps { get; private set; }

        public void SetSingleLine(bool singleLine) => SingleLine = singleLine;

        public void SetMaxLines(int maxLines) => MaxLines = maxLines;

        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;

        /// <summary>The text as drawn.</summary>
        internal string Shown => AllCaps ? Text?.ToUpperInvariant() : Text;
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// The duration is ignored, and the text goes to the text screen only when Show is called.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => TextScreen.Notice("toast: " + text);
    }
}

namespace Android.Graphics
{
    /// <summary>Keeps the namespace that 004 names in a using.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Android.Text
{
    /// <summary>Keeps the namespace that 004 names in a using.</summary>
    internal static class NamespaceHolder
    {
    }
}

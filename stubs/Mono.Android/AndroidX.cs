// Stands in for the AndroidX bindings 004 calls: window insets (the headless screen has no system
// bars, so the insets are zero) and DocumentFile over tree URIs of the headless storage.
using System.IO;
using System.Linq;
using Android.Content;
using Android.Views;
using AndroidX.Core.Graphics;
using Headless;

namespace AndroidX.Core.Content
{
    /// <summary>Keeps the namespace that 004 names in a using.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace AndroidX.Core.Graphics
{
    public class Insets : Java.Lang.Object
    {
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

namespace AndroidX.Core.View
{
    public interface IOnApplyWindowInsetsListener
    {
        WindowInsetsCompat OnApplyWindowInsets(global::Android.Views.View v, WindowInsetsCompat insets);
    }

    public class WindowInsetsCompat : Java.Lang.Object
    {
        public Insets GetInsets(int typeMask) => new Insets();

        public static class Type
        {
            public static int SystemBars() => 7;
        }
    }

    public static class WindowCompat
    {
        public static void SetDecorFitsSystemWindows(Window window, bool decorFitsSystemWindows) => window.DecorFitsSystemWindows = decorFitsSystemWindows;
    }

    public static class ViewCompat
    {
        /// <summary>The listener gets the screen's insets once, after the current work.</summary>
        public static void SetOnApplyWindowInsetsListener(global::Android.Views.View v, IOnApplyWindowInsetsListener listener) =>
            UiThread.Post(() => listener.OnApplyWindowInsets(v, new WindowInsetsCompat()));
    }
}

namespace AndroidX.DocumentFile.Provider
{
    /// <summary>A file or folder of the headless storage; content URIs of the external storage
    /// provider ("primary:" documents) map into PHX42_DATA_DIR.</summary>
    public class DocumentFile : Java.Lang.Object
    {
        readonly string path;

        DocumentFile(string path)
        {
            this.path = path;
        }

        public static DocumentFile FromTreeUri(Context context, Android.Net.Uri treeUri)
        {
            if (treeUri.Scheme == "file") return new DocumentFile(treeUri.Path);
            var segments = treeUri.Segments;
            var id = segments.Length > 4 && segments[3] == "document" ? segments[4] : segments[2];
            return new DocumentFile(Path.Combine(HostSettings.DataDir, id.Substring(id.IndexOf(':') + 1)));
        }

        public DocumentFile[] ListFiles() => Directory.Exists(path)
            ? Directory.EnumerateFileSystemEntries(path).OrderBy(p => p).Select(p => new DocumentFile(p)).ToArray()
            : new DocumentFile[0];
    }
}

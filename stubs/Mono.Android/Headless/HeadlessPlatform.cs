// Part of the Android stand-in: the headless Xamarin.Forms platform that Forms.Init installs in
// place of the Android renderers (Device.PlatformServices, device info, system resources, renderer
// registration); its timers and main-thread calls run on the UI thread.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Headless
{
    class HeadlessPlatform : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        internal static void Init()
        {
            Device.PlatformServices = new HeadlessPlatform();
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            TextScreen.Subscribe();
        }

        public bool IsInvokeRequired => !UiThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub, whereas Xamarin.Forms on Android reads the theme from the
        /// device's UI mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => UiThread.Post(action);

        public Ticker CreateTicker() => new HeadlessTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Body: case NamedSize.Subtitle: return 16;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Throws in this stub, whereas Xamarin.Forms on Android returns a store backed by the
        /// app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The headless platform has no isolated storage.");

        /// <summary>
        /// Only queues a notice for the next printed screen, whereas Xamarin.Forms on Android
        /// starts an activity to view the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => TextScreen.Notice("opened " + uri);

        /// <summary>Like Android's handler: the next tick is scheduled after the callback returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => UiThread.Post(() =>
            {
                if (callback()) StartTimer(interval, callback);
            }));

        public void QuitApplication() => TextScreen.Quit();

        /// <summary>Views are not drawn, so every view measures as one line of text.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        class HeadlessTicker : Ticker
        {
            Timer timer;
            int pending;

            protected override void EnableTimer() => timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref pending, 1) == 0)
                    UiThread.Post(() => { pending = 0; SendSignals(); });
            }, null, 16, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        class HeadlessDeviceInfo : DeviceInfo
        {
            static readonly global::Android.Util.DisplayMetrics metrics = new global::Android.Util.DisplayMetrics();

            public override Size PixelScreenSize => new Size(metrics.WidthPixels, metrics.HeightPixels);

            public override Size ScaledScreenSize => new Size(metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density);

            public override double ScalingFactor => metrics.Density;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// Gives an empty dictionary in this stub, whereas the Android provider fills it with
            /// the system styles that Device.Styles refers to.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}

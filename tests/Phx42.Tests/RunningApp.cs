using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Headless;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// The program as a user starts it: the portal stand-in on 127.0.0.1, then the Android
    /// stand-in, which starts the launcher activity. The Android stand-in keeps its state per
    /// process, so the program starts once and every job test begins on the discovery page.
    /// </summary>
    public static class RunningApp
    {
        public const string User = "tech@example.com";
        public const string Password = "Phx42&Field!";

        private static readonly object StartLock = new object();
        private static bool started;

        public static string DataDir { get; private set; }

        public static string PortalUrl { get; private set; }

        public static void Start()
        {
            lock (StartLock)
            {
                if (started)
                {
                    return;
                }

                var root = Directory.CreateTempSubdirectory("phx42-tests").FullName;
                DataDir = Path.Combine(root, "storage");
                Environment.SetEnvironmentVariable("PHX42_DATA_DIR", DataDir);
                Environment.SetEnvironmentVariable("PHX42_APP_DIR", Path.Combine(root, "app"));
                Environment.SetEnvironmentVariable("PHX42_GPS", "40.0,-105.0");
                var port = FreePort();
                SupportPortal.Build(port).StartAsync().GetAwaiter().GetResult();
                PortalUrl = $"http://127.0.0.1:{port}";
                Environment.SetEnvironmentVariable("PHX42_PORTAL_URL", PortalUrl);
                Launcher.Start(typeof(Phx42.Droid.MainActivity).Assembly);
                started = true;
            }

            Do("wait phx42-SIM10");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs one text-screen command and gives its reply with the screen after it.
        /// </summary>
        public static string Do(string command)
        {
            var reply = TextScreen.Do(command);
            Assert.Null(UiThread.Crash);
            return reply;
        }

        /// <summary>
        /// Starts the program, or opens its main activity again as the user does from the
        /// launcher, so a job test begins on a fresh discovery page. The app's portal client reads
        /// PHX42_PORTAL_URL when the app starts: the portal stand-in, or the portal named.
        /// </summary>
        public static string Home(string portalUrl = null)
        {
            if (!started && portalUrl == null)
            {
                Start();
                return Do("show");
            }

            if (!started) Start();
            Environment.SetEnvironmentVariable("PHX42_PORTAL_URL", portalUrl ?? PortalUrl);
            var before = UiThread.Invoke(() => Xamarin.Forms.Application.Current);
            UiThread.Post(() => Android.App.Application.Context.StartActivity(typeof(Phx42.Droid.MainActivity)));
            var deadline = DateTime.Now.AddSeconds(30);
            while (UiThread.Invoke(() => Xamarin.Forms.Application.Current) == before && DateTime.Now < deadline)
            {
                Task.Delay(50).Wait();
            }

            return Do("wait phx42-SIM10");
        }

        /// <summary>
        /// The view model of the page on top of the main navigation page.
        /// </summary>
        public static T PageModel<T>() => (T)UiThread.Invoke(() => ((Xamarin.Forms.NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage.BindingContext);

        /// <summary>
        /// Fills the portal login page on show and taps Login.
        /// </summary>
        public static string Login(string user = User, string password = Password)
        {
            Do("type Email " + user);
            Do("type Password " + password);
            return Do("tap Login");
        }

        /// <summary>
        /// Connects to the unit from the discovery page on show and waits for its readings page.
        /// </summary>
        public static string Connect(string unit)
        {
            Do("tap " + unit);
            Do("tap Connect");
            return Do("wait LimitedReadingsPage");
        }

        /// <summary>
        /// The unit as the portal stand-in holds it, once until holds (the app may send it in the
        /// background) or after about 10 s.
        /// </summary>
        public static JObject PortalUnit(string serial, Func<JObject, bool> until)
        {
            using var http = new HttpClient();
            for (var i = 0; ; i++)
            {
                var unit = JObject.Parse(http.GetStringAsync($"{PortalUrl}/api/units/{serial}").Result);
                if (until(unit) || i == 40) return unit;
                Task.Delay(250).Wait();
            }
        }
    }
}

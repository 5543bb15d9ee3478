using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android.Content.PM;
using Cyvotro.Common.Android.IO;
using Cyvotro.Common.Android.Net;
using Cyvotro.Common.Android.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Headless;
using Phx42.Droid;
using Phx42.Droid.Services;
using Phx42.Views.Controls;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// 001's jobs on the Android stand-in, and MainActivity's branches, in the running app.
    /// </summary>
    public class AndroidTests
    {
        [Fact]
        public void FileManagerKeepsFilesAndBacksThemUpInternallyOnTheSdCardAndCompressed()
        {
            RunningApp.Start();
            var files = new AndroidFileManager();
            var dir = Path.Combine(files.DataDirectory, "FileManagerTest");
            files.CreateDirectory(dir);
            var a = Path.Combine(dir, "a.txt");
            var b = Path.Combine(dir, "b.txt");
            files.WriteAllText(a, "one");
            // The expected text below is "onetwo" plus one line ending, so WriteAllText adds no
            // line ending and AppendToFile ends what it adds with Environment.NewLine.
            files.AppendToFile(a, "two");
            // Copying to a temporary name and then moving it onto b exercises both calls; only the
            // move leaves b in place.
            files.CopyFile(a, b + ".tmp");
            files.MoveFile(b + ".tmp", b);
            Assert.Equal("onetwo" + Environment.NewLine, files.ReadAllText(b));
            // GetFiles returns full paths in no promised order, so they are sorted before the
            // comparison.
            Assert.Equal(new[] { a, b }, files.GetFiles(dir).OrderBy(f => f));
            // The hash is a 40-character string, and identical content gives identical hashes
            // whatever the file name.
            Assert.Equal(40, files.GetFileHash(a).Length);
            Assert.Equal(files.GetFileHash(a), files.GetFileHash(b));
            // Afterwards b holds only the byte 42, so OpenWrite replaces the earlier "onetwo"
            // content instead of writing over its start.
            using (var stream = files.OpenWrite(b)) stream.WriteByte(42);
            Assert.Equal(new byte[] { 42 }, files.ReadAllBytes(b));
            files.DeleteFile(b);
            // OpenRead on a file that no longer exists returns null rather than throwing.
            Assert.Null(files.OpenRead(b));
            Assert.InRange(files.GetStorageAvailableBytes(dir), 1, files.GetStorageTotalBytes(dir));
            // The used share is a fraction from 0 to 1, not a percentage from 0 to 100.
            Assert.InRange(files.GetStorageUsedPercentage(dir), 0f, 1f);

            // Without an SD card only the internal backup is written, and a file backup asked for
            // outside fails.
            Assert.Null(files.ExternalBackupDirectory);
            // The name is a relative path with '/', and it lands in a Test subfolder of the
            // internal backup directory.
            files.BackupAllBytes(new byte[] { 1 }, "Test/bytes.bin");
            Assert.True(File.Exists(Path.Combine(files.InternalBackupDirectory, "Test", "bytes.bin")));
            // xUnit's Throws<Exception> matches only the exact base Exception type, so this
            // asserts that the plain Exception type is thrown.
            Assert.Throws<Exception>(() => files.BackupFile(a, backupFileLocations: BackupFileLocations.External));

            // The SD card is an "sdcard" folder next to the app data directory. The external
            // backup directory is then Android/data/<package> under it, as the next line checks.
            Environment.SetEnvironmentVariable("PHX42_SDCARD_DIR", Path.Combine(Path.GetDirectoryName(RunningApp.DataDir), "sdcard"));
            try
            {
                Assert.EndsWith(Path.Combine("sdcard", "Android", "data", "com.cyvotro.phx42"), files.ExternalBackupDirectory);
                files.BackupAllText("log", "Test/text.txt", BackupFileLocations.Internal | BackupFileLocations.External);
                // A ".zip" target stores the file compressed, with an entry named after the source
                // file ("a.txt").
                files.BackupFile(a, "Test/a.zip", BackupFileLocations.External);
                Assert.Equal("log", File.ReadAllText(Path.Combine(files.ExternalBackupDirectory, "Test", "text.txt")));
                Assert.Equal("log", File.ReadAllText(Path.Combine(files.InternalBackupDirectory, "Test", "text.txt")));
                using (var zip = ZipFile.OpenRead(Path.Combine(files.ExternalBackupDirectory, "Test", "a.zip")))
                using (var entry = new StreamReader(zip.GetEntry("a.txt").Open()))
                    Assert.Equal("onetwo" + Environment.NewLine, entry.ReadToEnd());

                // Cleaning deletes what the selector picks and prunes the folders left empty.
                files.CleanBackupLocations(f => Path.GetFileName(Path.GetDirectoryName(f)) == "Test", BackupFileLocations.Internal | BackupFileLocations.External);
                // Both Test folders are gone, not just emptied, once every file in them was
                // selected.
                Assert.False(Directory.Exists(Path.Combine(files.ExternalBackupDirectory, "Test")));
                Assert.False(Directory.Exists(Path.Combine(files.InternalBackupDirectory, "Test")));
            }
            finally
            {
                // Cleared so that later tests see no SD card again.
                Environment.SetEnvironmentVariable("PHX42_SDCARD_DIR", null);
            }
        }

        [Fact]
        public async Task BluetoothDiscoversTheNamedDevicesNearbyAndConnectsToOne()
        {
            RunningApp.Start();
            // Port 0 lets the system pick a free port; this listener plays the unit at the far end
            // of the link.
            var unit = new TcpListener(IPAddress.Loopback, 0);
            unit.Start();
            // The entries are split by ';' and each has the form name=host:port. The second entry
            // has an empty name and should be dropped by discovery.
            Environment.SetEnvironmentVariable("PHX42_BT_DEVICES", $"phx42-BT01=127.0.0.1:{((IPEndPoint)unit.LocalEndpoint).Port};=127.0.0.1:1");
            try
            {
                var bluetooth = new AndroidBluetoothService(Android.App.Application.Context);
                var found = new List<IDevice>();
                var finished = new TaskCompletionSource<bool>();
                // DeviceDiscovered delivers devices in batches, so each batch is appended.
                bluetooth.DeviceDiscovered += devices => found.AddRange(devices);
                bluetooth.DeviceDiscoveryComplete += (s, e) => finished.TrySetResult(true);
                bluetooth.StartDiscovery();
                // The ten-second cap makes a missing completion event fail the test instead of
                // hanging it.
                await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

                // The device with no name is dropped; with no RSSI reported the strength is the lowest.
                var device = Assert.IsType<Device>(Assert.Single(found));
                Assert.Equal("phx42-BT01", device.Name);
                Assert.Equal(short.MinValue, device.SignalStrength);

                // Accepting starts before Connect and is awaited after it, so the test holds the
                // server end of the socket that Connect opens.
                var accepted = unit.AcceptTcpClientAsync();
                var streams = ((IBluetoothService)bluetooth).Connect(device);
                using var link = await accepted;
                // Bytes written to OutputStream must come out of the server socket, and the reply
                // must come back through InputStream; both directions are checked with four bytes
                // each.
                streams.OutputStream.Write(Encoding.ASCII.GetBytes("ping"));
                var buffer = new byte[4];
                await link.GetStream().ReadExactlyAsync(buffer);
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                link.GetStream().Write(Encoding.ASCII.GetBytes("pong"));
                streams.InputStream.ReadExactly(buffer);
                Assert.Equal("pong", Encoding.ASCII.GetString(buffer));
                bluetooth.Disconnect(device);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PHX42_BT_DEVICES", null);
                unit.Stop();
            }
        }

        [Fact]
        public async Task ARequestThroughTheAndroidAdapterReachesTheServerAndAFailedStatusThrows()
        {
            RunningApp.Start();
            // POSTs an empty JSON array, and the response body must be that same "[]" with status
            // 200.
            var post = new AndroidHttpWebRequestAdapter(RunningApp.PortalUrl + "/api/recentunits") { Method = "POST", ContentType = "application/json" };
            using (var body = new StreamWriter(await post.GetRequestStreamAsync())) await body.WriteAsync("[]");
            using (var response = await post.GetResponseAsync())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("[]", await reader.ReadToEndAsync());
            }

            var denied = new AndroidHttpWebRequestAdapter(new Uri(RunningApp.PortalUrl + "/api/user"));
            // Basic authorization carries the base64 of "<user>:wrong", a known user with a wrong
            // password.
            denied.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(RunningApp.User + ":wrong"));
            // A failing status surfaces as a WebException, and its Response still carries the 401.
            var error = await Assert.ThrowsAsync<WebException>(denied.GetResponseAsync);
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void PermissionsDeniedOrGrantedBothEndWithTheAppLoaded()
        {
            RunningApp.Start();
            // With "deny" the permission requests are refused, yet Home must still reach the
            // discovery page.
            Environment.SetEnvironmentVariable("PHX42_PERMISSIONS", "deny");
            try
            {
                Assert.Contains("=== DeviceDiscoveryPage ===", RunningApp.Home());
                Assert.Equal(Permission.Denied, MainActivity.Instance.CheckSelfPermission(Android.Manifest.Permission.BluetoothScan));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PHX42_PERMISSIONS", null);
            }

            // Once the variable is cleared, a fresh Home run is granted the Bluetooth scan
            // permission.
            Assert.Contains("=== DeviceDiscoveryPage ===", RunningApp.Home());
            Assert.Equal(Permission.Granted, MainActivity.Instance.CheckSelfPermission(Android.Manifest.Permission.BluetoothScan));
        }

        [Fact]
        public async Task ACancelledFilePickComesBackAsNull()
        {
            RunningApp.Start();
            // PickFile starts on the UI thread and returns a task that stays pending while the
            // screen shows the waiting prompt.
            var pick = UiThread.Invoke(new FilePicker().PickFile);
            Assert.Contains("(waiting for a file", RunningApp.Do("show"));
            // Answering the pick without a path counts as a cancel, so the task completes with
            // null.
            RunningApp.Do("file");
            Assert.Null(await pick.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ACustomBackActionRunsInsteadOfGoingBackFromTheBackButtonAndTheToolbarHome()
        {
            RunningApp.Home();
            var runs = 0;
            var page = new CustomBackContentPage { Title = "Custom Back", CustomBackButtonAction = () => runs++ };
            UiThread.Invoke(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(page));
            // Waits until the pushed page is on screen before sending keys to it.
            RunningApp.Do("wait Custom Back");

            // The hardware back key and the toolbar home ("up") both stay on the page and each run
            // the action once, so the count reaches 2.
            Assert.Contains("=== Custom Back ===", RunningApp.Do("back"));
            Assert.Contains("=== Custom Back ===", RunningApp.Do("up"));
            Assert.Equal(2, runs);

            // With no action set, back navigates normally again.
            page.CustomBackButtonAction = null;
            Assert.Contains("=== DeviceDiscoveryPage ===", RunningApp.Do("back"));
        }
    }
}

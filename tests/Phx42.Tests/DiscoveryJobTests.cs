using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using DryIoc;
using Newtonsoft.Json.Linq;
using Phx42.Models;
using Phx42.Services;
using SQLite;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// Finding and connecting to an analyzer, live readings and the alarm, disconnecting, and the
    /// hidden settings page, on the simulated units and the portal stand-in.
    /// </summary>
    public class DiscoveryJobTests : IDisposable
    {
        /// <summary>
        /// The simulated units poll until told to stop, and every reading is news for the main
        /// thread, so the unit a test connected stops polling after it.
        /// </summary>
        public void Dispose()
        {
            (StaticData.CurrentDevice as IPhx42DeviceService)?.StopPollingData();
            (StaticData.CurrentDevice as MockPhx21DeviceService)?.StopPollingData();
        }

        static SQLiteConnection Db() => new SQLiteConnection(StaticData.Container.Resolve<DatabaseSettings>().DatabasePath);

        [Fact]
        public void FindAndConnectToAPhx42StoresItsPortalSettingsAndReportsBack()
        {
            var screen = RunningApp.Home();
            Assert.Contains("(Connect) disabled", screen);
            var seen = Db().Table<Phx42LastSeen>().ToArray().Select(s => s.SerialId).ToArray();
            Assert.Contains("phx42-NewSerial0001", seen);
            Assert.DoesNotContain("phx21-1000", seen);
            Assert.DoesNotContain("phx42-SIM10", seen);

            Assert.Contains("(empty list)", RunningApp.Do("tap Refresh"));
            RunningApp.Do("wait phx42-SIM10");
            screen = RunningApp.Connect("phx42-0004");
            Assert.Contains("=== LimitedReadingsPage ===", screen);
            Assert.Contains("phx42-0004", screen);
            Assert.NotNull(Db().Find<UnitSettings>("phx42-0004"));
            Assert.NotNull(Db().Find<ProductSettings>(1));

            var unit = RunningApp.PortalUnit("phx42-0004", u => u["LastSeen"] != null && u["Mac"].Type != JTokenType.Null
                && u["P2InH"] != null && (string)u["Firmware"] == "4.0");
            Assert.Equal("phx42-0004", (string)unit["LastSeen"]["SerialId"]);
            Assert.Equal(40.0, (double)unit["LastSeen"]["Latitude"]);
            Assert.Equal("6789", (string)unit["Mac"]);
            Assert.Equal(0m, (decimal)unit["P2InH"]);
            Assert.Equal("4.0", (string)unit["Firmware"]);
        }

        [Fact]
        public void APhx21GoesStraightToReadingsAndIgnitesAndUnignites()
        {
            RunningApp.Home();
            var screen = RunningApp.Connect("phx21-1000");
            Assert.Contains("PPM  N/A", screen);
            Assert.Null(Db().Find<UnitSettings>("phx21-1000"));
            RunningApp.Do("tap Ignite");
            Assert.Contains("PPM  111", RunningApp.Do("wait Unignite"));
            RunningApp.Do("tap Unignite");
            Assert.Contains("PPM  N/A", RunningApp.Do("wait (Ignite)"));
        }

        [Fact]
        public void LiveReadingsFollowTheUnitUntilTheUnitDrops()
        {
            RunningApp.Home();
            var screen = RunningApp.Connect("phx42-0001");
            foreach (var reading in new[] { "PPM  1.23", "H2 status  Standby", "PSI", "Charging Status  Discharging", "Battery Level  Full" })
            {
                Assert.Contains(reading, screen);
            }
            Assert.DoesNotContain("(Sleep)", screen);
            for (var i = 0; i < 5; i++)
            {
                RunningApp.Do("tap PPM");
            }
            // The page's BlankDialog moves the page's content out and back, which binds the buttons
            // again; a button bound to a command then takes its IsEnabled from the command (Sleep
            // shows enabled) until the next reading sets SleepEnabled, so wait for that state.
            screen = RunningApp.Do("wait (Sleep) disabled");
            Assert.Contains("[4] (Sleep) disabled", screen);
            RunningApp.Do("tap Ignite");
            // The polling handler reads IsRunning once for Ignite and again for Sleep, so for one
            // poll both can show enabled; wait for the state it settles in.
            screen = RunningApp.Do("wait (Ignite) disabled  [4] (Sleep)  [");
            Assert.Contains("(Ignite) disabled", screen);
            Assert.Contains("(Off) disabled", screen);

            // A page opened from the menu starts the unit's polling again; one loop still polls it
            // (after the last pass of the one it replaced).
            RunningApp.Do("up");
            RunningApp.Do("tap About");
            RunningApp.Do("wait AboutPage");
            RunningApp.Do("up");
            var threads = new List<int>();
            var polled = new TaskCompletionSource<bool>();
            EventHandler<DataPolledEventArgs> count = (s, e) =>
            {
                lock (threads) threads.Add(Environment.CurrentManagedThreadId);
                if (threads.Count >= 12) polled.TrySetResult(true);
            };
            StaticData.CurrentDevice.PhxDataPolled += count;
            Assert.True(polled.Task.Wait(TimeSpan.FromSeconds(30)));
            StaticData.CurrentDevice.PhxDataPolled -= count;
            lock (threads) Assert.Single(threads.Skip(2).Distinct());

            Task.Run(() => ((IDeviceService)StaticData.CurrentDevice).Disconnect());
            RunningApp.Do("wait phx42-0001 disconnected.");
            Assert.Contains("=== DeviceDiscoveryPage ===", RunningApp.Do("answer OK"));
        }

        [Fact]
        public void OnAPhoneInGermanTheReadingsAndTheAlarmReadTheUnitsDecimalPoint()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                RunningApp.Home();
                RunningApp.Connect("phx42-0001");
                Assert.Contains("PPM  1,23", RunningApp.Do("wait PPM  1,"));
                // The unit sends 1.2345: an alarm at 1 PPM sounds, and one at 2 PPM stops it.
                Assert.Contains("(alarm sounding)", SaveAlarm("1", "alarm sounding"));
                Assert.Contains("(alarm stopped)", SaveAlarm("2", "alarm stopped"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
                SaveAlarm("1000", "PPM  1.23");
            }
        }

        /// <summary>Saves the alarm level on the settings page and waits for the notice.</summary>
        static string SaveAlarm(string ppm, string notice)
        {
            RunningApp.Do("up");
            RunningApp.Do("tap Settings");
            RunningApp.Do("wait SettingsPage");
            RunningApp.Do("type 1 " + ppm);
            var screen = RunningApp.Do("tap Save");
            return screen.Contains(notice) ? screen : RunningApp.Do("wait " + notice);
        }

        [Fact]
        public void DisconnectFromTheMenuReturnsToDiscovery()
        {
            RunningApp.Home();
            RunningApp.Connect("phx42-0002");
            RunningApp.Do("tap hamburger");
            RunningApp.Do("tap Disconnect");
            var screen = RunningApp.Do("wait phx42-0002 disconnected.");
            Assert.Contains("=== DeviceDiscoveryPage ===", screen);
            Assert.Contains("phx42-0002 disconnected.", screen);
            RunningApp.Do("answer OK");
        }

        [Fact]
        public void TheHiddenSettingsPageStoresPortalSettingsThatAConnectWithoutThePortalUses()
        {
            RunningApp.Home();
            Db().Execute("delete from UnitSettings where Phx42SerialNumber = ?", "phx42-0003");
            for (var i = 0; i < 8; i++)
            {
                RunningApp.Do("tap Connect To");
            }
            RunningApp.Do("tap Get Product Settings");
            Assert.Contains("Retrieved Product Settings", RunningApp.Do("wait Retrieved"));
            RunningApp.Do("answer OK");
            RunningApp.Do("type 2 phx42-0003");
            RunningApp.Do("tap Get Unit Settings");
            Assert.Contains("Retrieved data for phx42-0003", RunningApp.Do("wait Retrieved"));
            RunningApp.Do("answer OK");
            Assert.NotNull(Db().Find<UnitSettings>("phx42-0003"));
            RunningApp.Do("type 2 phx42-9999");
            RunningApp.Do("tap Get Unit Settings");
            Assert.Contains("Error getting data for phx42-9999.", RunningApp.Do("wait Error"));
            RunningApp.Do("answer OK");

            RunningApp.Home($"http://127.0.0.1:{RunningApp.FreePort()}");
            var screen = RunningApp.Connect("phx42-0003");
            Assert.Contains("=== LimitedReadingsPage ===", screen);
            Assert.Contains("phx42-0003", screen);
        }

        [Fact]
        public void WithoutThePortalAUnitWithNoStoredSettingsNeedsTheInternetAndIsDisconnected()
        {
            RunningApp.Home($"http://127.0.0.1:{RunningApp.FreePort()}");
            Db().Execute("delete from UnitSettings where Phx42SerialNumber = ?", "phx42-6050");
            RunningApp.Do("tap phx42-6050");
            RunningApp.Do("tap Connect");
            var screen = RunningApp.Do("wait Need an Internet connection");
            Assert.Contains("Need an Internet connection with access to", screen);
            RunningApp.Do("answer OK");
            Assert.Contains("Disconnected", RunningApp.Do("wait Disconnected"));
        }
    }
}

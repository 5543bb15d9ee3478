/*
 * Runs device jobs end to end through the screens of the running app. Each step is a text command
 * sent through RunningApp.Do, which returns the rendered screen text. The jobs are calibration,
 * the access-code gate to device details, the solenoid toggles of a phx21 unit under an LDAR
 * bypass file, firmware updates with the portal reachable and unreachable, a mandatory update
 * offered by a self check, and the About page. Connect returns to a fresh discovery page, connects
 * the named unit and opens the menu, so each job starts from the same screen. Effects on the
 * portal are read from its unit record with RunningApp.PortalUnit, given a condition on the
 * record.
 */
using System;
using System.Globalization;
using System.IO;
using Cyvotro.Common.IO;
using DryIoc;
using Phx42.ViewModels;
using Xunit;

namespace Phx42.Tests
{
    public class DeviceJobTests
    {
        /// <summary>Connects the unit on a fresh discovery page and opens the menu.</summary>
        private static string Connect(string unit)
        {
            RunningApp.Home();
            RunningApp.Connect(unit);
            return RunningApp.Do("up");
        }

        [Fact]
        public void CalibrateAPhx42ClearsTheRangeAfterTheConfirmationGeneratesAPointAndSendsTheDateToThePortal()
        {
            Connect("phx42-0003");
            // The calibration date stored at connect time is the baseline that the date sent after
            // Generate must pass.
            var connected = (DateTime)RunningApp.PortalUnit("phx42-0003", u => true)["DateLastCal"];
            Assert.Contains("10000 |", RunningApp.Do("tap Calibrate"));
            RunningApp.Do("tap Cal Spans");
            // Cancelling the confirmation must not enable Generate.
            Assert.DoesNotContain("(Generate)", RunningApp.Do("answer Cancel"));

            RunningApp.Do("tap Cal Zero");
            RunningApp.Do("answer OK");
            // After Cal Zero is confirmed, the entry reads "0" and Generate appears.
            Assert.Contains("entry : \"0\"", RunningApp.Do("wait (Generate)"));
            // The point is taken on a phone on the Thai calendar; the unit's dates stay Gregorian.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            try
            {
                RunningApp.Do("tap Generate");
                // The button counts down from (5) while disabled, and the test then waits for
                // Generate to return.
                Assert.Contains("(5) disabled", RunningApp.Do("wait (5) disabled"));
                RunningApp.Do("wait (Generate)");
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            // Only a date later than the baseline passes, so a Thai-calendar year sent to the
            // portal would show up here.
            var unit = RunningApp.PortalUnit("phx42-0003", u => (DateTime)u["DateLastCal"] > connected);
            Assert.True((DateTime)unit["DateLastCal"] > connected);
        }

        [Fact]
        public void DeviceDetailsOfAPhx42OpenWithTheCodeOfTheDayOrAPortalLoginAndRefuseAWrongCode()
        {
            Connect("phx42-0002");
            Assert.Contains("=== AccessDetailsPage", RunningApp.Do("tap Device Details"));
            RunningApp.Do("type Code WRONG");
            // A wrong code raises the "Incorrect code" alert, which has to be dismissed before the
            // next entry.
            Assert.Contains("Incorrect code", RunningApp.Do("tap Enter"));
            RunningApp.Do("answer OK");

            // The code of the day from StaticData opens the detail tabs.
            RunningApp.Do("type Code " + StaticData.GetCodeOfTheDay());
            RunningApp.Do("tap Enter");
            var details = RunningApp.Do("wait tabs:");
            Assert.Contains("Battery S/N  MockBatterySN", details);
            Assert.Contains("(Pumps on)", details);
            var settings = RunningApp.Do("tap Support Portal Settings");
            Assert.Contains("Phx42SerialNumber  phx42-0002", settings);
            Assert.Contains("EwId  EW-U-0002", settings);

            RunningApp.Do("back");
            // The second route to the same tabs is a portal login instead of the code.
            RunningApp.Do("tap Customer Support Portal");
            RunningApp.Login();
            Assert.Contains("[2] Support Portal Settings", RunningApp.Do("wait tabs:"));
        }

        [Fact]
        public void APhx21NotIgnitedCannotCalibrateAndLdarBypassOpensItsDetailsWithTheSolenoidToggles()
        {
            RunningApp.Start();
            // The bypass file path comes from the file manager in the app's container. The file is
            // written empty and deleted in finally, so later tests run without the bypass.
            var bypass = KnownFilePaths.GetLDARBypassFilePath(StaticData.Container.Resolve<IFileManager>());
            File.WriteAllText(bypass, "");
            try
            {
                Connect("phx21-1000");
                // A phx21 unit that is not ignited gets a disabled calibrate button that asks to
                // check the H2 status.
                Assert.Contains("PLEASE CHECK H2 STATUS) disabled", RunningApp.Do("tap Calibrate"));
                RunningApp.Do("back");
                RunningApp.Do("up");
                RunningApp.Do("tap Device Details");
                Assert.Contains("(Sol A ON)", RunningApp.Do("wait Is Solenoid A On  True"));
                RunningApp.Do("tap Sol A ON");
                Assert.Contains("Is Solenoid A On  False", RunningApp.Do("wait Sol A OFF"));

                // The page left no longer follows the unit's readings.
                var left = RunningApp.PageModel<DeviceDetails21PageViewModel>();
                RunningApp.Do("back");
                RunningApp.Do("up");
                RunningApp.Do("tap Device Details");
                RunningApp.Do("wait Is Solenoid A On  False");
                RunningApp.Do("tap Sol A OFF");
                RunningApp.Do("wait Is Solenoid A On  True");
                Assert.Equal("False", left.IsSolenoidAOn);
            }
            finally
            {
                File.Delete(bypass);
            }
        }

        [Fact]
        public void UpdateFirmwareSendsThePortalVersionToThePhx42RecordsItAndReconnects()
        {
            Connect("phx42-0004");
            var screen = RunningApp.Do("tap Update Firmware");
            Assert.Contains("Current Version:   4.0", screen);
            // The portal's versions, including 3.9 and 4.1, fill the list that the current version
            // 4.0 is shown above.
            Assert.Contains("> 3.9", RunningApp.Do("wait 4.1"));
            RunningApp.Do("select 4.1");
            var page = RunningApp.PageModel<UpdateFirmwarePageViewModel>();
            // The device held before the update must be replaced by a new object after Reconnect.
            var before = page.Device;
            RunningApp.Do("tap Update");
            RunningApp.Do("wait (Reconnect)");
            RunningApp.Do("tap Reconnect");
            Assert.Contains("phx42-0004 disconnected.", RunningApp.Do("wait disconnected."));
            RunningApp.Do("answer OK");

            Assert.Equal("4.1", (string)RunningApp.PortalUnit("phx42-0004", u => (string)u["Firmware"] == "4.1")["Firmware"]);
            Assert.Equal("Reconnect successful.", page.Status);
            Assert.NotSame(before, page.Device);

            // The portal goes out of reach once the versions are on show.
            var port = RunningApp.FreePort();
            var portal = SupportPortal.Build(port);
            portal.StartAsync().Wait();
            RunningApp.Home($"http://127.0.0.1:{port}");
            RunningApp.Connect("phx42-0004");
            RunningApp.Do("up");
            RunningApp.Do("tap Update Firmware");
            RunningApp.Do("wait 4.1");
            // Stopping the portal after the versions are listed makes the update fail. Reopening
            // the page then fails to fetch the versions.
            portal.StopAsync().Wait();
            RunningApp.Do("select 4.1");
            RunningApp.Do("tap Update");
            Assert.Contains("alert: Error", RunningApp.Do("wait Error updating firmware"));
            RunningApp.Do("answer OK");
            RunningApp.Do("up");
            RunningApp.Do("up");
            RunningApp.Do("tap Update Firmware");
            Assert.Contains("alert: Error", RunningApp.Do("wait Error retrieving firmware versions"));
        }

        [Fact]
        public void AMandatoryNewerFirmwareOfferedBeforeASelfCheckLeadsToTheUpdate()
        {
            Connect("phx42-0001");
            // Only 4.1 is marked mandatory, so the self check has exactly one required version to
            // offer.
            foreach (var version in StaticData.FirmwareVersions)
                version.Mandatory = version.VersionNumber == "4.1";
            RunningApp.Do("tap Self Check");
            Assert.Contains("A firmware update is required", RunningApp.Do("wait Firmware Update"));
            RunningApp.Do("answer YES");
            Assert.Contains("* 4.1", RunningApp.Do("wait * 4.1"));
            RunningApp.Do("wait disconnected.");
            RunningApp.Do("answer OK");
            Assert.Equal("4.1", (string)RunningApp.PortalUnit("phx42-0001", u => (string)u["Firmware"] == "4.1")["Firmware"]);
        }

        [Fact]
        public void AboutShowsTheAppFirmwareAndParameterVersions()
        {
            Connect("phx42-6050");
            RunningApp.Do("tap About");
            // The parameter version shows today's date in the current culture's short date format.
            var about = RunningApp.Do("wait Param Version  " + DateTime.Now.ToShortDateString());
            Assert.Contains("App v{0} build{1}  1.0", about);
            Assert.Contains("Firmware Version  4.0", about);
            Assert.Contains("Param Version  " + DateTime.Now.ToShortDateString(), about);
        }
    }
}

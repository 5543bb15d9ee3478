/*
 * Checks the Prepare To Ship flow two ways. One way drives the running app with text commands
 * through RunningApp on the simulated phx42 and phx21 units; the other runs ShipProcess and
 * Ship21Process directly against mock devices. The direct tests wrap each mock in a DispatchProxy
 * and pass ShortDelays so the long waits finish in test time. Recorded logs every Set call with
 * its first argument, and FirstReadEmpty hides the first GetData result. NewProcess starts the app
 * before building a process because the logging service comes from the app's container and the
 * settings database lives under its data directory. The UI tests count cancellations in the app's
 * newest log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using DryIoc;
using Phx42.Models;
using Phx42.Processes;
using Phx42.Repositories;
using Phx42.Services;
using Xunit;

namespace Phx42.Tests
{
    public class ShipTests
    {
        /// <summary>The app's log as it stands (it writes one file a day).</summary>
        internal static string AppLog()
        {
            // Logs live in a fixed folder under the app's data directory.
            var logs = Path.Combine(RunningApp.DataDir, "Documents", "CyvoTro", "Logs");
            // Max takes the greatest matching file name, which is taken as the current day's log,
            // and throws if none exist; FileShare.ReadWrite lets the test open the file while the
            // app still has it open for writing.
            using var reader = new StreamReader(new FileStream(Directory.GetFiles(logs, "*phx42App.log").Max(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        /// <summary>Connects the unit and opens Prepare To Ship, which asks for the portal login first.</summary>
        internal static string OpenShipPage(string unit, string page)
        {
            // Home returns to the discovery page first, so each test starts from the same screen
            // whatever the previous one left open.
            RunningApp.Home();
            RunningApp.Connect(unit);
            // After connecting, up moves from the readings page to the menu that holds Prepare To
            // Ship.
            RunningApp.Do("up");
            // The portal login comes before the ship page, so the tap is expected to land on the
            // login page rather than on the page asked for.
            Assert.Contains("=== EWLoginPage", RunningApp.Do("tap Prepare To Ship"));
            RunningApp.Login();
            // The returned screen is the one the wait reports once the page text appears, so
            // callers can check the page's contents.
            return RunningApp.Do("wait " + page);
        }

        [Fact]
        public void PrepareToShipAPhx42StartsTheProcessWithItsStatusAndProgressAndBackCancelsIt()
        {
            // phx42-0001 gets the phx42 ShipPage, whose screen shows the serial.
            Assert.Contains("Serial  phx42-0001", OpenShipPage("phx42-0001", "ShipPage"));
            RunningApp.Do("tap Start");
            var screen = RunningApp.Do("wait Wait10Minutes");
            Assert.Contains("Wait10Minutes", screen);
            // The regex accepts 75% to 84%, the start of the ten-minute hold; the direct tests
            // show the hold moves progress from above 0.75 toward 1.0.
            Assert.Matches("H2  progress (7[5-9]|8[0-4])%", screen);
            // Done stays disabled while the process runs.
            Assert.Contains("(Done) disabled", screen);

            // The log file holds every earlier run of the day, so the test counts the cancel lines
            // before and after going back and expects exactly one more.
            var cancels = Regex.Matches(AppLog(), "Cancelling Ship Process").Count;
            // Going back from the running ship page returns to the login page and cancels the
            // process.
            Assert.Contains("=== EWLoginPage", RunningApp.Do("back"));
            Assert.Equal(cancels + 1, Regex.Matches(AppLog(), "Cancelling Ship Process").Count);
        }

        [Fact]
        public void PrepareToShipAPhx21DrainsTheH2AndBackClosesTheSolenoids()
        {
            // A phx21 unit opens the separate Ship21Page.
            OpenShipPage("phx21-1000", "Ship21Page");
            RunningApp.Do("tap Start");
            // 26% is an early point in the drain, while solenoid A is still on.
            Assert.Contains("H2  progress 26%", RunningApp.Do("wait progress 26%"));
            // StaticData.CurrentDevice is the simulated phx21 the app connected to, so its data
            // gives the solenoid states directly.
            var device = StaticData.CurrentDevice;
            Assert.Equal("True", device.GetData()["IsSolenoidAOn"]);

            // Going back must switch both solenoids off; the short wait gives the cancelled
            // process time to do so before the data is read.
            RunningApp.Do("back");
            RunningApp.Do("wait 1");
            Assert.Equal("False", device.GetData()["IsSolenoidAOn"]);
            Assert.Equal("False", device.GetData()["IsSolenoidBOn"]);
        }

        /// <summary>The simulated phx42 with the calls the process makes on it recorded.</summary>
        public class Recorded : DispatchProxy
        {
            /// <summary>
            /// Unit is the mock every call is forwarded to; it must be set right after
            /// DispatchProxy.Create, before the proxy is used.
            /// </summary>
            public IPhx42DeviceService Unit;
            /// <summary>
            /// Each entry is a method name and its first argument, such as "SetSolenoid True"; only
            /// Set calls are kept, so reads like GetData never appear.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // The lock guards Calls in case the process calls the device off the test thread.
                if (method.Name.StartsWith("Set"))
                    lock (Calls) Calls.Add(method.Name + " " + args[0]);
                // Every call, recorded or not, is forwarded to the mock and its result returned
                // unchanged, so the process sees normal device behaviour.
                return method.Invoke(Unit, args);
            }
        }

        /// <summary>The simulated phx21, which has no readings the first time it is asked.</summary>
        public class FirstReadEmpty : DispatchProxy
        {
            /// <summary>
            /// Unit is the wrapped phx21 mock; every call except the first GetData goes to it.
            /// </summary>
            public IPhxDeviceService Unit;
            private int reads;

            /// <summary>
            /// Because of the short-circuit &amp;&amp;, the counter only advances on GetData calls.
            /// The first call gets an empty dictionary, as if the unit had no readings yet, and
            /// every later call gets the mock's data.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == "GetData" && reads++ == 0 ? new Dictionary<string, string>() : method.Invoke(Unit, args);
        }

        /// <summary>
        /// The app's delay service with its waits 600 times shorter. A delay with ticks runs as many
        /// ticks as the app's delay holds, each 600 times shorter and each handler to its end before
        /// the next, as the app's one-second ticks are; so the last tick counts the whole delay.
        /// </summary>
        private class ShortDelays : IDelayService
        {
            /// <summary>
            /// The real DelayService does the shortened sleeps.
            /// </summary>
            private readonly DelayService delays = new DelayService();

            /// <summary>
            /// Integer division means 600 000 ms becomes 1000 ms, and anything under 600 ms becomes
            /// 0.
            /// </summary>
            public void Delay(int milliseconds) => delays.Delay(milliseconds / 600);

            public void DelayTick(int millisecondsDelay, int millisecondsTick, Action tickHandler, DelayCancellationToken token = null)
            {
                // The loop runs delay / tick times, rounded down: 10 000 ms in 1000 ms ticks gives
                // 10 handler calls, each after a 1 ms sleep. A cancelled token stops it before the
                // next tick, and a null token never does.
                for (var elapsed = millisecondsTick; elapsed <= millisecondsDelay && token?.IsCancelled != true; elapsed += millisecondsTick)
                {
                    Delay(millisecondsTick);
                    tickHandler();
                }
            }
        }

        /// <summary>
        /// Each serial gets its own settings database file under the app's data directory, so tests
        /// don't see each other's settings.
        /// </summary>
        private static (ShipProcess process, Recorded unit) NewProcess(string serial)
        {
            RunningApp.Start();
            // DispatchProxy.Create returns the interface; casting through object reaches the
            // Recorded instance behind it so the mock can be attached.
            var device = DispatchProxy.Create<IPhx42DeviceService, Recorded>();
            var unit = (Recorded)(object)device;
            unit.Unit = new MockPhx42DeviceService(serial);
            var settings = new ProductSettingsRepository(new DatabaseSettings { DatabasePath = Path.Combine(RunningApp.DataDir, serial + ".db3") });
            // Row 1 holds the battery targets the process reads: 3.7 V for the 30% level and 3.85
            // V for the 50% level.
            settings.InsertOrUpdate(new ProductSettings { Id = 1, BatteryVoltShip30 = 3.7m, BatteryVoltShip50 = 3.85m });
            // ShortDelays lets the ten-minute hold and the other waits finish quickly.
            var process = new ShipProcess(device, new PredicateRunner(), new ShortDelays(), StaticData.Container.Resolve<ILoggingService>(), settings);
            return (process, unit);
        }

        [Fact]
        public async Task ShipProcessRunsItsStepsOnTheSimulatedPhx42AndReportsProgress()
        {
            var (process, unit) = NewProcess("phx42-0002");
            var statuses = new List<string>();
            var h2 = new List<double>();
            // Status is read inside the handler, so the list holds each status in the order it was
            // set.
            process.StatusChanged += (s, e) => statuses.Add(process.Status);
            // H2 progress may be raised off the test thread, hence the lock here and again when
            // the list is read.
            process.H2ProgressChanged += (s, e) => { lock (h2) h2.Add(process.H2Progress); };
            Assert.True(process.IsStartReady);

            // With both flags false the run makes no heater calls, yet BatteryProgress still ends
            // at 1.0.
            await process.Start(false, false);

            Assert.Equal(new[] { "TurnOnSolenoid", "TurnOnH2Clc", "WaitForH2ToBeLessThan100", "Wait10Minutes", "TurnOffSolenoid", "Done" }, statuses);
            Assert.Equal(new[] { "SetSolenoid True", "SetH2Clc True", "SetSolenoid False" }, unit.Calls);
            Assert.Equal(1.0, process.BatteryProgress);
            lock (h2)
            {
                // At least one value must fall inside the hold's range between 0.75 and 1.0, and
                // 1.0 itself must be reached.
                Assert.Contains(h2, p => p > 0.75 && p < 1.0);
                Assert.Contains(1.0, h2);
            }
        }

        [Fact]
        public async Task ThePhx21DrainWaitsForAnH2ReadingItCouldNotTakeAtFirst()
        {
            RunningApp.Start();
            var device = DispatchProxy.Create<IPhxDeviceService, FirstReadEmpty>();
            var unit = new MockPhx21DeviceService("phx21-2000");
            // The test writes into the dictionary GetData returns and expects the process to read
            // 50 psi once its second read reaches the mock.
            unit.GetData()["TankPressure"] = "50";
            ((FirstReadEmpty)(object)device).Unit = unit;
            var process = new Ship21Process(device, new PredicateRunner(), new ShortDelays(), StaticData.Container.Resolve<ILoggingService>());
            var h2 = new List<double>();
            process.H2ProgressChanged += (s, e) => { lock (h2) h2.Add(process.H2Progress); };

            // Worked: (1800 − 50) / 1700 × 0.75 = 1750 / 1700 × 0.75 ≈ 0.772, checked to three
            // decimals; that this value arrives at all shows the process read again after the
            // empty first result.
            await process.Start();

            // The first progress comes from the 50 psi reading, before the ten minute hold.
            lock (h2) Assert.Equal((1800 - 50) / 1700.0 * 0.75, h2[0], 3);
        }

        [Fact]
        public async Task TheBatteryDrainStopsAtTheStoreToggleTargetAndCancelLeavesHeaterAndSolenoidOff()
        {
            // 3.8 V is under the 50% target (3.85 V) but over the 30% one (3.7 V).
            var (store, storeUnit) = NewProcess("phx42-0003");
            // Setting the voltage on the mock behind the proxy changes what the process reads.
            storeUnit.Unit.GetData()["BatteryVoltage"] = "3.8";
            // The store run sets the heater to 70 and back to 0 before anything else, and switches
            // the solenoid off last.
            await store.Start(true, true);
            Assert.Equal("SetHeaterDrive 70", storeUnit.Calls[0]);
            Assert.Equal("SetHeaterDrive 0", storeUnit.Calls[1]);
            Assert.Equal("SetSolenoid False", storeUnit.Calls.Last());

            var (ship, unit) = NewProcess("phx42-0004");
            var data = unit.Unit.GetData();
            data["BatteryVoltage"] = "3.8";
            // Not awaited yet, so the test can change the voltage while the run waits for the 30%
            // level.
            var running = ship.Start(false, true);
            // SpinUntil polls the condition for up to 5 seconds and returns false on timeout,
            // which fails the assert.
            Assert.True(SpinWait.SpinUntil(() => ship.Status == "WaitForBatteryToBe30OrLess", 5000));
            data["BatteryVoltage"] = "3.75";
            Assert.True(SpinWait.SpinUntil(() => ship.BatteryProgress > 0, 5000));
            // 0.5 matches 3.75 V lying halfway between the starting 3.8 V and the 3.7 V target.
            Assert.Equal(0.5, ship.BatteryProgress, 3);

            // Cancel ends the run with status Done and leaves the progress where it was. The H2
            // steps never run, so only the heater pair and the closing solenoid call are recorded.
            ship.Cancel();
            await running;
            Assert.Equal("Done", ship.Status);
            Assert.Equal(0.5, ship.BatteryProgress, 3);
            Assert.Equal(new[] { "SetHeaterDrive 70", "SetHeaterDrive 0", "SetSolenoid False" }, unit.Calls);
        }
    }
}

/*
 * Runs the shipping preparation as an ordered list of steps on a pool thread, showing each step's
 * method name as Status and the drain states as two clamped progress values. For international
 * shipping, Start adds heater-on, battery-wait and heater-off steps before the hydrogen steps. The
 * hydrogen steps open the solenoid, turn on H2 CLC, wait for pressure under 100, hold ten minutes
 * and close the solenoid. The wait steps poll the device's data dictionary through the predicate
 * runner. Cancel sets a flag that every step and poll checks, and switches the heater and solenoid
 * off itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.Repositories;
using Phx42.Services;

namespace Phx42.Processes
{
    /// <summary>
    /// Prepares a phx42 for shipping. For international shipping the heater first drains the
    /// battery down to the product's shipping voltage (the 50% voltage when storeToggle is set);
    /// then the hydrogen is drained as on the phx21. Both progress values run 0 to 1.
    /// </summary>
    public class ShipProcess : IShipProcess
    {
        private readonly IPhx42DeviceService deviceService;
        private readonly IPredicateRunner predicateRunner;
        private readonly IDelayService delayService;
        private readonly ILoggingService loggingService;
        /// <summary>
        /// Read only by the battery wait; it is the first row the repository returns, or null.
        /// </summary>
        private readonly ProductSettings productSettings;

        private string status;
        /// <summary>
        /// Set only by Cancel; it is checked before every step and on each poll or tick of the
        /// waits.
        /// </summary>
        private bool isCanceled;
        /// <summary>
        /// Start sets this and the battery wait reads it to pick BatteryVoltShip50 over
        /// BatteryVoltShip30.
        /// </summary>
        private bool storeToggle;
        private bool isStartReady;
        private double batteryProgress;
        private double h2Progress;

        public ShipProcess(IPhx42DeviceService deviceService, IPredicateRunner predicateRunner, IDelayService delayService,
            ILoggingService loggingService, IProductSettingsRepository productSettingsRepository)
        {
            this.deviceService = deviceService;
            this.predicateRunner = predicateRunner;
            this.delayService = delayService;
            this.loggingService = loggingService;
            productSettings = productSettingsRepository.GetAll().FirstOrDefault();
            // The battery target comes from the product settings, so without them there is
            // nothing to start with.
            IsStartReady = productSettings != null;
        }

        public event EventHandler StatusChanged;
        public event EventHandler BatteryProgressChanged;
        public event EventHandler H2ProgressChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsStartReady
        {
            get => isStartReady;
            protected set
            {
                isStartReady = value;
                OnPropertyChanged();
            }
        }

        public string Status
        {
            get => status;
            protected set
            {
                status = value;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public double BatteryProgress
        {
            get => batteryProgress;
            protected set
            {
                // Clamped to 0..1: a computed 1.3 is stored as 1.0 and a negative value as 0.
                batteryProgress = Math.Max(0.0, Math.Min(1.0, value));
                BatteryProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public double H2Progress
        {
            get => h2Progress;
            protected set
            {
                h2Progress = Math.Max(0.0, Math.Min(1.0, value));
                H2ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task Start() => Start(false, false);

        public Task Start(bool storeToggle) => Start(storeToggle, false);

        /// <summary>
        /// The progress and status events fired by the steps are raised on the pool thread, so
        /// handlers that touch the UI must marshal back themselves.
        /// </summary>
        public async Task Start(bool storeToggle, bool isInternationalShipping)
        {
            loggingService.Info("Starting Ship Process");
            this.storeToggle = storeToggle;
            var steps = new List<Action>();
            if (isInternationalShipping)
            {
                steps.Add(TurnHeaterTo70);
                steps.Add(WaitForBatteryToBe30OrLess);
                steps.Add(TurnOffHeater);
            }
            else
            {
                // No battery drain happens, so the battery bar shows full at once.
                BatteryProgress = 1.0;
            }

            steps.Add(TurnOnSolenoid);
            steps.Add(TurnOnH2Clc);
            steps.Add(WaitForH2ToBeLessThan100);
            steps.Add(Wait10Minutes);
            steps.Add(TurnOffSolenoid);

            // The steps block while they wait, so they run on a pool thread.
            await Task.Run(() =>
            {
                foreach (var step in steps)
                {
                    if (isCanceled)
                    {
                        return;
                    }

                    loggingService.Info("Starting step: " + step.Method.Name);
                    // The status text is the step method's name, so renaming a step method changes
                    // what is shown.
                    Status = step.Method.Name;
                    step();
                }
            });
            // This is reached after a cancel too, because the loop only returns early.
            Status = "Done";
        }

        public void TurnHeaterTo70()
        {
            deviceService.SetHeaterDrive(70);
        }

        public void WaitForBatteryToBe30OrLess()
        {
            var target = (double)(storeToggle ? productSettings.BatteryVoltShip50 : productSettings.BatteryVoltShip30);
            double? startVoltage = null;
            // Starts at MaxValue so the predicate keeps returning false until a reading parses.
            double voltage = double.MaxValue;
            // Polls until the voltage reaches the target or the process is cancelled, with a limit
            // argument of 12 × 3,600,000.
            predicateRunner.LoopUntilTrue(() =>
            {
                if (isCanceled)
                {
                    return true;
                }

                try
                {
                    // Invariant culture makes a decimal point parse the same whatever the device's
                    // locale. A failed read or parse leaves voltage at its last value.
                    voltage = double.Parse(deviceService.GetData()[PropertySelector.BatteryVoltage], CultureInfo.InvariantCulture);
                    // The first good reading becomes the start, and progress is the part of the
                    // start-to-target span covered. For example, start 4.0 V, target 3.6 V and now
                    // 3.8 V give 0.2 / 0.4 = 0.5. If the first reading is already at or below the
                    // target, no progress is computed and the loop ends at once.
                    startVoltage = startVoltage ?? voltage;
                    if (startVoltage > target)
                    {
                        BatteryProgress = (startVoltage.Value - voltage) / (startVoltage.Value - target);
                    }
                }
                catch (Exception e)
                {
                    loggingService.Error("Error waiting for the battery to drain", e);
                }

                return voltage <= target;
            }, 12 * 3600000);
            loggingService.Info($"Battery at {voltage} V, target {target} V");
            if (!isCanceled)
            {
                // Not set when cancelled, so the bar keeps its last value.
                BatteryProgress = 1.0;
            }
        }

        public void TurnOffHeater()
        {
            deviceService.SetHeaterDrive(0);
        }

        public void TurnOnSolenoid()
        {
            deviceService.SetSolenoid(true);
        }

        public void TurnOnH2Clc()
        {
            deviceService.SetH2Clc(true);
        }

        public void WaitForH2ToBeLessThan100()
        {
            double h2Value = double.MaxValue;
            predicateRunner.LoopUntilTrue(() =>
            {
                if (isCanceled)
                {
                    return true;
                }

                try
                {
                    // Example: 950 psi gives (1800 − 950) / 1700 × 0.75 = 0.375, and 100 psi gives
                    // exactly 0.75. Readings above 1800 clamp to 0.
                    h2Value = double.Parse(deviceService.GetData()[PropertySelector.HPH2], CultureInfo.InvariantCulture);
                    // 1800 psi is a full tank; the drain fills the first 75% of the bar.
                    H2Progress = (1800.0 - h2Value) / 1700.0 * 0.75;
                }
                catch (Exception e)
                {
                    loggingService.Error("Error waiting for H2 to be < 100", e);
                }

                return h2Value < 100;
            }, 8 * 3600000);
            loggingService.Info($"H2 less than 100: {h2Value}");
        }

        public void Wait10Minutes()
        {
            var token = new DelayCancellationToken();
            var elapsed = 0;
            // Each tick adds 1000 to elapsed and fills the last quarter of the bar: after 300
            // ticks progress is 0.75 + 300000 / 600000 × 0.25 = 0.875.
            delayService.DelayTick(10 * 60000, 1000, () =>
            {
                if (isCanceled)
                {
                    // Passes the cancel on to the delay through its token.
                    token.Cancel();
                    return;
                }

                elapsed += 1000;
                H2Progress = 0.75 + elapsed / (10.0 * 60000) * 0.25;
            }, token);
            if (!isCanceled)
            {
                H2Progress = 1.0;
            }
        }

        public void TurnOffSolenoid()
        {
            deviceService.SetSolenoid(false);
        }

        /// <summary>
        /// Switches the heater and solenoid off here as well as setting the flag, so the hardware
        /// stops without waiting for the running step to notice.
        /// </summary>
        public void Cancel()
        {
            loggingService.Info("Cancelling Ship Process");
            isCanceled = true;
            TurnOffHeater();
            TurnOffSolenoid();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Runs a phx42 self check as a fixed sequence of hardware steps, each recorded as a ProcessStep in
 * Steps, and reports every step that ends not passed as a SelfCheckError. RunSelfCheck first calls
 * Initialize, which switches outputs off, saves the device shutdown thresholds and snapshots
 * BaselineValues. Most checks then poll live device data through predicateRunner against
 * ProductSettings limits or against setpoints from the device's auto-ignition parameters. Two
 * steps need the operator and block the worker thread on a monitor until a dialog button or Cancel
 * releases them. IsCanceled and IsPaused are read between steps and inside those waits, while
 * firmware update and reconnect are separate public entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Phx42.ViewModels;
using Prism.Commands;

namespace Phx42.Processes
{
    /// <summary>
    /// Run state lives in fields shared across steps: the IsCanceled and IsPaused flags, the
    /// thresholds saved by Initialize, the vacuum level read before the filter check, and the
    /// dialog service handed to RunSelfCheck, which Cancel uses to close the open dialog.
    /// </summary>
    public class SelfCheckProcess : ISelfCheckProcess
    {
        private List<string> errors = new List<string>();
        public bool IsCanceled { get; protected set; }
        public bool IsPaused { get; set; }
        private readonly IPhx42DeviceService deviceService;
        private readonly IPredicateRunner predicateRunner;
        private readonly IDelayService delayService;
        private readonly ITimerService timerService;
        private readonly IEWService ewService;
        private readonly IPhx42LastSeenRepository phx42LastSeenRepository;
        private readonly IErrorReportingService errorReportingService;
        private readonly ILoggingService loggingService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly UnitSettings unitSettings;

        /// <summary>
        /// Times in milliseconds. MaxStepTimeout bounds most polling checks and also serves as a
        /// fixed settle delay, while MaxSamplePumpShutDownTimeout (30 s) bounds the operator waits
        /// and the combustion checks.
        /// </summary>
        public const int MaxStepTimeout = 3000;
        public const int MaxStabilizationTimeout = 5000;
        public const int MaxSamplePumpShutDownTimeout = 30000;
        public const int MaxLph2StabilizationTimeout = 5000;

        public ProductSettings Settings { get; }

        public SelfCheckProcess(IPhx42DeviceService deviceService, IPredicateRunner predicateRunner,
            IDelayService delayService, ITimerService timerService, IEWService ewService, IPhx42LastSeenRepository phx42LastSeenRepository,
            IErrorReportingService errorReportingService, ILoggingService loggingService, IMainThreadInvoker mainThreadInvoker,
            ProductSettings productSettings, 
            UnitSettings unitSettings)
        {
            Settings = productSettings;

            BaselineValues = new Dictionary<string, string>();

            this.deviceService = deviceService;
            this.predicateRunner = predicateRunner;
            this.delayService = delayService;
            this.timerService = timerService;
            this.ewService = ewService;
            this.phx42LastSeenRepository = phx42LastSeenRepository;
            this.errorReportingService = errorReportingService;
            this.loggingService = loggingService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.unitSettings = unitSettings;

            // Device command errors become failed steps for the whole run, except during the probe
            // block and filter check steps, when RunSelfCheck detaches this handler and then
            // reattaches it.
            deviceService.CommandError += DeviceServiceOnCommandError;

            // Every step added to the collection is written to the device log and the app log. Its
            // PropertyChanged is also hooked, so later changes such as Passed or Comment are
            // logged too.
            Steps.CollectionChanged += (sender, args) =>
            {
                if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    foreach (ProcessStep step in args.NewItems)
                    {
                        deviceService.WriteToPhxLog(step.ToString());
                        loggingService.Info(step.ToString());
                        step.PropertyChanged += ProcessStepOnPropertyChanged;
                    }
                }
            };
        }

        private void DeviceServiceOnCommandError(object sender, CommandErrorEventArgs e)
        {
            // This device message is skipped, so it never counts as a failure. Any other error
            // text is recorded as a failed step whose Comment carries the text, and that step ends
            // up in the returned error list.
            if (e.Error.Contains("Remove probe tip filter"))
            {
                return;
            }

            // Added straight to Steps on whichever thread raised the event, not queued through
            // AddStep.
            Steps.Add(new ProcessStep { Name = "Phx42 Error", Comment = e.Error, Passed = false });
        }

        private void ProcessStepOnPropertyChanged(object o, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Logs the step's current text on each property change, so setting Passed and then
            // Comment on a step logs it once per assignment.
            loggingService.Info((o as ProcessStep).ToString());
            deviceService.WriteToPhxLog((o as ProcessStep).ToString());
        }

        private readonly int[] gasChoices = { 5, 10, 25, 100, 500, 1000, 2000, 5000, 10000 };

        /// <summary>
        /// Steps is the run's record. RunSelfCheck builds its result from the entries whose Passed
        /// is false, and the filter retry path looks up earlier entries here by name.
        /// </summary>
        public ProcessStepCollection Steps { get; set; } = new ProcessStepCollection();
        /// <summary>
        /// Both flags are set by NoFilterCheck. Together they decide the extra no-filter errors at
        /// the end of RunSelfCheck and whether a cancel restores the saved thresholds.
        /// </summary>
        public bool DidNoFilterCheck { get; protected set; }
        public bool PassedNoFilterCheck { get; protected set; }
        /// <summary>
        /// Read back from the device's P2InH threshold once the no-filter check passes.
        /// </summary>
        public decimal NewVacuum { get; protected set; }

        public async Task<SelfCheckError[]> RunSelfCheck(ReadyForProbeCheckDelegate probeCheckDelegate,
            GasCheckDelegate gasCheckDel, GetCalibrationGasDelegate getCalGasDel,
            UserReadyForGasDelegate userReadyForGasDelegateDel, RemoveGasDelegate removeGasDel,
            ReplaceFilterDelegate replaceFilterDel, NoFilterDelegate noFilterDelegate,
            IExtendedPageDialogService extendedPageDialogService)
        {
            // Stored so that Cancel can close whichever dialog is showing.
            this.extendedPageDialogService = extendedPageDialogService;

            // A serial number containing sim in any letter case skips every hardware step and
            // returns an empty error array.
            if (deviceService.SerialNumber.ToLower().Contains("sim"))
            {
                return Array.Empty<SelfCheckError>();
            }

            try
            {
                // Initialize must run before any check: the checks read BaselineValues by key, and
                // the cancel path restores the initialShutdownThresholds saved there.
                Initialize();

                // If the portal lookup throws, this placeholder text stays and is compared with
                // the device's battery serial. CheckBatterySerial then fails and shows the
                // placeholder in its comment.
                string batterySerialFromEw = "error retrieving battery serial from Customer Support Portal";

                try
                {
                    batterySerialFromEw =
                        ewService.GetUnitSettings(deviceService.SerialNumber).BatterySerialNumber;
                }
                catch (Exception)
                {
                    // ignored
                }

                deviceService.WriteToPhxLog("Starting self check");

                // The steps run strictly in this order because later ones depend on device state
                // left by earlier ones. For example, CheckLPH2 and CheckLPH2Stabilization need
                // TurnOnSolAndLPH2 first, and CheckSamplePressure needs the pump started by
                // TurnOnSamplePumpCLC.
                var initializeSteps = new List<Action>
                {
                    () => CheckBatterySerial(batterySerialFromEw),
                    CheckBattery,
                    CheckCharge,
                    CheckGlowPlug,
                     CheckHeater,
                    CheckSolenoid,
                     CheckInternalTemp,
                     CheckCaseTemp,
                    CheckHPH2,
                    TurnOnSolAndLPH2,
                    CheckLPH2,
                    CheckLPH2Stabilization,
                    TurnOffLPH2,
                    () => TurnOffSamplePump(false),
                    () => TurnOnSamplePumpCLC(false),
                    CheckSamplePressure,
                    CheckSamplePpl,
                    () => deviceService.CommandError -= DeviceServiceOnCommandError,
                    () =>
                    {
                        // Probe block step. The dialog's OK button starts CheckSamplePumpShutDown,
                        // which rewrites this same dialog with its own message and countdown and
                        // closes it when done.
                        var dialog = new UpdatableDialogViewModel();
                        dialog.Title = AppResources.ProbeCheck;
                        dialog.SetButtons(AppResources.OK, null, true, true);
                        dialog.MessageTop = AppResources.PressOkAndBlockTheProbe;

                        // The step list runs on a worker thread and blocks here until the OK press
                        // has finished CheckSamplePumpShutDown on a background task, or until the
                        // self check is cancelled. The 500 ms timed Wait rechecks both after each
                        // wakeup.
                        object syncObject = new object();
                        bool theWaitIsOver = false;

                        dialog.PositiveCommand = new DelegateCommand(() =>
                        {
                            // The check runs on a pool thread because it polls for up to 30 s and
                            // then pauses 5 s. The release flag below is set after it ends,
                            // whether it returned or threw.
                            Task.Run(() =>
                            {
                                try
                                {
                                    CheckSamplePumpShutDown(dialog);
                                }
                                catch (Exception ex)
                                {
                                    // A reading that throws leaves the step not passed.
                                    StopTimer();
                                    // Closing here covers the throw case, because only a normal
                                    // return reaches the Close inside CheckSamplePumpShutDown.
                                    dialog.Close();
                                    loggingService.Error(ex.Message);
                                }

                                // The flag is set under the lock before PulseAll, so the waiting
                                // loop sees it even if the pulse lands before Wait is entered.
                                lock (syncObject)
                                {
                                    theWaitIsOver = true;
                                    System.Threading.Monitor.PulseAll(syncObject);
                                }
                            });
                        });
                        
                        // A cancel before the dialog is shown skips this step, so no
                        // SamplePumpShutDown entry is added to Steps.
                        if (IsCanceled)
                        {
                            return;
                        }

                        extendedPageDialogService.ShowUpdatableDialog(dialog);
                        
                        lock (syncObject)
                        {
                            while (!theWaitIsOver && !IsCanceled)
                                System.Threading.Monitor.Wait(syncObject, 500);
                        }

                        // After the wait, only the P2InL threshold is set back to the value saved
                        // by Initialize. A cancel that ends the wait also reaches this line.
                        deviceService.SetShutdownThresholds(initialShutdownThresholds.P2InL);
                    },
                    () => TurnOffSamplePump(),
                    () =>
                    {
                        // Filter-check step, which runs only when unitSettings.NoFilterCheck is
                        // on. On the first pass doFilterCheckAgain is false, so fresh steps are
                        // added. If the operator chooses to retry, it turns true, and the pump-on,
                        // filter-check and pump-off steps reuse and overwrite their earlier
                        // entries in Steps.
                        bool doFilterCheckAgain = false;
                        do
                        {
                            if (!unitSettings.NoFilterCheck)
                            {
                                return;
                            }

                            if (IsCanceled)
                            {
                                return;
                            }

                            TurnOnSamplePumpCLC(doFilterCheckAgain);
                            // Lets the pump run for 5 s before origVacLevel is read as the
                            // with-filter vacuum, which NoFilterCheck then logs.
                            Task.Delay(5000).Wait();
                            deviceService.WriteToPhxLog("Take off filter dialog shown.");
                            // decimal.Parse throws if the Vacuum value is missing or not numeric;
                            // the outer catch in RunSelfCheck then logs the exception and rethrows
                            // it.
                            origVacLevel = decimal.Parse(deviceService.GetData()["Vacuum"]);
                            var dialog = new UpdatableDialogViewModel();
                            dialog.Title = AppResources.NoFilterCheck;
                            dialog.MessageTop = AppResources.TakeOffTheFilterAndPressOK;
                            dialog.SetButtons(null, null, true, true);

                            if (IsCanceled)
                            {
                                return;
                            }

                            extendedPageDialogService.ShowUpdatableDialog(dialog);
                            
                            // Sets the last threshold argument to true for the duration of the
                            // filter check. The call after the loop sets it back to false.
                            deviceService.SetShutdownThresholds(null, null, null, null, null, true);

                            deviceService.WriteToPhxLog("Take off filter dialog OK pressed.");

                            // Blocks for up to 30 s while waiting for the device to report filter
                            // calibration. It sets DidNoFilterCheck and, on success,
                            // PassedNoFilterCheck.
                            NoFilterCheck(dialog, doFilterCheckAgain);

                            if (IsCanceled)
                            {
                                return;
                            }

                            // The pump is turned off whether the check passed or failed. Only the
                            // cancel test above skips this.
                            dialog.MessageTop = AppResources.TurningOffSamplePump;
                            dialog.MessageBottom = string.Empty;
                            TurnOffSamplePump(doFilterCheckAgain);

                            // On failure the operator chooses. The positive button asks for
                            // another pass of the loop; the negative button restores both saved
                            // P2In thresholds and continues. Either button releases the monitor
                            // wait below.
                            if (!PassedNoFilterCheck)
                            {
                                object syncObject = new object();
                                bool theWaitIsOver = false;

                                dialog.MessageTop = AppResources.FilterCalibrationFailed;
                                dialog.SetButtons(
                                    AppResources.CalibrateFilterThenFinish,
                                    AppResources.ProceedWithSelfCheck, true, true);
                                // Marks a retry, so the loop condition repeats the pass and the
                                // reused steps are overwritten.
                                dialog.PositiveCommand = new DelegateCommand(() =>
                                {
                                    doFilterCheckAgain = true;
                                    dialog.Close();

                                    lock (syncObject)
                                    {
                                        theWaitIsOver = true;
                                        System.Threading.Monitor.PulseAll(syncObject);
                                    }
                                });
                                // Proceeding without a passed check puts the P2InL and P2InH
                                // values captured by Initialize back on the device.
                                dialog.NegativeCommand = new DelegateCommand(() =>
                                {
                                    doFilterCheckAgain = false;
                                    dialog.Close();
                                    deviceService.SetShutdownThresholds(initialShutdownThresholds.P2InL,
                                        initialShutdownThresholds.P2InH);

                                    lock (syncObject)
                                    {
                                        theWaitIsOver = true;
                                        System.Threading.Monitor.PulseAll(syncObject);
                                    }
                                });

                                lock (syncObject)
                                {
                                    while (!theWaitIsOver && !IsCanceled)
                                        System.Threading.Monitor.Wait(syncObject, 500);
                                }
                            }
                            else
                            {
                                // On success the operator refits the filter and presses OK. The
                                // saved thresholds are not restored on this path.
                                dialog.MessageTop = AppResources.ReplaceTheFIlterPressOK;
                                dialog.SetButtons(AppResources.OK, null, true, true);

                                object syncObject = new object();
                                bool theWaitIsOver = false;

                                dialog.PositiveCommand = new DelegateCommand(() =>
                                {
                                    dialog.Close();
                                    lock (syncObject)
                                    {
                                        theWaitIsOver = true;
                                        System.Threading.Monitor.PulseAll(syncObject);
                                    }
                                });

                                lock (syncObject)
                                {
                                    while (!theWaitIsOver && !IsCanceled)
                                        System.Threading.Monitor.Wait(syncObject, 500);
                                }
                            }
                        } while (!PassedNoFilterCheck && doFilterCheckAgain);

                        // Reached only when the loop exits normally. The early returns taken on
                        // cancel, or when the setting is off, skip this reset.
                        deviceService.SetShutdownThresholds(null, null, null, null, null, false);
                    },
                    () => deviceService.CommandError += DeviceServiceOnCommandError,
                    TurnOnCombustionPump,
                    CheckCombustionPpl,
                    CheckCombustionPressure,
                    TurnOffCombustionPump,
                    Ignite,
                    CheckAmbientPa
                };

                // Cancel is honored here only between steps. A step already running finishes
                // unless it polls IsCanceled itself, as the operator waits and NoFilterCheck do.
                foreach (var step in initializeSteps)
                {
                    if (IsCanceled)
                    {
                        // On cancel, the saved P2In thresholds are restored unless a no-filter
                        // check passed. For example, DidNoFilterCheck true with
                        // PassedNoFilterCheck false restores them, and so does a run that never
                        // reached the check.
                        if ((DidNoFilterCheck && !PassedNoFilterCheck) || !DidNoFilterCheck)
                        {
                            deviceService.SetShutdownThresholds(initialShutdownThresholds.P2InL,
                                initialShutdownThresholds.P2InH);
                        }
                        return new[] { new SelfCheckError() { ErrorText = "self check was cancelled" } };
                    }

                    // Pause is checked once per step, polling every second. Cancel clears
                    // IsPaused, so a paused run can still be cancelled.
                    while (IsPaused)
                    {
                        delayService.Delay(1000);
                    }

                    step();
                    // Each step is followed by a fixed 1 s pause from DelayBetweenSteps.
                    DelayBetweenSteps();
                }

                while (IsPaused)
                {
                    delayService.Delay(1000);
                }

                deviceService.WriteToPhxLog("End self check");
                // Every failed step becomes an error carrying its Comment and ErrorID. Steps whose
                // Passed is true, including the action steps, add nothing.
                var phx42SelfCheckErrors = Steps.Where(s => !s.Passed).Select(s => new SelfCheckError { ErrorText = s.Comment, Id = s.ErrorID }).ToList();

                // These errors are added only when the unit requires the filter check: 194 when
                // the check never ran, and 195 when it ran without passing.
                if (unitSettings.NoFilterCheck)
                {
                    if (!DidNoFilterCheck)
                    {
                        phx42SelfCheckErrors.Add(new SelfCheckError() { ErrorText = "Did not do no filter check", Id = 194 });
                    }
                    else if (!PassedNoFilterCheck)
                    {
                        phx42SelfCheckErrors.Add(new SelfCheckError() { ErrorText = "Did not pass no filter check", Id = 195 });
                    }
                }

                // Reached with IsCanceled set only when the cancel came after the last step had
                // started, because cancels between steps return early above.
                if (IsCanceled)
                {
                    phx42SelfCheckErrors.Add(new SelfCheckError() { ErrorText = "Self check was cancelled", Id = null });
                }

                return phx42SelfCheckErrors.ToArray();
            }
            catch (Exception ex)
            {
                // Logs the message and the stack trace before the exception leaves RunSelfCheck.
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Shows a countdown in whole seconds on the dialog, refreshed every 250 ms until StopTimer
        /// is called. With maxTime 30 and 24.3 s elapsed it shows 6 plus the Hurry text, since 30 -
        /// 24 = 6 is below 7; at 20 s it shows just 10. If not stopped, it counts past zero into
        /// negative numbers.
        /// </summary>
        private void StartTimer(UpdatableDialogViewModel dialog, int maxTime)
        {
            // _stopTimer is a single shared flag. One StopTimer call ends every countdown still
            // running, and starting a new countdown clears the flag for all of them.
            _stopTimer = false;
            Task.Run(async () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (!_stopTimer)
                {
                    if (maxTime - (int)(sw.ElapsedMilliseconds / 1000) < 7)
                    {
                        dialog.MessageBottom = $"{maxTime - (int)(sw.ElapsedMilliseconds / 1000)} {AppResources.Hurry}";
                    }
                    else
                    {
                        dialog.MessageBottom = $"{maxTime - (int)(sw.ElapsedMilliseconds / 1000)}";
                    }
                    await Task.Delay(250);
                }
            });
        }

        private bool _stopTimer;

        private void StopTimer()
        {
            _stopTimer = true;
        }

        /// <summary>
        /// Goes through the injected delayService, unlike the Task.Delay waits used elsewhere.
        /// </summary>
        private void DelayBetweenSteps(int milliseconds = 1000)
        {
            delayService.Delay(milliseconds);
        }

        private void TurnOffCombustionPump()
        {
            // Action steps like this one are created with the second argument true and marked
            // passed once the command returns and a 500 ms wait ends. An exception from the device
            // call propagates to RunSelfCheck.
            var step = new ProcessStep(SelfCheckSteps.TurnOffCombustionPump, true);

            AddStep(step);

            deviceService.SetCombustionPumpOff();

            Task.Delay(500).Wait();

            step.Passed = true;
        }

        /// <summary>
        /// On a filter-check retry the existing TurnOffSamplePump entry is reused. First throws if
        /// no such step exists yet, so the first call must pass false.
        /// </summary>
        private void TurnOffSamplePump(bool doFilterCheckAgain=false)
        {
            ProcessStep step;

            if (doFilterCheckAgain)
            {
                step = Steps.First(s => s.Name == SelfCheckSteps.TurnOffSamplePump.Item1);
            }
            else
            {
                step = new ProcessStep(SelfCheckSteps.TurnOffSamplePump, true);
                AddStep(step);
            }

            deviceService.SetSamplePumpCLCOff();

            Task.Delay(500).Wait();

            step.Passed = true;
        }

        /// <summary>
        /// Sets the cancel flag that is read between steps and by every polling wait, and clears
        /// pause so the step loop can move on. It then closes the open dialog if RunSelfCheck has
        /// stored a dialog service.
        /// </summary>
        public async Task Cancel()
        {
            IsCanceled = true;
            IsPaused = false;
            
            if (extendedPageDialogService == null)
            {
                await Task.CompletedTask;
                return;
            }

            await extendedPageDialogService?.CloseCurrentDialog();
        }

        /// <summary>
        /// Adds are queued to the main thread through BeginInvoke, so a step may appear in Steps
        /// shortly after this returns. Callers keep the reference and set Passed and Comment on the
        /// object directly.
        /// </summary>
        private void AddStep(ProcessStep step)
        {
            mainThreadInvoker.BeginInvoke(() => { Steps.Add(step); });
        }

        /// <summary>
        /// Passes only when the device serial equals the portal serial and is not empty. An
        /// exception from the device read fails the step with ID 197.
        /// </summary>
        public void CheckBatterySerial(string batterySerialFromEw)
        {
            var step = new ProcessStep(SelfCheckSteps.BatterySerial, false);

            try
            {
                AddStep(step);

                var batterySerialFromPhx = deviceService.GetBatterySN();

                step.Passed = batterySerialFromPhx == batterySerialFromEw &&
                              !string.IsNullOrEmpty(batterySerialFromPhx);

                if (!step.Passed)
                {
                    step.ErrorID = 196;
                    step.Comment =
                        $"Battery Serial does not match Customer Support Portal.  Customer Support Portal shows ({batterySerialFromEw}) but the phx42 shows ({batterySerialFromPhx}).";
                }
                else
                {
                    step.Comment = batterySerialFromPhx;
                }
            }
            catch (Exception)
            {
                step.Passed = false;
                step.ErrorID = 197;
                step.Comment = "Error retrieving battery serial from phx42.";
            }
        }

        public void CheckBattery()
        {
            // Polls the charge for up to MaxStepTimeout. With ChargeMin 20, a reading of 19.5
            // keeps failing, and the comment shows the last reading taken.
            BatteryInfo batteryInfo = default(BatteryInfo);
            ProcessStep step = new ProcessStep(SelfCheckSteps.Battery, false);

            AddStep(step);

            try
            {
                batteryInfo = deviceService.GetBatteryInfo();

                step.Passed = predicateRunner.LoopUntilTrue(() =>
                {
                    batteryInfo = deviceService.GetBatteryInfo();
                    return batteryInfo.Charge >= (double)Settings.ChargeMin;
                }, MaxStepTimeout);
            }
            catch (Exception)
            {
                step.ErrorID = 197;
                step.Passed = false;
                step.Comment = "Error retrieving battery info from phx42.";
                // Returns early so the shortfall message below does not overwrite the read error.
                return;
            }

            if (!step.Passed)
            {
                step.ErrorID = 199;
                step.Comment =
                    $"Battery level must be at least {Settings.ChargeMin}%.  Currently at {batteryInfo.Charge}.";
            }
        }

        public void CheckCharge()
        {
            BatteryInfo batteryInfo = default(BatteryInfo);
            var step = new ProcessStep(SelfCheckSteps.Charge, false);

            try
            {
                AddStep(step);

                batteryInfo = deviceService.GetBatteryInfo();

                // Passes if the battery reports Charging or Charged, or if the charge is within
                // 10% of ChargeMax. With ChargeMax 100, a charge of 91 gives (100 - 91) / 100 =
                // 0.09 and passes, while 89 gives 0.11 and fails unless the battery is charging.
                step.Passed = predicateRunner.LoopUntilTrue(
                    () =>
                    {
                        batteryInfo = deviceService.GetBatteryInfo();
                        return batteryInfo.Status == "Charging" || batteryInfo.Status == "Charged" ||
                               ((double)Settings.ChargeMax - batteryInfo.Charge) / (double)Settings.ChargeMax <= 0.1;
                    }, MaxStepTimeout);

                if (!step.Passed)
                {
                    step.ErrorID = 200;
                    step.Comment = "Battery must be fully charged or charging.";
                }
            }
            catch (Exception)
            {
                step.ErrorID = 201;
                step.Passed = false;
                step.Comment = "Error retrieving battery charge from phx42.";
            }
        }

        /// <summary>
        /// Pulses the glow plug and compares live current with the baseline current from
        /// Initialize. With a baseline of 0.40 A and a reading of 1.10 A the delta is 0.70 A, which
        /// passes if GlowCurrentMin is 0.70 or less.
        /// </summary>
        public void CheckGlowPlug()
        {
            decimal delta = default(decimal);
            var step = new ProcessStep(SelfCheckSteps.GlowPlug, false);

            AddStep(step);

            decimal currentBefore = decimal.Parse(BaselineValues["Current"]);

            deviceService.PulseGlowPlug(3, 0.8M);

            var isDone = predicateRunner.LoopUntilTrue(() =>
            {
                decimal currentNow = decimal.Parse(deviceService.GetData()["Current"]);
                delta = currentNow - currentBefore;
                return delta >= Settings.GlowCurrentMin;
            }, MaxStepTimeout);

            // This wait runs after polling in every case, adding MaxStepTimeout before the heater
            // check starts.
            delayService.Delay(MaxStepTimeout);

            step.Passed = isDone;

            if (!step.Passed)
            {
                step.ErrorID = 202;
                step.Comment = $"Glow Disk must cause {Settings.GlowCurrentMin}A delta in current.  Delta is {delta}";
            }
        }

        public void CheckHeater()
        {
            decimal delta = default(decimal);
            var step = new ProcessStep(SelfCheckSteps.Heater, false);

            AddStep(step);

            decimal currentBefore = decimal.Parse(BaselineValues["Current"]);

            // Drives the heater at half level. After polling, the heater is switched off whether
            // or not the delta was reached, so the solenoid check starts with the heater off.
            deviceService.SetHeaterDrive(.5);

            var isDone = predicateRunner.LoopUntilTrue(() =>
            {
                decimal currentNow = decimal.Parse(deviceService.GetData()["Current"]);
                delta = currentNow - currentBefore;
                return delta >= Settings.HeaterCurrentMin;
            }, MaxStepTimeout);

            deviceService.SetHeaterDrive(0);
            
            step.Passed = isDone;

            loggingService.Info(
                $"self check: Heater - BaseCurrent {currentBefore}, Delta {delta}, Expected Change {Settings.HeaterCurrentMin}");

            if (!step.Passed)
            {
                step.ErrorID = 203;
                step.Comment = $"Heater must cause {Settings.HeaterCurrentMin}A delta in current.  Delta is {delta}";
            }
        }

        public void CheckSolenoid()
        {
            decimal delta = default(decimal);
            var step = new ProcessStep(SelfCheckSteps.Solenoid, false);

            AddStep(step);

            // Waits MaxStepTimeout before switching the solenoid on. The current is still compared
            // with the baseline from Initialize, not with a fresh reading.
            delayService.Delay(MaxStepTimeout);

            decimal currentBefore = decimal.Parse(BaselineValues["Current"]);
            deviceService.SetSolenoid(true);

            var isDone = predicateRunner.LoopUntilTrue(() =>
            {
                decimal currentNow = decimal.Parse(deviceService.GetData()["Current"]);
                delta = currentNow - currentBefore;
                return delta >= Settings.SolCurrentMin;
            }, MaxStepTimeout);

            // The solenoid is switched off here; TurnOnSolAndLPH2 turns it back on a few steps
            // later.
            deviceService.SetSolenoid(false);

            step.Passed = isDone;

            loggingService.Info(
                $"self check: Solenoid - BaseCurrent {currentBefore}, Delta {delta}, Expected Change {Settings.SolCurrentMin}");

            if (!step.Passed)
            {
                step.ErrorID = 204;
                step.Comment =
                    $"Solenoid must cause {Settings.SolCurrentMin}A delta in current.  Delta is {delta}";
            }
        }

        public void CheckInternalTemp()
        {
            var step = new ProcessStep(SelfCheckSteps.InternalTemp, false);

            AddStep(step);

            var data = deviceService.GetData();
            // The baseline reading seeds the value shown in the failure comment until the
            // predicate overwrites it with a live reading. The range is inclusive at both ends.
            var temp = decimal.Parse(BaselineValues["InternalTemp"]);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                temp = decimal.Parse(data["InternalTemp"]);
                return temp >= Settings.FidInternalMin && temp <= Settings.FidInternalMax;
            }, MaxStepTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 205;
                step.Comment =
                    $"Internal Temp ({temp}) should be between {Settings.FidInternalMin}C and {Settings.FidInternalMax}C.";
            }
        }

        public void CheckCaseTemp()
        {
            var step = new ProcessStep(SelfCheckSteps.CaseTemp, false);

            AddStep(step);

            var data = deviceService.GetData();
            // Same polling pattern as the internal temperature check, but using the external FID
            // limits.
            var temp = decimal.Parse(BaselineValues["CaseTemp"]);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                temp = decimal.Parse(data["CaseTemp"]);
                return temp >= Settings.FidExternalMin && temp <= Settings.FidExtermalMax;
            }, MaxStepTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 206;
                step.Comment =
                    $"Case Temp ({temp}) should be between {Settings.FidExternalMin}C and {Settings.FidExtermalMax}C.";
            }
        }

        public void CheckHPH2()
        {
            var step = new ProcessStep(SelfCheckSteps.HPH2, false);

            AddStep(step);

            var data = deviceService.GetData();
            // HPH2 must fall within Hph2Min to Hph2Max inclusive; the failure comment shows the
            // last value read.
            var hph2 = decimal.Parse(BaselineValues["HPH2"]);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                hph2 = decimal.Parse(data["HPH2"]);
                return hph2 >= Settings.Hph2Min && hph2 <= Settings.Hph2Max;
            }, MaxStepTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 207;
                step.Comment = $"HPH2 ({hph2}) should be between {Settings.Hph2Min} and {Settings.Hph2Max}.";
            }
        }

        public void TurnOnSolAndLPH2()
        {
            var step = new ProcessStep(SelfCheckSteps.TurnOnSolAndLPH2, true);

            AddStep(step);

            // Both outputs stay on for the two LPH2 checks that follow. TurnOffLPH2 later switches
            // only LPH2 off and leaves the solenoid as set here.
            deviceService.SetSolenoid(true);
            deviceService.SetLPH2On();


            step.Passed = true;
        }

        public void CheckLPH2()
        {
            var step = new ProcessStep(SelfCheckSteps.LPH2Psi, false);

            AddStep(step);

            var data = deviceService.GetData();
            // Only checks that LPH2 has risen to at least 0.1. The window check against the
            // setpoint comes next.
            var lph2 = decimal.Parse(BaselineValues["LPH2"]);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                lph2 = decimal.Parse(data["LPH2"]);
                return lph2 >= 0.1M;
            }, MaxStepTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 208;
                step.Comment = $"LPH2 ({lph2}) should be 0.1 or higher.";
            }
        }

        public void CheckLPH2Stabilization()
        {
            var step = new ProcessStep(SelfCheckSteps.LPH2Stabilization, false);

            AddStep(step);

            var autoIgnitionParameters = deviceService.GetAutoIgnitionParameters();
            var data = deviceService.GetData();
            var lph2 = decimal.Parse(BaselineValues["LPH2"]);
            // Window around the device's LPH2 setpoint. A setpoint of 2.0 with Lph2Low 0.2 and
            // Lph2High 0.3 passes readings from 1.8 to 2.3 inclusive within
            // MaxLph2StabilizationTimeout.
            var low = (decimal)autoIgnitionParameters.LPH2Setpoint - Settings.Lph2Low;
            var high = (decimal)autoIgnitionParameters.LPH2Setpoint + Settings.Lph2High;

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                lph2 = decimal.Parse(data["LPH2"]);

                return lph2 >= low && lph2 <= high;
            }, MaxLph2StabilizationTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 209;
                step.Comment = $"LPH2 ({lph2}) should be between {low} and {high}";
            }
        }

        /// <summary>
        /// Sets the sample pump to 0.01, waits MaxStepTimeout, then polls sample pressure for up to
        /// 10 s until the readings are stable.
        /// </summary>
        public void SamplePumpTo1Perc()
        {
            var step = new ProcessStep(SelfCheckSteps.SamplePumpTo1Perc, false);

            AddStep(step);

            try
            {
                var timeout = 10000;

                deviceService.SetSamplePumpLevel(.01);
                delayService.Delay(MaxStepTimeout);

                var data = deviceService.GetData();
                // Every reading is kept with its timestamp. Stability is judged only once the
                // first and last readings are at least 1 s apart.
                var pressures = new List<(DateTime pressureTime, decimal pressure)>();

                step.Passed = predicateRunner.LoopUntilTrue(() =>
                {
                    data = deviceService.GetData();
                    pressures.Add((DateTime.Now, decimal.Parse(data["SamplePressure"])));

                    var lastPressure = pressures.Last();

                    if (lastPressure.pressureTime - pressures.First().pressureTime >= TimeSpan.FromSeconds(1))
                    {
                        var stabilizeTolerance = .0005M;

                        var lowest = lastPressure.pressure;
                        var highest = lastPressure.pressure;
                        // SkipWhile drops readings more than 1 s older than the newest, leaving
                        // the last second's window. Readings of 1.2000, 1.2008 and 1.2004 give a
                        // spread of 0.0008, which is within twice the tolerance (0.001), so the
                        // step passes.
                        foreach (var p in pressures.SkipWhile(p => lastPressure.pressureTime - p.pressureTime > TimeSpan.FromSeconds(1)))
                        {
                            if (p.pressure > highest)
                            {
                                highest = p.pressure;
                            }

                            if (p.pressure < lowest)
                            {
                                lowest = p.pressure;
                            }
                        }
                        var isStable = Math.Abs(highest - lowest) <= stabilizeTolerance * 2;
                        return isStable;
                    }
                    return false;
                }, timeout);

            }
            catch (Exception ex)
            {
                // Parse or device errors fail the step and are logged rather than thrown.
                step.Passed = false;
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
            }

            if (!step.Passed)
            {
                step.Comment = "Sample Pressure at 1% did not stabilize.";
            }
        }

        /// <summary>
        /// Same stability test as SamplePumpTo1Perc, applied to combustion pressure after setting
        /// the combustion pump to 0.01.
        /// </summary>
        public void CombustionPumpTo1Perc()
        {
            var step = new ProcessStep(SelfCheckSteps.CombustionPumpTo1Perc, false);

            AddStep(step);

            try
            {
                var timeout = 10000;

                deviceService.SetCombustionPumpLevel(.01);
                delayService.Delay(MaxStepTimeout);

                var data = deviceService.GetData();
                var pressures = new List<(DateTime pressureTime, decimal pressure)>();

                step.Passed = predicateRunner.LoopUntilTrue(() =>
                {
                    data = deviceService.GetData();
                    pressures.Add((DateTime.Now, decimal.Parse(data["CombustionPressure"])));

                    var lastPressure = pressures.Last();

                    if (lastPressure.pressureTime - pressures.First().pressureTime >= TimeSpan.FromSeconds(1))
                    {
                        var stabilizeTolerance=.0005M;

                        var lowest = lastPressure.pressure;
                        var highest = lastPressure.pressure;
                        foreach (var p in pressures.SkipWhile(p => lastPressure.pressureTime - p.pressureTime > TimeSpan.FromSeconds(1)))
                        {
                            if (p.pressure > highest)
                            {
                                highest = p.pressure;
                            }

                            if (p.pressure < lowest)
                            {
                                lowest = p.pressure;
                            }
                        }
                        var isStable = Math.Abs(highest - lowest) <= stabilizeTolerance * 2;
                        return isStable;
                    }
                    return false;
                }, timeout);

            }
            catch (Exception ex)
            {
                step.Passed = false;
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
            }

            if (!step.Passed)
            {
                step.Comment = "Combustion Pressure at 1% did not stabilize.";
            }
        }

        /// <summary>
        /// On a retry the existing TurnOnSamplePumpCLC entry is reused, which requires an earlier
        /// call to have added it. A failed pump command marks the step failed and returns at once,
        /// skipping the 6 s settle wait.
        /// </summary>
        public void TurnOnSamplePumpCLC(bool doFilterCheckAgain=false)
        {
            ProcessStep step;
            
            if (doFilterCheckAgain)
            {
                step = Steps.First(s => s.Name == SelfCheckSteps.TurnOnSamplePumpCLC.Item1);
            }
            else
            {
                step = new ProcessStep(SelfCheckSteps.TurnOnSamplePumpCLC, true);
                AddStep(step);
            }

            try
            {
                deviceService.SetSamplePumpCLCOn();
            }
            catch (Exception ex)
            {
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
                step.Passed = false;
                return;
            }

            delayService.Delay(6000);

            step.Passed = true;

        }

        public void CheckSamplePressure()
        {
            var step = new ProcessStep(SelfCheckSteps.SamplePressure, false);

            AddStep(step);

            var autoIgnitionParameters = deviceService.GetAutoIgnitionParameters();
            var data = deviceService.GetData();
            var samplePressure = decimal.Parse(BaselineValues["SamplePressure"]);
            // ReSharper disable once PossibleLossOfFraction
            var low = (decimal)autoIgnitionParameters.SampleSetpoint - Settings.SamplePressureLow; 
            var high = (decimal)autoIgnitionParameters.SampleSetpoint + Settings.SamplePressureHigh;

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                samplePressure = decimal.Parse(data["SamplePressure"]);

                return samplePressure >= low && samplePressure <= high;
            }, 10000);

            if (!step.Passed)
            {
                step.ErrorID = 210;
                step.Comment = $"Sample Pressure ({samplePressure}) should be between {low} and {high}";
            }
        }

        public void CheckSamplePpl()
        {
            var step = new ProcessStep(SelfCheckSteps.SamplePpl, false);

            AddStep(step);

            var data = deviceService.GetData();
            var samplePpl = decimal.Parse(BaselineValues["SamplePPL"]);

            // Sample PPL must fall within SamplePplMin to SamplePplMax inclusive, polled for up to
            // 10 s.
            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                samplePpl = decimal.Parse(data["SamplePPL"]);

                return samplePpl >= Settings.SamplePplMin && samplePpl <= Settings.SamplePplMax;
            }, 10000);

            if (!step.Passed)
            {
                step.ErrorID = 211;
                step.Comment =
                    $"Sample PPL ({samplePpl}) should be between {Settings.SamplePplMin} and {Settings.SamplePplMax}";
            }
        }

        private void NoFilterCheck(UpdatableDialogViewModel dialog, bool doFilterCheckAgain)
        {
            // DidNoFilterCheck is set before any waiting, so a cancel during the check still
            // counts as attempted while PassedNoFilterCheck stays as it was.
            DidNoFilterCheck = true;
            ProcessStep step;
            
            if (doFilterCheckAgain)
            {
                step = Steps.First(s => s.Name == SelfCheckSteps.NoFilterCheck.Item1);
            }
            else
            {
                step = new ProcessStep(SelfCheckSteps.NoFilterCheck, false);
                AddStep(step);
            }

            bool isComplete = false;
            bool passed = false;

            // The device reports a finished filter calibration as an Info-type command message.
            // The text is lowered before matching, so letter case does not matter, and only this
            // message ends the wait with success.
            void Handler(object sender, CommandErrorEventArgs args)
            {
                const string calibratedIndicator = "filter calibrated)";

                if (args.ErrorType == CommandErrorType.Info &&
                    args.Error.ToLower().Contains(calibratedIndicator))
                {
                    isComplete = true;
                    passed = true;
                }
            }

            // Subscribed before the wait starts so that a message arriving during it is caught. It
            // is removed at the end of the method on the normal path.
            deviceService.CommandError += Handler;

            step.Comment = "Detecting off filter.";

            loggingService.Info("Orig Vac Level: " + origVacLevel);

            // The dialog countdown starts at 30, matching the 30 s bound of the wait below.
            StartTimer(dialog, 30);
            decimal vac = 0.1M;
            // Returns true on cancel or when Handler has flagged completion. A timeout leaves
            // passed false, so the step fails with ID 212.
            predicateRunner.LoopUntilTrue(() =>
            {
                if (IsCanceled)
                {
                    return true;
                }

                return isComplete ;
            }, MaxSamplePumpShutDownTimeout);
            StopTimer();

            if (IsCanceled)
            {
                return;
            }

            step.Passed = passed;

            if (step.Passed)
            {
                loggingService.Info("Getting min vac over the next 500 ms");
                vac = decimal.Parse(deviceService.GetData()["Vacuum"]);
                var vacValues = new List<decimal>();
                // The predicate always returns false, so vacuum is sampled continuously for the
                // full 750 ms, and afterwards the largest sample is kept in vac.
                predicateRunner.LoopUntilTrue(() =>
                {
                    vacValues.Add(decimal.Parse(deviceService.GetData()["Vacuum"]));
                    return false;
                }, 750);

                vac = vacValues.Max();

                loggingService.Info($"Min vac value is: {vac}");
            }

            if (!step.Passed)
            {
                step.ErrorID = 212;
                step.Comment = "Vacuum did not stabilize.";
            }
            else
            {
                // On success, NewVacuum is read back from the device's P2InH threshold rather than
                // from the sampled vac values.
                NewVacuum = deviceService.GetShutdownThresholds().P2InH;
                PassedNoFilterCheck = true;
            }

            deviceService.CommandError -= Handler;
        }

        /// <summary>
        /// Waits for the operator to block the probe. The step passes when sample pressure drops to
        /// half the sample setpoint or below; a setpoint of 4, for example, needs a reading of 2 or
        /// less within 30 s. A cancel ends the wait early with a true result.
        /// </summary>
        public void CheckSamplePumpShutDown(UpdatableDialogViewModel dialog)
        {
            var step = new ProcessStep(SelfCheckSteps.SamplePumpShutDown, false);
            AddStep(step);

            var autoIgnitionParameters = deviceService.GetAutoIgnitionParameters();
            var data = deviceService.GetData();

            dialog.MessageTop = AppResources.BlockTheProbe;
            dialog.SetButtons(null, null, true, true);

            StartTimer(dialog, 30);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                if (IsCanceled)
                {
                    return true;
                }
                data = deviceService.GetData();
                return decimal.Parse(data["SamplePressure"]) <=
                       (decimal)(autoIgnitionParameters.SampleSetpoint / 2);
            }, MaxSamplePumpShutDownTimeout);

            StopTimer();

            // The 5 s wait that follows blocks the pool thread, so the step list's monitor wait is
            // released only after the dialog closes.
            dialog.MessageTop = "Please unblock probe";
            dialog.MessageBottom = "";
            Task.Delay(5000).Wait();
            dialog.Close();

            if (!step.Passed)
            {
                step.ErrorID = 213;
                step.Comment = "Sample pump should have shut off after blocking probe.";
            }
        }

        public void TurnOnCombustionPump()
        {
            var step = new ProcessStep(SelfCheckSteps.CombustionPumpOn, false);

            AddStep(step);

            deviceService.SetCombustionPumpOn();

            // Gives the combustion pump 6 s before the PPL and pressure checks read it. The step
            // is marked passed if the command does not throw.
            delayService.Delay(6000);

            step.Passed = true;
        }

        public void CheckCombustionPpl()
        {
            var step = new ProcessStep(SelfCheckSteps.CombustionPpl, false);

            AddStep(step);

            var data = deviceService.GetData();
            var combustionPpl = decimal.Parse(BaselineValues["CombustionPPL"]);

            // Combustion PPL must fall within CombustionPplMin to CombustionPplMax inclusive,
            // polled for up to 30 s.
            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                combustionPpl = decimal.Parse(data["CombustionPPL"]);

                return combustionPpl >=
                       Settings.CombustionPplMin &&
                       combustionPpl <=
                       Settings.CombustionPplMax;
            }, MaxSamplePumpShutDownTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 214;
                step.Comment =
                    $"Combustion PPL ({combustionPpl}) should be between {Settings.CombustionPplMin} and {Settings.CombustionPplMax}";
            }
        }

        public void CheckCombustionPressure()
        {
            var step = new ProcessStep(SelfCheckSteps.CombustionPressure, false);

            AddStep(step);

            var autoIgnitionParameters = deviceService.GetAutoIgnitionParameters();
            var data = deviceService.GetData();
            var combustionPressure = decimal.Parse(BaselineValues["CombustionPressure"]);
            // Window around the combustion setpoint. A setpoint of 2 with low 0.2 and high 0.3
            // passes readings from 1.8 to 2.3 inclusive.
            var low = (decimal)autoIgnitionParameters.CombustionSetpoint - Settings.CombustionPressureLow;
            var high = (decimal)autoIgnitionParameters.CombustionSetpoint + Settings.CombustionPressureHigh;

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                combustionPressure = decimal.Parse(data["CombustionPressure"]);

                return combustionPressure >=
                       low &&
                       combustionPressure <=
                       high;
            }, MaxSamplePumpShutDownTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 215;
                step.Comment =
                    $"Combustion Pressure ({combustionPressure}) should be between {low} and {high}";
            }
        }

        /// <summary>
        /// Tries ignition up to 3 times and stops at the first true result; a false return simply
        /// tries again. After a throw on try 1, Information reads Failed to ignite. Trying again.;
        /// after a throw on try 2 or 3 it reads only Failed to ignite., since tries is no longer
        /// below 2.
        /// </summary>
        public void Ignite()
        {
            var step = new ProcessStep(SelfCheckSteps.Ignite, false);
            AddStep(step);

            // Error reporting is enabled only around the ignition attempts. Every exception inside
            // the loop is caught, so the Disable call after it always runs.
            errorReportingService.Enable();

            var tries = 0;
            while (!step.Passed && tries < 3)
            {
                try
                {
                    tries++;
                    step.Passed = deviceService.Ignite();
                }
                catch (Exception ex)
                {
                    step.Information = "Failed to ignite.";
                    if (tries < 2)
                    {
                        step.Information+=" Trying again.";
                    }
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                    step.Passed = false;
                }
            }

            errorReportingService.Disable();

            if (!step.Passed)
            {
                step.ErrorID = 216;
                step.Comment = "Phx42 failed to ignite.";
            }
        }

        public void CheckAmbientPa()
        {
            var step = new ProcessStep(SelfCheckSteps.AmbientPa, false);

            AddStep(step);

            var data = deviceService.GetData();
            // Checks the PicoAmps reading after ignition against AmbientPaMin to AmbientPaMax
            // inclusive, for up to MaxStepTimeout.
            var ambientPa = decimal.Parse(BaselineValues["PicoAmps"]);

            step.Passed = predicateRunner.LoopUntilTrue(() =>
            {
                data = deviceService.GetData();
                ambientPa = decimal.Parse(data["PicoAmps"]);

                return ambientPa >=
                       Settings.AmbientPaMin &&
                       ambientPa <=
                       Settings.AmbientPaMax;
            }, MaxStepTimeout);

            if (!step.Passed)
            {
                step.ErrorID = 217;
                step.Comment =
                    $"Ambient pA ({ambientPa}) should be between {Settings.AmbientPaMin} and {Settings.AmbientPaMax}";
            }
        }

        public void TurnOffLPH2()
        {
            var step = new ProcessStep(SelfCheckSteps.TurnOffLPH2, true);

            AddStep(step);

            deviceService.SetLPH2Off();

            step.Passed = true;
        }

        /// <summary>
        /// Takes the first mandatory entry in the order the portal returns them and compares
        /// version strings as decimals. A mandatory 2.1 against a device 2.05 returns true with
        /// version set. With no mandatory entry it returns false, and version stays a new
        /// FirmwareVersion. A non-numeric version string makes decimal.Parse throw.
        /// </summary>
        public bool CheckFirmwareUpdateNeeded(out FirmwareVersion version)
        {
            version = new FirmwareVersion();
            var firmwareVersions = ewService.GetFirmwareVersions();

            var latest = firmwareVersions.FirstOrDefault(v => v.Mandatory);

            if (latest == null) { return false; }

            var latestFirmwareNumber = decimal.Parse(latest.VersionNumber);
            var phx42FirmwareVersion = deviceService.GetFirmwareVersion();
            var phx42FirmwareNumber = decimal.Parse(phx42FirmwareVersion);

            if (latestFirmwareNumber > phx42FirmwareNumber)
            {
                version = latest;
                return true;
            }

            return false;
        }

        public void UpdateFirmware(FirmwareVersion firmwareVersion)
        {
            // Fetches the firmware file by id and checksum, then sends the bytes to the device.
            var bytes = ewService.GetFirmwareFile(firmwareVersion.Id, firmwareVersion.CheckSum);

            deviceService.UpdateFirmware(bytes);
        }

        public async Task PromptForReconnect(ReadyForReconnectDelegate readyForReconnectDel)
        {
            var prompt = readyForReconnectDel("The system is restarting the phx42.  Please press Reconnect when the phx42 is turned on again.",
                "Reconnect");

            // The delegate may return a task that has not started. A task in any state other than
            // running, completed or waiting for activation is started here before it is awaited.
            if (new[] { TaskStatus.Running, TaskStatus.RanToCompletion, TaskStatus.WaitingForActivation }.Contains(
                prompt.Status) == false)
            {
                prompt.Start();
            }

            await prompt;
        }

        public void Reconnect()
        {
            // Connects with up to five attempts, counting only attempts that throw. After the
            // fifth failure it returns without raising an exception.
            var retry = 0;

            while (retry < 5)
            {
                try
                {
                    deviceService.Connect("phxApp", "", "");
                }
                catch (Exception)
                {
                    retry++;
                    continue;
                }

                break;
            }
        }

        public async Task CheckAndUpdateFirmware(ReadyForReconnectDelegate del)
        {
            // The order matters: the file is sent, the device is disconnected, the operator
            // confirms the restart, and then Reconnect runs. This first step is marked passed at
            // the end whether or not an update was needed.
            var step = new ProcessStep("Checking if restart is necessary.", true);
            AddStep(step);

            if (CheckFirmwareUpdateNeeded(out var version))
            {
                var message = new ProcessStep(
                    "The system will restart the phx42 shortly.  DO NOT TURN OFF THE MACHINE.",
                    true);

                AddStep(message);

                UpdateFirmware(version);

                deviceService.Disconnect();

                await PromptForReconnect(del);

                Reconnect();
            }

            step.Passed = true;
        }

        /// <summary>
        /// Snapshot of device data taken by Initialize. Checks parse entries such as Current, LPH2
        /// or SamplePressure as decimals, so a missing key or a non-numeric value throws.
        /// </summary>
        public Dictionary<string, string> BaselineValues { get; protected set; }

        public delegate Task ReadyForReconnectDelegate(string message, string accept);

        public delegate Task<bool> GasCheckDelegate(string message, string accept, string cancel);

        public delegate Task<int> GetCalibrationGasDelegate(string message, params int[] choices);

        public delegate Task NoFilterDelegate(string message, string accept);

        public delegate Task ReadyForProbeCheckDelegate(string message, string accept);

        public delegate Task RemoveGasDelegate(string message, string accept);

        public delegate Task ReplaceFilterDelegate(string message, string accept);

        public delegate Task UserReadyForGasDelegate(string message, string accept);

        /// <summary>
        /// Thresholds read in Initialize before the self-check values are written. They are used to
        /// restore P2InL and P2InH after the probe and filter steps and on cancel.
        /// </summary>
        ShutdownThresholds initialShutdownThresholds;
        decimal origVacLevel;
        IExtendedPageDialogService extendedPageDialogService;

        /// <summary>
        /// Puts the device into a known state: sample and combustion pumps off, solenoid and heater
        /// off. It then saves the current shutdown thresholds before writing the self-check ones.
        /// </summary>
        public void Initialize()
        {

            deviceService.WriteToPhxLog("self check initializing");

            deviceService.SetSamplePumpCLCOff();
            deviceService.SetCombustionPumpOff();
            deviceService.SetSolenoid(false);
            deviceService.SetHeaterDrive(0);
            initialShutdownThresholds = deviceService.GetShutdownThresholds();
            deviceService.SetShutdownThresholds(unitSettings.P1NLSelfCheck, 2, null, null, null, false);

            var initialDriveLevels = deviceService.GetDriveLevels();

            loggingService.Info("Initializing self check");
            loggingService.Info(string.Join(",", initialDriveLevels.Select(d => $"{d.Key}={d.Value}")));

            // If the drive levels include a Solenoid entry, solenoid off is re-sent every 100 ms
            // until that level reads exactly the string 0.
            if (initialDriveLevels.ContainsKey("Solenoid"))
            {
                while (initialDriveLevels["Solenoid"] != "0")
                {
                    deviceService.SetSolenoid(false);
                    Task.Delay(100).Wait();
                    initialDriveLevels = deviceService.GetDriveLevels();
                    loggingService.Info(string.Join(",", initialDriveLevels.Select(d => $"{d.Key}={d.Value}")));
                }
            }

            // Waits MaxStepTimeout after switching outputs off before taking the baseline snapshot
            // that every later delta and window check reads.
            Task.Delay(MaxStepTimeout).Wait();

            BaselineValues = deviceService.GetData();

            // Reading Current here throws if the device data lacks that key, before any step has
            // run.
            deviceService.WriteToPhxLog("self check initialized, using " + BaselineValues["Current"] + " as baseline for current");

            loggingService.Info("self check Initialized");
        }
    }
}

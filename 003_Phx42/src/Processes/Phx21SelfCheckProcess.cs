/*
 * Runs an interactive self-check on a phx21 device and returns the failed checks as SelfCheckError
 * entries. RunSelfCheck calls the check methods in a fixed order: battery, hydrogen, glow plugs,
 * pump, pump power, LPH2, probe, then the pump shutdown wait, the sample pump turn-off and
 * ignition. Each check creates a ProcessStep, registers it through AddStep, polls device readings
 * through PredicateRunner.LoopUntilTrue, and records pass or fail, an ErrorID and a comment on
 * that step. Some checks show dialogs and block the self-check thread on a monitor until a
 * background task started by the dialog's button releases it. Status, RunStatus and completion
 * flags raise change notifications on the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Resources;
using Phx42.Services;
using Phx42.ViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Phx42.Processes
{
    /// <summary>
    /// Drives one self-check run for a single device. The step list and status properties are
    /// shared with the UI, and Cancel may be called from another thread while a run is in progress.
    /// </summary>
    public class Phx21SelfCheckProcess
    {
        /// <summary>
        /// Timeout argument given to LoopUntilTrue by the battery, hydrogen, pump-on, pump-power
        /// and LPH2 checks.
        /// </summary>
        public const int MaxStepTimeout = 3000;
        /// <summary>
        /// Timeout argument for the wait in CheckPumpShutDown for the pump to report itself off.
        /// </summary>
        public const int MaxPumpShutDownTimeout = 30000;
        readonly DateTime _instanceStartTime;
        /// <summary>
        /// Holds the same device service as _deviceService; both are set from the constructor's one
        /// device argument and are used interchangeably.
        /// </summary>
        readonly IPhxDeviceService _device;
        readonly PredicateRunner _predicateRunner;
        readonly IMainThreadInvoker mainThreadInvoker;
        readonly ILoggingService _loggingService;
        private readonly IExtendedPageDialogService extendedPageDialogService;

        /// <summary>
        /// The device's serial number, used as the process name in log messages.
        /// </summary>
        public string Name => _deviceService.SerialNumber;
        private string _runStatus;
        private readonly IPhxDeviceService _deviceService;
        bool _readyForSamplePumpShutdown;
        bool _complete;
        private bool _samplePumpShutdownComplete;
        private bool _isCancelled;
        private string _status;
        /// <summary>
        /// Timeout argument for the SamplePressure wait in CheckSamplePumpShutDown.
        /// </summary>
        public const int MaxSamplePumpShutDownTimeout = 30000;
        /// <summary>
        /// Loop flag for the countdown task in StartTimer; StartTimer resets it to false, and the
        /// task runs while it stays false.
        /// </summary>
        private bool _stopTimer;

        public bool IsCancelled
        {
            get { return _isCancelled; }
        }

        public IPhxDeviceService Device
        {
            get { return _device; }
        }

        public string RunStatus
        {
            get => _runStatus;
            protected set
            {
                _runStatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// RunSelfCheck sets this to true just before CheckPumpShutDown, after every pre-shutdown
        /// step has finished.
        /// </summary>
        public bool ReadyForSamplePumpShutdown
        {
            get => _readyForSamplePumpShutdown;
            set
            {
                _readyForSamplePumpShutdown = value;
                OnPropertyChanged();
            }
        }

        public bool StartSamplePumpShutdown { get; set; }

        public bool IsComplete
        {
            get => _complete;
            protected set
            {
                _complete = value;
                OnPropertyChanged();
            }
        }

        public bool SamplePumpShutdownComplete
        {
            get => _samplePumpShutdownComplete;
            protected set
            {
                _samplePumpShutdownComplete = value;
                OnPropertyChanged();
            }
        }

        public string Status
        {
            get => _status;
            protected set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Step results in the order their adds are queued. AddStep appends to it only on the main
        /// thread, and RunSelfCheck builds its error list from it.
        /// </summary>
        public ProcessStepCollection Steps { get; } = new ProcessStepCollection();

        /// <summary>
        /// Stores the services and sets RunStatus to "Not Started". The notification for that value
        /// is queued on the main thread, before any handler can be attached.
        /// </summary>
        public Phx21SelfCheckProcess(IPhxDeviceService device, PredicateRunner predicateRunner,
            IMainThreadInvoker mainThreadInvoker, ILoggingService loggingService, IExtendedPageDialogService extendedPageDialogService)
        {
            _device = device;
            _predicateRunner = predicateRunner;
            this.mainThreadInvoker = mainThreadInvoker;
            _loggingService = loggingService;
            this.extendedPageDialogService = extendedPageDialogService;
            _deviceService = device;
            RunStatus = "Not Started";
        }

        /// <summary>
        /// Each step runs synchronously and is followed by a one-second delay. A cancelled run
        /// returns a single "Self check was cancelled" error. A run that finishes returns one error
        /// per step that did not pass, using the step's Comment as ErrorText and its ErrorID as Id,
        /// so a clean run returns an empty array. IsComplete is set on every path.
        /// </summary>
        public async Task<SelfCheckError[]> RunSelfCheck()
        {
            List<Action> stepActions = new List<Action>();
            List<Action> postSamplePumpShutdownActions = new List<Action>();

            try
            {
                IsComplete = false;
                RunStatus = "Running";
                // Stops the device before any check runs, so readings start from a known state.
                _deviceService.Stop();
                stepActions.Add(CheckBatteryVoltage);
                stepActions.Add(CheckHydrogenLevel);
                stepActions.Add(CheckGlowPlug1);
                stepActions.Add(CheckGlowPlug2);
                stepActions.Add(TurnOnPump);
                stepActions.Add(CheckPpl);
                stepActions.Add(CheckLPH2);
                stepActions.Add(CheckProbe);
                postSamplePumpShutdownActions.Add(Ignite);

                // An exception from a step is logged, and the loop moves on to the next step. The
                // step stays as it was when the exception was thrown, for example a glow plug step
                // whose reading failed to parse.
                foreach (var action in stepActions)
                {
                    try
                    {
                        // Cancel only sets a flag. It is checked between steps and interrupts no
                        // step that is already running, except the probe check's wait on its
                        // dialog.
                        if (_isCancelled)
                        {
                            return new[] {new SelfCheckError() {ErrorText = "Self check was cancelled"}};
                        }

                        action();
                        // One-second pause between steps. This await is the only point in the loop
                        // where the method yields.
                        await Task.Delay(1000);
                    }
                    catch (Exception e)
                    {
                        _loggingService.Error(e);
                    }
                }

                // Checked again after the loop, because a cancel during the last step is otherwise
                // seen only after the pump shutdown wait.
                if (_isCancelled)
                {
                    return new[] { new SelfCheckError() { ErrorText = "Self check was cancelled" } };
                }

                // Signals that the pre-shutdown checks are done. Observers can use this flag to
                // prompt for blocking the probe.
                ReadyForSamplePumpShutdown = true;
                Status = "Waiting";
                // Both notifications are queued to the main thread, and each handler reads the
                // current value when it runs. Handlers that run after the second assignment see
                // "Running" both times.
                RunStatus = Status;
                RunStatus = "Running";
                // Blocks until the pump reports itself off or MaxPumpShutDownTimeout runs out, and
                // records the outcome as a step.
                CheckPumpShutDown();

                if (_isCancelled)
                {
                    return new[] { new SelfCheckError() { ErrorText = "Self check was cancelled" } };
                }

                // Always adds a Turn Off Sample Pump step that passes. No reading is taken to
                // confirm the pump is off.
                TurnOffSamplePump();

                if (_isCancelled)
                {
                    return new[] { new SelfCheckError() { ErrorText = "Self check was cancelled" } };
                }

                // Ignite is the only action in this list.
                foreach (var action in postSamplePumpShutdownActions)
                {
                    try
                    {
                        if (_isCancelled)
                        {
                            return new[] { new SelfCheckError() { ErrorText = "Self check was cancelled" } };
                        }

                        action();
                        await Task.Delay(1000);
                    }
                    catch (Exception e)
                    {
                        // Marks the last entry in Steps as failed and stores the exception message
                        // in its Information field. This assumes the failing action's step is the
                        // last one in Steps.
                        Steps.Last().Passed = false;
                        Steps.Last().Information = e.Message;
                        _loggingService.Error(e);
                    }
                }

                // Only steps that did not pass become errors. A step that failed an earlier try
                // and then passed, as Ignite can, is not reported.
                var errors = Steps.Where(s => !s.Passed).Select(s => new SelfCheckError() {ErrorText = s.Comment, Id = s.ErrorID})
                    .ToList();

                if (Steps.Any(s => !s.Passed))
                {
                    RunStatus = "Failed";
                }
                else
                {
                    RunStatus = "Passed";
                }


                return errors.ToArray();
            }
            catch (Exception e)
            {
                // Reached only for exceptions the step loops do not catch. It reports a single
                // error whose text is "Error: " followed by the exception message.
                RunStatus = "Error";
                Status = $"Error: {e.Message}";
                return new[] {new SelfCheckError() {ErrorText = Status}};
            }
            finally
            {
                // Runs on every return path, including cancelled runs and the error path, so
                // observers waiting for completion are always released.
                IsComplete = true;
            }
        }

        /// <summary>
        /// Logs the step to both the app log and the device log, then queues the add on the main
        /// thread. The caller keeps updating the step object at once, so those updates can happen
        /// before the step shows up in Steps.
        /// </summary>
        private void AddStep(ProcessStep step)
        {
            _loggingService.Info($"Running step {step.Name}");
            _deviceService.WriteToPhxLog($"Running step {step.Name}");
            mainThreadInvoker.BeginInvoke(() =>
            {
                Steps.Add(step);
            });
        }

        /// <summary>
        /// With doFilterCheckAgain set, the step already in Steps is reused by name instead of
        /// adding a second one. First throws if no step with that name has been added yet.
        /// </summary>
        private void TurnOffSamplePump(bool doFilterCheckAgain = false)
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

            // The step is marked passed 500 ms after the turn-off command, whatever the device
            // reports.
            _deviceService.TurnOffPump();
            Task.Delay(500).Wait();
            step.Passed = true;
        }

        /// <summary>
        /// Shows a dialog asking the user to block the probe, then blocks this thread until the
        /// button's background task finishes CheckSamplePumpShutDown or the run is cancelled.
        /// </summary>
        private void CheckProbe()
        {
            var dialog = new UpdatableDialogViewModel();
            dialog.Title = AppResources.ProbeCheck;
            dialog.SetButtons(AppResources.OK, null, true, true);

            dialog.MessageTop = AppResources.PressOkAndBlockTheProbe;
            // syncObject and theWaitIsOver are captured by the button's task. The flag is set and
            // pulsed under the same lock, so this thread cannot miss the signal.
            object syncObject = new object();
            bool theWaitIsOver = false;
            // Task.Run keeps the long polling in CheckSamplePumpShutDown off the thread that runs
            // the command.
            dialog.PositiveCommand = new DelegateCommand(() => {
                Task.Run(() =>
                {
                    // CheckSamplePumpShutDown closes the dialog itself, so this command must not
                    // close it, unless a reading throws first; the step is then left not passed.
                    try
                    {
                        CheckSamplePumpShutDown(dialog);// this closes the dialog
                    }
                    catch (Exception e)
                    {
                        dialog.Close();
                        _loggingService.Error(e);
                    }

                    lock (syncObject)
                    {
                        theWaitIsOver = true;
                        Monitor.PulseAll(syncObject);
                    }
                });                
            });

            extendedPageDialogService.ShowUpdatableDialog(dialog);

            lock (syncObject)
            {
                // Monitor.Wait releases the lock while it waits, so the task can take the lock and
                // set the flag. The 500 ms timeout makes the loop recheck _isCancelled even when
                // no pulse arrives.
                while (!theWaitIsOver && !_isCancelled)
                {
                    Monitor.Wait(syncObject, 500);
                }
            }
        }

        /// <summary>
        /// Adds its own step and updates the dialog text. It then starts a 30-second on-screen
        /// countdown and polls SamplePressure until it reads 0.2 or lower, for example 0.15 passes
        /// and 0.35 keeps polling. The dialog is closed whether the step passes or not, and a
        /// failure records ErrorID 219.
        /// </summary>
        public void CheckSamplePumpShutDown(UpdatableDialogViewModel dialog)
        {
            var step = new ProcessStep(SelfCheckSteps.SamplePumpShutDown, false);
            AddStep(step);
            Dictionary<string,string> data = _deviceService.GetData();

            dialog.MessageTop = "Block the probe";
            dialog.SetButtons(null, null, true, true);
            // The countdown task keeps updating MessageBottom until _stopTimer becomes true.
            StartTimer(dialog, 30);
            step.Passed = _predicateRunner.LoopUntilTrue(() =>
            {
                data = _deviceService.GetData();
                return decimal.Parse(data["SamplePressure"]) <= .2M;
            }, MaxSamplePumpShutDownTimeout);

            dialog.Close();
            if (!step.Passed)
            {
                step.ErrorID = 219;
                step.Comment = "Sample pump should have shut off after blocking probe.";
            }
        }

        /// <summary>
        /// Writes the whole seconds left to the dialog every 250 ms. For maxTime 30 and 24.3 s
        /// elapsed, 30 - 24 = 6 is below 7, so it shows "6 better hurry!". At 23.9 s elapsed it
        /// shows "7".
        /// </summary>
        private void StartTimer(UpdatableDialogViewModel dialog, int maxTime)
        {
            _stopTimer = false;
            Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                while (!_stopTimer)
                {
                    // The elapsed time is truncated to whole seconds before the subtraction, so
                    // the count drops once per full second.
                    if (maxTime - (int) (sw.ElapsedMilliseconds / 1000) < 7)
                    {
                        dialog.MessageBottom = $"{maxTime - (int) (sw.ElapsedMilliseconds / 1000)} better hurry!";
                    }
                    else
                    {
                        dialog.MessageBottom = $"{maxTime - (int) (sw.ElapsedMilliseconds / 1000)}";
                    }

                    await Task.Delay(250);
                }
            });
        }

        /// <summary>
        /// Fires glow plug 1, waits 500 ms and reads the battery voltage under load. The step
        /// passes only for 6 to 8 volts inclusive. For example, 5.8 fails with ErrorID 220, 8.3
        /// fails with ErrorID 221, and 7.1 passes.
        /// </summary>
        private void CheckGlowPlug1()
        {
            Status = "Checking Battery Voltage";
            var step = new ProcessStep(SelfCheck21Steps.GlowPlug1, false);
            AddStep(step);
            step.Information = "Igniting glow plug 1";
            Task.Delay(500).Wait();
            _deviceService.IgniteGlowPlug1(2);
            Task.Delay(500).Wait();
            // The voltage key comes from PropertySelector.GetPropertyName with the device's serial
            // number. A missing key or unparsable value throws out of this method to RunSelfCheck,
            // which logs it, and the step is left as it was when the exception was thrown.
            double volt = double.Parse(_deviceService.GetData()[PropertySelector.GetPropertyName(_device.SerialNumber, PropertySelector.BatteryVoltage)]);
            step.Information = "Checking battery";
            Task.Delay(500).Wait();
            if (volt < 6)
            {
                step.ErrorID = 220;
                step.Information = $"ERROR: Battery voltage too low when igniting glow plug 1.  The battery may need charging or may need replacement.";
                step.Passed = false;
            }

            // A null ErrorID means the low-voltage branch did not fire, so the progress text moves
            // on to the glow plug check.
            if (step.ErrorID == null)
            {
                step.Information = "Checking glow plug";
            }

            Task.Delay(250).Wait();
            // The low and high branches cannot both fire, because one value cannot be both below 6
            // and above 8.
            if (volt > 8)
            {
                step.ErrorID = 221;
                step.Information = $"ERROR: Battery voltage too high when igniting glow plug 1.  The glow plug may need replacement.";
                step.Passed = false;
            }

            Task.Delay(250).Wait();
            // Passed is set to true only when neither branch set an ErrorID.
            if (step.ErrorID == null)
            {
                step.Information = $"Glow plug 1 check passed";
                step.Passed = true;
            }
        }

        /// <summary>
        /// Same sequence as CheckGlowPlug1 for glow plug 2, with the same 6 to 8 volt window and
        /// ErrorIDs 222 (too low) and 223 (too high).
        /// </summary>
        private void CheckGlowPlug2()
        {
            Status = "Checking Battery Voltage";
            var step = new ProcessStep(SelfCheck21Steps.GlowPlug2, false);
            AddStep(step);
            step.Information = "Igniting glow plug 2";
            Task.Delay(500).Wait();
            _deviceService.IgniteGlowPlug2(2);
            Task.Delay(500).Wait();
            double volt = double.Parse(_deviceService.GetData()[PropertySelector.GetPropertyName(_device.SerialNumber, PropertySelector.BatteryVoltage)]);
            step.Information = "Checking battery";
            Task.Delay(500).Wait();
            if (volt < 6)
            {
                step.ErrorID = 222;
                step.Information = $"ERROR: Battery voltage too low when igniting glow plug 2.  The battery may need charging or may need replacement.";
                step.Passed = false;
            }

            if (step.ErrorID == null)
            {
                step.Information = "Checking glow plug";
            }

            Task.Delay(250).Wait();
            if (volt > 8)
            {
                step.ErrorID = 223;
                step.Information = $"ERROR: Battery voltage too high when igniting glow plug 2.  The glow plug may need replacement.";
                step.Passed = false;
            }

            Task.Delay(250).Wait();
            if (step.ErrorID == null)
            {
                step.Information = $"Glow plug 2 check passed";
                step.Passed = true;
            }
        }

        /// <summary>
        /// A three-dialog battery and charger test. First the resting voltage must reach 7 to 9
        /// volts. Then it must rise by more than 0.03 V when the charger is connected, and fall by
        /// more than 0.03 V again when the charger is removed. Each dialog's OK handler runs on a
        /// background task and releases this thread through the shared monitor.
        /// </summary>
        private void CheckBatteryVoltage()
        {
            _loggingService.Info("Check Battery start");
            Status = "Checking Battery Voltage";
            var step = new ProcessStep(SelfCheck21Steps.BatteryVoltage, false);
            AddStep(step);
            // Stops the device again before the resting voltage is read.
            _device.Stop();
            object syncObject = new object();
            bool theWaitIsOver = false;
            // Shared with the charger dialogs' tasks. Once a check clears it, the last dialog
            // skips its own reading and records the failure.
            bool stepPassed = true;
            try
            {
                var unplugDialog = new UpdatableDialogViewModel();
                unplugDialog.SetButtons("OK", null, true, false);
                unplugDialog.Title = "Action Required";
                unplugDialog.MessageTop = "Make sure the phx21 is disconnected from a charger then press OK";
                // The handler closes the dialog, waits 500 ms and then releases the waiting
                // thread. That pause gives the dialog time to go away before the voltage is read.
                unplugDialog.PositiveCommand = new DelegateCommand(() =>
                {
                    Task.Run(() =>
                    {
                        unplugDialog.Close();
                        _loggingService.Info("Check Battery dialog1 close");
                        Task.Delay(500).Wait();
                        lock (syncObject)
                        {
                            theWaitIsOver = true;
                            Monitor.PulseAll(syncObject);
                        }
                    });
                });

                extendedPageDialogService.ShowUpdatableDialog(unplugDialog);
                _loggingService.Info("Check Battery dialog1 show");

                // Blocks until the OK handler sets the flag. The timed wait rechecks the flag
                // every 500 ms in case no pulse arrives.
                lock (syncObject)
                {
                    while (!theWaitIsOver)
                    {
                        Monitor.Wait(syncObject, 500);
                    }
                }

                // This first read uses PropertySelector.BatteryVoltage directly as the key, while
                // the charger dialogs use the serial-specific name from GetPropertyName.
                var data = _deviceService.GetData();
                float voltage = float.Parse(data[PropertySelector.BatteryVoltage]);
                // Polls until the resting voltage is in the 7 to 9 volt range inclusive, for
                // example 6.8 keeps polling and 7.4 stops it. The last value read stays in voltage
                // and data for the failure text and for the charger comparison.
                stepPassed = _predicateRunner.LoopUntilTrue(() =>
                {
                    data = _deviceService.GetData();
                    voltage = float.Parse(data[PropertySelector.BatteryVoltage]);
                    return voltage <= 9 && voltage >= 7;
                }, MaxStepTimeout);
                // A resting voltage outside the range fails the step with ErrorID 224, and the
                // method returns before either charger dialog is shown.
                if (!stepPassed)
                {
                    _loggingService.Info("Check Battery step failed 1");
                    step.Passed = stepPassed;
                    step.ErrorID = 224;
                    step.Comment = $"Battery voltage currently at {voltage:F1}v. Must be between 7v and 9v";
                    step.Information = $"Battery voltage currently at {voltage:F1}v. Must be between 7v and 9v";
                    return;
                }

                var chargerDialog = new UpdatableDialogViewModel();
                chargerDialog.SetButtons("OK", null, true, false);
                chargerDialog.Title = "Action Required";
                chargerDialog.MessageTop = "Connect a charger to the phx21 then press OK";
                theWaitIsOver = false;
                // Written by the charger dialog's task and read by the unplug dialog's task as the
                // reference reading for the drop check.
                decimal connectedBatteryVolt = 0;
                chargerDialog.PositiveCommand = new DelegateCommand(() =>
                {
                    Task.Run(() =>
                    {
                        chargerDialog.Close();
                        _loggingService.Info("Check Battery dialog2 close");
                        Task.Delay(500).Wait();
                        try
                        {
                            var chargingData = _deviceService.GetData();
                            // The disconnected reading is taken from data, which holds the last
                            // sample read by the voltage loop, not from a new read.
                            decimal disconnectedBatteryVolt = decimal.Parse(data[PropertySelector.GetPropertyName(_deviceService.SerialNumber, PropertySelector.BatteryVoltage)]);
                            connectedBatteryVolt = decimal.Parse(chargingData[PropertySelector.GetPropertyName(_deviceService.SerialNumber, PropertySelector.BatteryVoltage)]);
                            // The charger must raise the voltage by more than 0.03 V. For example,
                            // 7.80 disconnected and 7.82 connected gives 7.83 >= 7.82, which fails
                            // with ErrorID 225, while 7.90 connected passes.
                            if (disconnectedBatteryVolt + .03M >= connectedBatteryVolt)
                            {
                                step.ErrorID = 225;
                                step.Comment = "There was no significant change in battery voltage.  Charger may need replacement.";
                                step.Information = "There was no significant change in battery voltage.  Charger may need replacement.";
                                stepPassed = false;
                            }
                        }
                        catch (Exception e)
                        {
                            // A reading that throws fails the step and still releases the waiting thread.
                            stepPassed = false;
                            _loggingService.Error(e);
                        }

                        lock (syncObject)
                        {
                            theWaitIsOver = true;
                            Monitor.PulseAll(syncObject);
                        }
                    });
                });

                extendedPageDialogService.ShowUpdatableDialog(chargerDialog);
                _loggingService.Info("Check Battery dialog 2 show");

                // The flag was reset before the charger dialog was shown, so this waits for that
                // dialog's handler and not the earlier one.
                lock (syncObject)
                {
                    while (!theWaitIsOver)
                    {
                        Monitor.Wait(syncObject, 500);
                    }
                }

                var unplugChargerDialog = new UpdatableDialogViewModel();
                unplugChargerDialog.SetButtons("OK", null, true, false);
                unplugChargerDialog.Title = "Action Required";
                unplugChargerDialog.MessageTop = "Disconnect the charger from the phx21 then press OK";
                theWaitIsOver = false;
                unplugChargerDialog.PositiveCommand = new DelegateCommand(() =>
                {
                    Task.Run(() =>
                    {
                        unplugChargerDialog.Close();
                        _loggingService.Info("Check Battery dialog3 close");
                        // If the charger check already failed, the drop check is skipped. The
                        // failure is recorded and this thread is released at once.
                        if (!stepPassed)
                        {
                            _loggingService.Info("Check Battery dialog2 failed");
                            step.Passed = stepPassed;
                            lock (syncObject)
                            {
                                theWaitIsOver = true;
                                Monitor.PulseAll(syncObject);
                            }
                            return;
                        }

                        Task.Delay(500).Wait();
                        try
                        {
                            // The voltage must fall back by more than 0.03 V below the connected
                            // reading. With 7.90 connected, a reading of 7.85 passes because 7.88
                            // < 7.90, and a reading of 7.88 fails because 7.91 >= 7.90.
                            if (decimal.Parse(_deviceService.GetData()[PropertySelector.GetPropertyName(_deviceService.SerialNumber, PropertySelector.BatteryVoltage)]) + .03M >= connectedBatteryVolt)
                            {
                                step.ErrorID = 225;
                                step.Comment = "There was no significant change in battery voltage.  Charger may need replacement.";
                                step.Information = "There was no significant change in battery voltage.  Charger may need replacement.";
                                stepPassed = false;
                            }
                        }
                        catch (Exception e)
                        {
                            stepPassed = false;
                            _loggingService.Error(e);
                        }

                        lock (syncObject)
                        {
                            theWaitIsOver = true;
                            Monitor.PulseAll(syncObject);
                        }
                    });
                });

                extendedPageDialogService.ShowUpdatableDialog(unplugChargerDialog);
                _loggingService.Info("Check Battery dialog3 show");

                lock (syncObject)
                {
                    while (!theWaitIsOver)
                    {
                        Monitor.Wait(syncObject, 500);
                    }
                }

                // Records the combined result of the charger rise and drop checks after the last
                // dialog is done.
                step.Passed = stepPassed;
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            // Written after the try block, so the device log gets a finish line even when a step
            // throws.
            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        /// <summary>
        /// Polls the high-pressure hydrogen reading until it reaches at least 1000. For example, a
        /// reading that stays at 850 fails with ErrorID 226 and the comment "H2 level currently at
        /// 850.0. Must be at least 1000".
        /// </summary>
        private void CheckHydrogenLevel()
        {
            Status = "Checking Hydrogen Level";
            ProcessStep step = new ProcessStep(SelfCheck21Steps.HydrogenLevel, false);
            AddStep(step);
            try
            {
                var result = _deviceService.GetData();
                // The property name is looked up with the fixed model string "phx21", not the
                // device's serial number as the glow plug and charger checks do.
                float h2 = float.Parse(result[PropertySelector.GetPropertyName("phx21", PropertySelector.HPH2)]);
                step.Passed = _predicateRunner.LoopUntilTrue(() =>
                {
                    result = _deviceService.GetData();
                    h2 = float.Parse(result[PropertySelector.GetPropertyName("phx21", PropertySelector.HPH2)]);
                    return h2 >= 1000;
                }, MaxStepTimeout);
                if (!step.Passed)
                {
                    step.ErrorID = 226;
                    step.Comment = $"H2 level currently at {h2:F1}. Must be at least 1000";
                }
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        /// <summary>
        /// Sends the pump-on command, then polls until the device reports the pump on. Failure
        /// records ErrorID 227.
        /// </summary>
        private void TurnOnPump()
        {
            Status = "Turning on pump";
            ProcessStep step = new ProcessStep(SelfCheck21Steps.TurnOnPump, false);
            AddStep(step);
            try
            {
                _deviceService.TurnOnPump();
                step.Passed = _predicateRunner.LoopUntilTrue(() =>
                {
                    var data = _deviceService.GetData();
                    // A reading without the IsPumpAOn key counts as not on. The value must equal
                    // bool.TrueString, "True", exactly.
                    return data.ContainsKey("IsPumpAOn") && data["IsPumpAOn"] == bool.TrueString;
                }, MaxStepTimeout);
                if (!step.Passed)
                {
                    step.ErrorID = 227;
                    step.Comment = "Could not verify pump is on";
                }
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        /// <summary>
        /// Polls the pump power level until it is below 85 percent. A reading of exactly 85 keeps
        /// polling, and a timeout records ErrorID 228 with the last reading in the comment.
        /// </summary>
        private void CheckPpl()
        {
            Status = "Checking Pump Power Level";
            ProcessStep step = new ProcessStep(SelfCheck21Steps.Ppl, false);
            AddStep(step);
            try
            {
                var result = _deviceService.GetData();
                double ppl = double.Parse(result[PropertySelector.PumpPower]);
                step.Passed = _predicateRunner.LoopUntilTrue(() =>
                {
                    result = _deviceService.GetData();
                    ppl = float.Parse(result[PropertySelector.PumpPower]);
                    // Each reading inside the loop is parsed as float and stored in the double
                    // used by the comparison and the comment.
                    return ppl < 85;
                }, MaxStepTimeout);
                if (!step.Passed)
                {
                    step.ErrorID = 228;
                    step.Comment = $"Pump Power Level currently at {ppl}%.  Should be lower than 85%";
                }
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        /// <summary>
        /// Opens solenoid A, polls the low-pressure hydrogen reading until it is between 5.5 and
        /// 5.7 inclusive, then closes the solenoid. For example, 5.6 passes, and 5.8 at timeout
        /// fails with ErrorID 229.
        /// </summary>
        private void CheckLPH2()
        {
            Status = "Checking LPH2";
            ProcessStep step = new ProcessStep(SelfCheck21Steps.Lph2, false);
            AddStep(step);
            _deviceService.SetSolenoidAOn();
            try
            {
                var data = _deviceService.GetData();
                double lph2 = double.Parse(data[PropertySelector.GetPropertyName("phx21", PropertySelector.LPH2)]);
                step.Passed = _predicateRunner.LoopUntilTrue(() =>
                {
                    data = _deviceService.GetData();
                    lph2 = float.Parse(data[PropertySelector.GetPropertyName("phx21", PropertySelector.LPH2)]);
                    return lph2 >= 5.5 && lph2 <= 5.7;
                }, MaxStepTimeout);
                if (!step.Passed)
                {
                    step.ErrorID = 229;
                    step.Comment = $"LPH2 currently at {lph2:F1}. Should be between 5.5 and 5.7";
                }
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            // Placed after the try/catch, which does not rethrow, so the solenoid is turned off
            // even when a reading throws.
            _deviceService.SetSolenoidAOff();

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        /// <summary>
        /// Waits for the device to report the pump off within MaxPumpShutDownTimeout after the user
        /// blocks the probe. A failure here sets no ErrorID or Comment on the step.
        /// </summary>
        private void CheckPumpShutDown()
        {
            Status = "Pump Shutdown. Please block the probe.";
            
            ProcessStep step = new ProcessStep(SelfCheck21Steps.PumpShutdown, false);
            AddStep(step);
            _loggingService.Info($"Starting pump shutdown test for {Name}");
            try
            {
                step.Passed = _predicateRunner.LoopUntilTrue(() =>
                {
                    var data = _deviceService.GetData();
                    // Mirrors the pump-on check: the key must be present and equal
                    // bool.FalseString, "False".
                    return data.ContainsKey("IsPumpAOn") && data["IsPumpAOn"] == bool.FalseString;
                }, MaxPumpShutDownTimeout);
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }
            finally
            {
                // Set in finally so that SamplePumpShutdownComplete is raised even when a reading
                // throws during the wait.
                SamplePumpShutdownComplete = true;
            }

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
            _loggingService.Info($"Finished pump shutdown test for {Name}, {(step.Passed ? "Passed" : "Failed")}");
        }

        /// <summary>
        /// Makes up to three ignition attempts, switching glow plugs each time. Each attempt waits
        /// 4000 ms, starts the device and waits for IsRunning with a timeout argument of 30000. The
        /// loop ends after the first attempt that succeeds.
        /// </summary>
        private void Ignite()
        {
            Status = "Igniting";
            ProcessStep step = new ProcessStep(SelfCheckSteps.Ignite, false);
            AddStep(step);
            // Starts at true and is flipped before the first start, so the attempts go false,
            // true, false. The final message maps true to glow plug B and false to glow plug A.
            bool isBPlugCheckOne = true;
            int tries = 0;
            const int MaxTries = 3;
            try
            {
                while (tries < MaxTries && step.Passed == false)
                {
                    isBPlugCheckOne = !isBPlugCheckOne;
                    Task.Delay(4000).Wait();
                    _deviceService.Start(isBPlugCheckOne);
                    step.Passed = _predicateRunner.LoopUntilTrue(() => { return _device.IsRunning; }, 30000);
                    if (!step.Passed)
                    {
                        step.ErrorID = 230;
                        // The ", trying again" suffix is added only while tries is 0 or 1, so the
                        // third failure reports just "failed to ignite".
                        step.Information = $"{_deviceService.SerialNumber} failed to ignite" + (tries < MaxTries-1 ? ", trying again" : "");
                        step.Comment = $"{_deviceService.SerialNumber} failed to ignite";
                    }

                    tries++;
                }
            }
            catch (Exception e)
            {
                _deviceService.WriteToPhxLog($"Error on step {step.Name}: {e.Message}");
                _loggingService.Error(e);
            }

            // On success the ErrorID and Comment from an earlier failed attempt remain on the
            // step. Only Information is overwritten, with the glow plug that lit.
            if (step.Passed)
            {
                step.Information = "Ignited with GlowPlug " + (isBPlugCheckOne ? "B" : "A");
            }

            _deviceService.WriteToPhxLog($"Finished step {step.Name}: passed = {step.Passed}, comment = {step.Comment}");
        }

        #region INPC

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the main thread through BeginInvoke, so worker-thread setters
        /// do not call handlers directly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The event is raised later, so handlers read the property's value at that time, not
            // the value that triggered the notification.
            mainThreadInvoker.BeginInvoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        #endregion //INPC

        /// <summary>
        /// Can be called from any thread. It takes effect at the next cancellation check in
        /// RunSelfCheck, or in the probe check's wait on its dialog.
        /// </summary>
        public void Cancel()
        {
            _isCancelled = true;
        }
    }
}

/*
 * Drains H2 from a device in a fixed sequence run on a thread-pool task: stop the device, open
 * both solenoids, poll the H2 reading until it drops below 100, hold ten more minutes, then close
 * the solenoids. H2Progress reports the run as a fraction from 0 to 1. The poll fills 0 to 0.75
 * and the timed hold fills 0.75 to 1, and each change raises H2ProgressChanged. Cancel sets a flag
 * that the step loop and the H2 poll read, and it closes the valves at once. When the run task
 * ends, Status is set to "Done" and StatusChanged fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Services;

namespace Phx42.Processes
{
    public class Ship21Process : INotifyPropertyChanged
    {
        private readonly IPhxDeviceService phxDeviceService;
        private readonly IPredicateRunner predicateRunner;
        private readonly IDelayService delayService;
        private readonly ILoggingService loggingService;

        private string status;
        /// <summary>
        /// Set by Cancel, possibly from a thread other than the one running the steps. It is never
        /// reset, so a later Start on a canceled instance stops at its first step check.
        /// </summary>
        private bool isCanceled = false;
        private bool storeToggle = false;

        private static bool isCanceling = false;
        private bool h2Drained = false;
        private double h2Progress = 0.0;

        private bool isInternationalShipping = false;
        private bool isStartReady = false;

        public bool IsStartReady
        {
            get { return isStartReady; }
            // Raises PropertyChanged with the name "IsStartReady" on every set, even when the
            // value is unchanged.
            protected set
            {
                isStartReady = value;
                OnPropertyChanged("IsStartReady");
            }
        }

        public event EventHandler BatteryProgressChanged;
        public event EventHandler H2ProgressChanged;
        public event EventHandler StatusChanged;

        public double H2Progress
        {
            get { return this.h2Progress; }
            protected set
            {
                // The equality test uses the unclamped value. Setting 100 while progress already
                // sits at 1.0 still passes, stores 1.0 after clamping and fires the event again.
                if (this.h2Progress == value)
                    return;

                this.h2Progress = value;

                // Values are clamped into 0..1, so a reading above 1800, which gives a negative
                // fraction, is stored as 0.
                if (this.h2Progress < 0.0)
                    this.h2Progress = 0.0;
                if (this.h2Progress > 1.0)
                    this.h2Progress = 1.0;

                this.OnH2ProgressChanged();
            }
        }
        public string Status
        {
            get { return this.status; }
            protected set
            {
                // There is no equality check here, so every assignment, including a repeated
                // "Done", raises StatusChanged.
                this.status = value;
                OnStatusChanged();
            }
        }
        public Ship21Process(IPhxDeviceService phxDeviceService, IPredicateRunner predicateRunner, IDelayService delayService, ILoggingService loggingService)
        {
            this.phxDeviceService = phxDeviceService;
            this.predicateRunner = predicateRunner;
            this.delayService = delayService;
            this.loggingService = loggingService;
            // Raises PropertyChanged during construction, before any handler can be attached.
            this.IsStartReady = true;
        }
        public async Task Start(bool storeToggle)
        {
            this.loggingService.Info("Starting Ship Process");
            this.storeToggle = storeToggle;
            // The steps run in list order. The device is stopped before the valves open, and the
            // valves close only after the ten-minute hold.
            List<Action> h2Steps = new List<Action>()
            {
                this.Flameout,
                this.TurnOnSolenoid,
                this.WaitForH2ToBeLessThan100,
                this.Wait10Minutes,
                this.TurnOffSolenoid
            };
            // The blocking steps run on a thread-pool thread, so the awaiting caller is not held.
            // NextStatus runs once inside the task after all steps, and again after the await,
            // including after a cancel.
            await Task.Run(() =>
                                {
                                    foreach (Action action in h2Steps)
                                    {
                                        this.loggingService.Info("Starting step: " + action.Method.Name);
                                        // Cancellation is checked only between steps here. Of the
                                        // steps, only the H2 wait checks it while running. The
                                        // valves are closed again, as a step running when Cancel
                                        // closed them may have opened them after it.
                                        if (this.isCanceled)
                                        {
                                            this.TurnOffSolenoid();
                                            return;
                                        }
                                        action();
                                    }
                                    this.h2Drained = true;
                                    this.NextStatus();
                                });
            this.NextStatus();
        }
        public Task Start()
        {
            return this.Start(false);
        }
        public void NextStatus()
        {
            this.Status = "Done";
        }
        public void Flameout()
        {
            // Stops the device, then blocks the step thread for 3 seconds before the next step.
            phxDeviceService.Stop();
            Task.Delay(3000).Wait();
        }
        public virtual void TurnOnSolenoid()
        {
            this.phxDeviceService.SetSolenoidAOn();
            this.phxDeviceService.SetSolenoidBOn();
        }
        public virtual void WaitForH2ToBeLessThan100()
        {
            // Starts as NaN, so the final log line shows NaN if no reading was ever parsed.
            double h2Value = double.NaN;
            Stopwatch watch = new Stopwatch();
            watch.Start();
            this.predicateRunner.LoopUntilTrue(() =>
                                               {
                                                   try
                                                   {
                                                       if (this.isCanceled)
                                                           return true;
                                                       // Every 9 seconds of polling, both solenoids are
                                                       // commanded on again and the watch restarts, so the
                                                       // open command is resent for as long as the wait
                                                       // lasts.
                                                       if (watch.Elapsed.TotalSeconds > 9.0)
                                                       {
                                                           this.loggingService.Info("Turning on solenoids again");
                                                           this.phxDeviceService.SetSolenoidAOn();
                                                           this.phxDeviceService.SetSolenoidBOn();
                                                           watch.Restart();
                                                       }
                                                       Dictionary<string, string> data = this.phxDeviceService.GetData();
                                                       // The reading is looked up under a key built from
                                                       // the device serial number. A missing key or
                                                       // unparsable text throws and lands in the catch
                                                       // below.
                                                       h2Value = Double.Parse(data[PropertySelector.GetPropertyName(phxDeviceService.SerialNumber, PropertySelector.HPH2)]);

                                                       // Maps the reading linearly onto 0 to 0.75: 1800
                                                       // gives 0, 950 gives 0.375 and 100 gives 0.75, while
                                                       // readings above 1800 clamp to 0.
                                                       this.H2Progress = ((1800.0 - h2Value) / 1700.0) * 0.75;
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       this.loggingService.Error("Error waiting for H2 to be < 100", e);
                                                       // On an error the last parsed value decides the
                                                       // loop. Before any successful read that value is
                                                       // NaN, so an early failure does not end the wait.
                                                       return h2Value < 100;
                                                   }
                                                   return h2Value < 100;
                                               },
                                               8 * 3600000); // 8 hours timeout
            watch.Stop();
            this.loggingService.Info($"H2 less than 100: {h2Value}");
        }

        /// <summary>
        /// Fills the last quarter of progress over a 600000 ms delay with 1000 ms ticks, and it
        /// does not check the cancel flag.
        /// </summary>
        public virtual void Wait10Minutes()
        {
            int count = 0;
            this.delayService.DelayTick(10 * 60000,
                                        1000,
                                        () =>
                                        {
                                            // Each callback adds 1000 ms to count, so after 300
                                            // callbacks progress is 0.75 + 0.5 × 0.25 = 0.875, and
                                            // after 600 callbacks it is 1.0.
                                            count += 1000;
                                            H2Progress = 0.75 + ((count / (10.0 * 60000)) * 0.25);
                                        },
                                        null);
            // The setter clamps 100 to 1.0, so progress ends at full however many ticks ran.
            H2Progress = 100;
        }

        /// <summary>
        /// Cancel and the step loop's cancel branch also call this, so it can run more than once in
        /// a single run.
        /// </summary>
        public virtual void TurnOffSolenoid()
        {
            this.phxDeviceService.SetSolenoidAOff();
            this.phxDeviceService.SetSolenoidBOff();
        }
        protected virtual void OnStatusChanged()
        {
            this.StatusChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Does not wait for the running task. A Flameout or Wait10Minutes already in progress runs
        /// to its end before the loop sees the flag.
        /// </summary>
        public void Cancel()
        {
            this.loggingService.Info("Cancelling Ship Process");
            this.isCanceled = true;
            // The valves are closed at once, and again when the step loop next checks the flag.
            this.TurnOffSolenoid();
        }

        protected virtual void OnH2ProgressChanged()
        {
            this.H2ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed, while
        /// IsStartReady passes its name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

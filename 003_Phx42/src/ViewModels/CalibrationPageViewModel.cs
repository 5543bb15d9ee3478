/*
 * Runs a calibration session for a connected device. The user picks a full, span-only or zero-only
 * calibration, and the matching range of stored calibration entries is wiped on a background
 * thread. Each Generate press then counts down the unit's configured delay before the device
 * records a calibration point at the entered ppm. OnNavigatedTo supplies the device, loads
 * per-serial unit settings and blocks Start when the device reports it is not ignited. The
 * generate task and Device_CommandError share currentCancelToken, so a USB lock error cancels the
 * countdown. After each delete or generate, RefreshCalibrations reloads the table sorted by ppm.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Phx42.Commands;
using Phx42.Models;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels
{
    public class CalibrationPageViewModel : BaseViewModel
    {
        private readonly INavigationService navigationService;
        private readonly IDelayService delayService;
        private readonly IUnitSettingsRepository unitSettingsRepository;
        private readonly IPageDialogService dialogService;
        private readonly ILoggingService loggingService;
        private readonly IEWService ewService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        /// <summary>
        /// Table as last read from the device, sorted ascending by ppm; WriteUnitSettingsHighCal
        /// reads it, so a RefreshCalibrations must have run before that call.
        /// </summary>
        private PpmCalibrationInfo[] calibrations;
        /// <summary>
        /// Set only in OnNavigatedTo from the "device" navigation parameter; every command
        /// dereferences it, so they assume the page was reached with that parameter.
        /// </summary>
        private IPhxDeviceService device;
        private bool canGenerate;
        private int timer;
        private bool timerShown;
        private bool canStart;
        private bool canDone;
        /// <summary>
        /// A fresh token is made for each Generate press so an earlier cancellation does not carry
        /// over; it is null until the first press, which is why the error handler uses ?.
        /// </summary>
        private DelayCancellationToken currentCancelToken;
        /// <summary>
        /// Null when the repository lookup throws; for a device that is not the 42 variant it is a
        /// default object with a 12 second delay.
        /// </summary>
        private UnitSettings unitSettings;
        private string startText;
        private bool startEnabled;

        /// <summary>
        /// Null when the device is not the 42 variant; this null check gates every 42-only step:
        /// drift info, the CommandError subscription and the high calibration rewrite.
        /// </summary>
        private IPhx42DeviceService phx42Device => device as IPhx42DeviceService;
        public string PhxSerial
        {
            get => phxSerial;
            protected set => SetProperty(ref phxSerial, value);
        }

        public bool StartEnabled
        {
            get => startEnabled;
            protected set => SetProperty(ref startEnabled, value);
        }

        public string StartText
        {
            get => startText;
            protected set => SetProperty(ref startText, value);
        }

        public bool CanStart
        {
            get => canStart;
            protected set
            {
                SetProperty(ref canStart, value);
                // CanStart42 is computed from CanStart, so bindings must be told it changed too.
                RaisePropertyChanged("CanStart42");
            }
        }

        public bool CanStart42 => CanStart && IsPhx42;

        public bool CanDone
        {
            get => canDone;
            protected set => SetProperty(ref canDone, value);
        }

        public PpmCalibrationInfo[] Calibrations
        {
            get => calibrations;
            protected set => SetProperty(ref calibrations, value);
        }

        /// <summary>
        /// Computed from the device, so OnNavigatedTo raises its change by hand once the device is
        /// known.
        /// </summary>
        public bool IsPhx42 => phx42Device != null;

        public float Ppm
        {
            get => ppm;
            set => SetProperty(ref ppm, value);
        }

        public bool CanGenerate
        {
            get => canGenerate;
            protected set => SetProperty(ref canGenerate, value);
        }

        public int Timer
        {
            get => timer;
            set
            {
                SetProperty(ref timer, value);
                // GenerateText is computed from Timer and TimerShown, so both setters raise it.
                RaisePropertyChanged("GenerateText");
            }
        }

        public bool TimerShown
        {
            get => timerShown;
            set
            {
                SetProperty(ref timerShown, value);
                RaisePropertyChanged("GenerateText");
            }
        }

        /// <summary>
        /// While the countdown runs the button shows the remaining seconds, for example 12, then 11
        /// and so on when DelayBeforeCal is 12; otherwise it shows the generate label.
        /// </summary>
        public string GenerateText => timerShown ? Timer.ToString() : AppResources.Generate;
        public bool PpmEnabled
        {
            get => ppmEnabled;
            protected set => SetProperty(ref ppmEnabled, value);
        }

        public AsyncCommand StartCommand { get; protected set; }
        public AsyncCommand GenerateCommand { get; protected set; }
        public DelegateCommand DoneCommand { get; protected set; }
        public AsyncCommand StartCalSpansCommand { get; protected set; }
        public AsyncCommand StartZeroCommand { get; protected set; }

        /// <summary>
        /// Chooses which range of entries PrepareForGenerate deletes.
        /// </summary>
        enum CalType
        {
            All,
            Spans,
            Zero
        }

        private CalType calType;
        private bool ppmEnabled;
        private float ppm;
        private string phxSerial;

        public CalibrationPageViewModel(INavigationService navigationService,
            IDelayService delayService,
            IUnitSettingsRepository unitSettingsRepository,
            IPageDialogService dialogService,
            ILoggingService loggingService,
            IEWService ewService,
            IMainThreadInvoker mainThreadInvoker)
        {
            this.navigationService = navigationService;
            this.delayService = delayService;
            this.unitSettingsRepository = unitSettingsRepository;
            this.dialogService = dialogService;
            this.loggingService = loggingService;
            this.ewService = ewService;
            this.mainThreadInvoker = mainThreadInvoker;

            StartCommand = new AsyncCommand(ExecuteStartCommand);
            GenerateCommand = new AsyncCommand(ExecuteGenerateCommand);
            DoneCommand = new DelegateCommand(ExecuteDoneCommand);
            StartCalSpansCommand = new AsyncCommand(ExecuteStartCalSpansCommand);
            StartZeroCommand = new AsyncCommand(ExecuteStartZeroCommand);
            // Initial state: only Start is available; Generate and Done open up after
            // PrepareForGenerate succeeds.
            CanStart = true;
            CanDone = false;
            CanGenerate = false;
            StartEnabled = true;
            StartText = AppResources.Calibrate;
        }

        /// <summary>
        /// Zero calibration locks the ppm field at 0. If the user declines the confirmation,
        /// nothing changes.
        /// </summary>
        private async Task ExecuteStartZeroCommand()
        {
            if (!await dialogService.DisplayAlertAsync(AppResources.Calibrate, AppResources.StartCalZeroMessage,
                AppResources.OK, AppResources.Cancel)) return;

            calType = CalType.Zero;
            PpmEnabled = false;
            Ppm = 0;
            await PrepareForGenerate();
        }

        /// <summary>
        /// Span calibration starts the editable ppm field at 100 and keeps the existing zero entry.
        /// </summary>
        private async Task ExecuteStartCalSpansCommand()
        {
            if (!await dialogService.DisplayAlertAsync(AppResources.Calibrate, AppResources.StartCalSpansMessage,
                AppResources.OK,
                AppResources.Cancel)) return;

            calType = CalType.Spans;
            PpmEnabled = true;
            Ppm = 100;
            await PrepareForGenerate();
        }

        /// <summary>
        /// Full calibration starts the editable ppm field at 0 and wipes the whole table first.
        /// </summary>
        private async Task ExecuteStartCommand()
        {
            if (!await dialogService.DisplayAlertAsync(AppResources.Calibrate, AppResources.StartCalibrationMessage,
                AppResources.OK,
                AppResources.Cancel)) return;

            calType = CalType.All;
            PpmEnabled = true;
            Ppm = 0;
            await PrepareForGenerate();
        }

        private void ExecuteDoneCommand()
        {
            // Detaches the handler attached in OnNavigatedTo; it is attached again only on the
            // next navigation to this page.
            if (phx42Device != null) phx42Device.CommandError -= Device_CommandError;
            CanStart = true;
            CanDone = false;
            CanGenerate = false;
            StartEnabled = true;
            StartText = AppResources.Calibrate;
        }

        /// <summary>
        /// Disables Generate at once so it cannot be pressed twice. The blocking countdown and
        /// device calls run on a separate task, and ConfigureAwait(true) resumes on the caller's
        /// context afterwards.
        /// </summary>
        private async Task ExecuteGenerateCommand()
        {
            CanGenerate = false;
            currentCancelToken = new DelayCancellationToken();
            var genTask = new Task(() =>
                {
                    DriftInfo driftInfo = null;
                    try
                    {
                        if (phx42Device != null)
                        {
                            driftInfo = phx42Device.GetDriftInfo();
                            // Drift adjustment is switched off while the point is generated and
                            // the saved AdjZ/AdjA values are put back afterwards with zCal 0, on
                            // the cancel, the success and the failure path.
                            phx42Device.SetDriftInfo(false, false);
                        }

                        
                        loggingService.Info("Waiting to generate calibration");
                        // The delay is given in seconds and passed as a total of DelayBeforeCal *
                        // 1000 ms with 1000 ms steps; each step's callback decrements Timer, so
                        // with 12 the display starts at 12.
                        Timer = unitSettings.DelayBeforeCal;
                        TimerShown = true;
                        delayService.DelayTick(unitSettings.DelayBeforeCal * 1000, 1000, () => { Timer--; },
                            currentCancelToken);
                        // Cancel path: clears every calibration, rewrites the stored high
                        // calibration and resets the page to its initial state. It returns early,
                        // so it must hide the countdown and refresh the table itself instead of
                        // relying on the steps at the end.
                        if (currentCancelToken.IsCancelled)
                        {
                            loggingService.Info("Generate calibration cancelled");
                            device.DeleteCalibrations();
                            WriteUnitSettingsHighCal();
                            CanStart = true;
                            CanGenerate = false;
                            CanDone = false;
                            StartEnabled = true;
                            StartText = AppResources.Calibrate;
                            TimerShown = false;
                            RefreshCalibrations();
                            if (phx42Device != null)
                            {
                                phx42Device.SetDriftInfo(driftInfo.AdjZ, driftInfo.AdjA, zCal:0);
                            }
                            return;
                        }

                        loggingService.Info("Generating calibration");
                        // Records a point at the ppm currently in the field, which is 0 for a zero
                        // calibration.
                        device.GenerateCalibration(Ppm);
                        loggingService.Info("Calibration generated");
                        delayService.Delay(200);
                        loggingService.Info("Setting drift info");
                        if (phx42Device != null)
                        {
                            phx42Device.SetDriftInfo(driftInfo.AdjZ, driftInfo.AdjA, zCal: 0);
                        }
                        loggingService.Info("Drift info set");

                        // The point is already generated here, so failures while reading the table
                        // back or parsing timestamps are only logged and not reported as a failed
                        // generation.
                        try
                        {
                            loggingService.Info("Getting all calibrations");
                            var calibrations = device.GetAllCalibrations();
                            loggingService.Info("All calibrations retrieved");
                            foreach (var cal in calibrations)
                            {
                                loggingService.Info(cal.ToString());
                            }
                            
                            // Null entries or null timestamps count as 1900-01-01, so any real
                            // timestamp wins over them. A timestamp not in the exact
                            // yyyy/MM/dd_HH:mm:ss form throws, and the inner catch then skips the
                            // upload.
                            var maxCalDateFromDevice =
                                calibrations.Max(p => p != null && p.Timestamp != null ? DateTime.ParseExact(p.Timestamp, "yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture) : new DateTime(1900, 1, 1));

                            // Not awaited: the generate task finishes without waiting for the
                            // upload, and the surrounding catch does not see exceptions raised
                            // inside it.
                            Task.Run(() =>
                            {
                                // upload to ewservice not on main thread
                                loggingService.Info("Updating last cal date in EW");
                                ewService.UpdateLastCalDate(device.SerialNumber, maxCalDateFromDevice);
                                loggingService.Info("Last cal date updated");
                            });
                        }
                        catch (Exception ex)
                        {
                            loggingService.Error(ex.Message);
                            loggingService.Error(ex.StackTrace);
                        }
                        

                    }
                    catch (Exception ex)
                    {
                        // This runs on a background task, so the alert is posted to the main
                        // thread and not awaited.
                        mainThreadInvoker.BeginInvoke(() => { dialogService.DisplayAlertAsync(AppResources.Error,"Generating calibration failed.  Please try again", AppResources.OK);});
                        loggingService.Error(ex.Message);
                        loggingService.Error(ex.StackTrace);
                        // driftInfo is non-null only when it was read before the failure, so saved
                        // values are restored only if they were captured.
                        if (driftInfo != null)
                        {
                            phx42Device.SetDriftInfo(driftInfo.AdjZ, driftInfo.AdjA, zCal: 0);
                        }
                    }

                    // Reached after success or after a caught failure, but not after cancellation.
                    // RefreshCalibrations may turn CanGenerate back off when the table holds 7 or
                    // more entries.
                    CanGenerate = true;
                    TimerShown = false;
                    RefreshCalibrations();
                }
            );
            genTask.Start();
            await genTask.ConfigureAwait(true);

        }

        /// <summary>
        /// On success Start stays disabled with the waiting text, and Generate and Done are
        /// enabled; Start is restored only by Done, by a cancelled generate or by the catch below.
        /// </summary>
        private async Task PrepareForGenerate()
        {
            StartText = "Please Wait...";
            StartEnabled = false;
            await Task.Run(() =>
            {

                try
                {
                    // Full wipes -1000000 to 50000000, zero removes only the 0 ppm entry, and
                    // spans removes 1 to 50000000 so that the zero entry survives.
                    if (calType == CalType.All)
                        device.DeleteCalEntryRange(-1000000, 50000000);
                    else if (calType == CalType.Zero)
                        device.DeleteCalEntryRange(0, 0);
                    else if (calType == CalType.Spans)
                        device.DeleteCalEntryRange(1, 50000000);
                    if (phx42Device != null)
                        WriteUnitSettingsHighCal();
                    CanGenerate = true;
                    CanDone = true;
                    // Waits 2 seconds before reading the table back.
                    delayService.Delay(2000);
                    RefreshCalibrations();
                }
                catch (Exception ex)
                {
                    mainThreadInvoker.BeginInvoke(() => { dialogService.DisplayAlertAsync(AppResources.Error, "Error clearing calibrations", AppResources.OK);});
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                    // On failure Start is restored so the user can try again; CanGenerate and
                    // CanDone keep their earlier values.
                    StartEnabled = true;
                    StartText = AppResources.Calibrate;
                }
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// With HighCalPpm 0, every factory-calibration entry is deleted by its ppm. With a nonzero
        /// HighCalPpm, the stored point is written back unless the table holds a newer entry at
        /// that ppm. For example, with HighCalPpm 500 and the 500 entry no later than HighCalDate,
        /// entries from 500 upward are deleted and the stored point is set at index 9. A later 500
        /// entry is left alone. Nothing happens when unitSettings is null.
        /// </summary>
        private void WriteUnitSettingsHighCal()
        {
            if (unitSettings != null && unitSettings.HighCalPpm == 0)
            {
                foreach (var cal in Calibrations.Where(c => c.IsFactoryCal))
                {
                    device.DeleteCalEntryRange(cal.Ppm, cal.Ppm, true);
                }
            }
            
            if (unitSettings != null && unitSettings.HighCalPpm != 0)
            {
                // All is true for an empty table, so a fully wiped table always gets the stored
                // high calibration written back.
                if (Calibrations.All(c => c.Ppm != unitSettings.HighCalPpm ||
                                          (c.Ppm == unitSettings.HighCalPpm && DateTime.ParseExact(c.Timestamp,
                                               "yyyy/MM/dd_HH:mm:ss",
                                               CultureInfo.InvariantCulture) <= unitSettings.HighCalDate)))
                {
                    device.DeleteCalEntryRange(unitSettings.HighCalPpm, 50000000, true);
                    device.SetCalibrationAtIndex(unitSettings.HighCalPpm, unitSettings.HighCalPa, 9,
                        unitSettings.HighCalDate.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture), true);
                }
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Without a "device" parameter the page keeps whatever device it had before.
            if (!parameters.ContainsKey("device")) return;
            device = parameters["device"] as IPhxDeviceService;
            PhxSerial = device.SerialNumber;
            if (phx42Device != null)
            {
                phx42Device.CommandError += Device_CommandError;
            }

            RaisePropertyChanged("CanStart42");
            RaisePropertyChanged("IsPhx42");
            try
            {
                // Lookup exceptions are swallowed, leaving unitSettings at its previous value,
                // which is null on the first visit.
                unitSettings = phx42Device != null ? unitSettingsRepository.GetBySerial(device.SerialNumber) : new UnitSettings() {DelayBeforeCal = 12};
            }
            catch (Exception)
            {
            }
            RefreshCalibrations();
            // The ignition flag arrives as a string and is parsed with bool.Parse, which accepts
            // only "True" or "False" in any case and throws on anything else.
            if (!bool.Parse(device.GetData()[PropertySelector.IsIgnited]))
            {
                StartEnabled = false;
                StartText = AppResources.Phx42NotIgnited;
            }
        }

        /// <summary>
        /// Only USB lock errors matter. Cancelling the token makes the generate task take its
        /// cancel branch once DelayTick returns.
        /// </summary>
        private void Device_CommandError(object sender, CommandErrorEventArgs e)
        {
            if (e.ErrorType != CommandErrorType.UsbLockError) return;
            currentCancelToken?.Cancel();
        }

        /// <summary>
        /// Logs each entry and replaces Calibrations with the entries sorted ascending by ppm.
        /// Seven or more entries disable Generate. On failure an alert is posted to the main
        /// thread, the error is logged and the previous table is kept.
        /// </summary>
        private void RefreshCalibrations()
        {
            try
            {
                var cals = device.GetAllCalibrations();
                foreach (var cal in cals)
                {
                    loggingService.Info(cal.ToString());
                }

                Calibrations = cals.ToArray().OrderBy(c => c.Ppm).ToArray();
                if (Calibrations.Length >= 7) CanGenerate = false;
            }
            catch (Exception ex)
            {
                mainThreadInvoker.BeginInvoke(() => { dialogService.DisplayAlertAsync(AppResources.Error, "Error retrieving calibration table.", AppResources.OK);});
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
            }

        }
    }
}

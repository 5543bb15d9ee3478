/*
 * Shows live analyzer readings for one component and logs timed inspections for ten- and
 * fifteen-second surveys. OnNavigatedTo subscribes to device data, and each sample updates
 * current, highest, temperature, battery and H2 values. BeginCommand is driven by the button text
 * as a three-step cycle: Start begins logging, Stop ends it, and BackToComponent leaves. Start
 * makes the shared interval poller run at this page's interval and subscribes to it, and each poll
 * saves an Inspection built from the displayed values. Leaving the page removes both
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Reflection;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Prism.Commands;
using Prism.Navigation;

namespace Phx42.ViewModels.SurveyComponents
{
    public class LogReading2PageViewModel : BaseViewModel
    {
        private readonly IInspectionRepository inspectionRepository;
        private readonly INavigationService navigationService;
        private readonly IPicklistRepository picklistRepository;
        private readonly IPickerDialogService pickerDialogService;
        private readonly ISettingsRepository settingsRepository;
        private string background;
        private Component component;
        private IPhxDeviceService device;
        private string currentPpm;
        private string highestPpm;
        private string beginText;
        private string elapsedTime;
        /// <summary>
        /// When set, going back to the component pops two pages, past the edit page.
        /// </summary>
        private bool cameFromCompEdit;
        private bool isBegun;
        private string emissionPoint;
        private string techId;
        /// <summary>
        /// Loaded in OnNavigatedTo and applied to every raw PPM value, both for readings and for
        /// the background.
        /// </summary>
        private decimal responseFactor;
        private readonly ILoggingService loggingService;
        private string internalTemp;
        /// <summary>
        /// Set in the constructor: 10 for ten-second surveys, otherwise 15. It is passed to the
        /// poller as its interval.
        /// </summary>
        private int timeInterval = 15;
        private DateTime monitorStartTime;
        /// <summary>
        /// Created on Start to refresh ElapsedTime, and disposed on Stop.
        /// </summary>
        private Timer monitorTimer;
        private Stopwatch stopwatch;
        private bool is10Sec;

        private readonly IntervalPoller intervalPoller;
        private string averagePpm;
        private readonly PpmAverageService ppmAverageService;
        private readonly string tag;

        public string Tag => component?.TagId;

        public bool Is10Sec
        {
            get => is10Sec;
            protected set => SetProperty(ref is10Sec, value);
        }

        public string H2
        {
            get => h2;
            protected set => SetProperty(ref h2, value);
        }

        public string BatteryCharge
        {
            get => batteryCharge;
            protected set => SetProperty(ref batteryCharge, value);
        }

        public string BeginText
        {
            get => beginText;
            protected set => SetProperty(ref beginText, value);
        }

        public string Background
        {
            get => background;
            protected set => SetProperty(ref background, value);
        }

        public string CurrentPpm
        {
            get => currentPpm;
            protected set => SetProperty(ref currentPpm, value);
        }

        public string HighestPpm
        {
            get => highestPpm;
            protected set => SetProperty(ref highestPpm, value);
        }

        public string AveragePPM
        {
            get => averagePpm;
            protected set => SetProperty(ref averagePpm, value);
        }

        public string InternalTemp
        {
            get => internalTemp;
            protected set => SetProperty(ref internalTemp, value);
        }

        public string ElapsedTime
        {
            get => elapsedTime;
            protected set => SetProperty(ref elapsedTime, value);
        }

        public string EmissionPoint
        {
            get => emissionPoint;
            set => SetProperty(ref emissionPoint, value);
        }

        public bool IgniteEnabled { get; set; }
        public AsyncCommand BackgroundCommand { get; protected set; }
        public DelegateCommand BeginCommand { get; protected set; }
        public AsyncCommand<string> PickerCommand { get; protected set; }
        public AsyncCommand IgniteCommand { get; protected set; }
        /// <summary>
        /// Recent readings keyed by arrival time. Only those from the last three seconds are kept,
        /// for the rolling average used outside ten-second mode.
        /// </summary>
        private Dictionary<DateTime, decimal> ppmList;
        private string batteryCharge;
        private string h2;

        public LogReading2PageViewModel(IInspectionRepository inspectionRepository,
            INavigationService navigationService,
            IPicklistRepository picklistRepository,
            IPickerDialogService pickerDialogService,
            ISettingsRepository settingsRepository,
            ILoggingService loggingService,
            IntervalPoller intervalPoller,
            PpmAverageService ppmAverageService)
        {
            this.inspectionRepository = inspectionRepository;
            this.navigationService = navigationService;
            this.picklistRepository = picklistRepository;
            this.pickerDialogService = pickerDialogService;
            this.settingsRepository = settingsRepository;
            this.intervalPoller = intervalPoller;
            this.ppmAverageService = ppmAverageService;
            this.loggingService = loggingService;
            // Displays start as "0", so the decimal.Parse calls on them succeed before the first
            // sample arrives.
            HighestPpm = 0.ToString();
            CurrentPpm = 0.ToString();
            Background = 0.ToString();
            ppmList = new Dictionary<DateTime, decimal>();
            BatteryCharge = 0.ToString();
            H2 = 0.ToString();
            InternalTemp = 0.ToString();
            BeginText = AppResources.Start;
            if(StaticData.SurveyCompType == SurveyCompType.TenSec)
            {
                Is10Sec = true;
                timeInterval = 10;
            }
            else
            {
                Is10Sec = false;
                timeInterval = 15;
            }

            BackgroundCommand = new AsyncCommand(ExecuteBackgroundCommand);
            BeginCommand = new DelegateCommand(ExecuteBeginCommand);
            PickerCommand = new AsyncCommand<string>(ExecutePickerCommand);
            IgniteCommand = new AsyncCommand(ExecuteIgniteCommand);
        }

        public bool NavigateBack()
        {
            // While not logging, hardware back navigates. While logging, back only stops, and
            // false tells the caller to cancel the back press.
            if (BeginText != AppResources.Stop)
            {
                navigationService.GoBackAsync();
                return true;
            }
            else
            {
                // Hardware Back Button Pressed - Stop
                ExecuteBeginCommand();
                return false; // BackButton Cancelled
            }
        }

        private async Task ExecutePickerCommand(string property)
        {
            var values = picklistRepository.GetValues(property);
            var result = await pickerDialogService.DisplayEditableActionSheetTask(AppResources.EmissionPt, this.GetProperty(property)?.ToString(),
                AppResources.Cancel, AppResources.OK, values);
            if (result == AppResources.Cancel)
            {
                return;
            }

            this.SetProperty(property, result);
        }

        private void ExecuteBeginCommand()
        {
            // The button text is the state: Start, then Stop, then BackToComponent. Each branch
            // moves it one step on.
            if (BeginText == AppResources.BackToComponent)
            {
                var parameters = new NavigationParameters();
                parameters.Add("component", component);

                // The component is passed back, and the page before the edit page is reached with
                // a second GoBackAsync when the user came from editing.
                navigationService.GoBackAsync(parameters);

                if (cameFromCompEdit)
                {
                    navigationService.GoBackAsync(parameters);
                }
            }
            else if (BeginText == AppResources.Stop)
            {
                isBegun = false;
                BeginText = AppResources.BackToComponent;
                // Removing the handler stops new inspections. Disposing the timer freezes
                // ElapsedTime at its last value.
                intervalPoller.Polled -= IntervalPollerOnPolled;
                monitorTimer.Dispose();
            }
            else
            {
                BeginText = AppResources.Stop;
                isBegun = true;

                // The poller is injected and may already be running. If it runs at another
                // interval, for example 15 while this page needs 10, it is restarted at this
                // page's interval.
                if (!intervalPoller.IsPolling)
                {
                    intervalPoller.StartPolling(timeInterval);
                }
                else if (intervalPoller.Interval != timeInterval)
                {
                    intervalPoller.StopPolling();
                    intervalPoller.StartPolling(timeInterval);
                }

                // The handler is attached only once the poller runs at the required interval.
                if (intervalPoller.IsPolling && intervalPoller.Interval == timeInterval)
                {
                    // Stop or leaving the page removes the handler again.
                    intervalPoller.Polled += IntervalPollerOnPolled;
                }

                Action elapsedTimeUpdater = delegate ()
                {
                    TimeSpan interval = DateTime.Now - monitorStartTime;
                    // Shown as hours:minutes:seconds.hundredths, e.g. 00:01:05.30.
                    this.ElapsedTime = interval.ToString("hh\\:mm\\:ss\\.ff");
                };

                monitorStartTime = DateTime.Now;
                // Fires every 100 ms after a 100 ms delay, on a timer thread.
                monitorTimer = new Timer(s => elapsedTimeUpdater.Invoke(), null, 100, 100);
            }
        }

        private void IntervalPollerOnPolled(object sender, PolledEventArgs e)
        {
            // The displayed average is refreshed on every poll tick, before the inspection is
            // saved.
            AveragePPM = ppmAverageService.PpmAverage.ToString();
            CreateInspection(e.PollTime);
        }

        /// <summary>
        /// Values are parsed from the displayed strings. Net is Ppm minus Background, e.g. 12.50 -
        /// 2 = 10.50.
        /// </summary>
        private void CreateInspection(DateTime inspectionDateTime)
        {
            var inspection = new Inspection();
            inspection.ComponentId = component.Id.Value;
            inspection.Background = decimal.Parse(Background);
            inspection.Ppm = decimal.Parse(CurrentPpm);
            inspection.InternalTemp = decimal.Parse(InternalTemp);
            inspection.Net = inspection.Ppm - inspection.Background;
            inspection.DateTime = inspectionDateTime;
            inspection.Analyzer = device.SerialNumber;
            // The running average is stored only in ten-second surveys.
            if (StaticData.SurveyCompType == SurveyCompType.TenSec)
            {
                inspection.AveragePPM = ppmAverageService.PpmAverage;
            }
            inspection.LeakingPart = this.EmissionPoint;
            inspection.TechId = techId;
            inspectionRepository.SaveInspection(inspection);
            // New emission points are added to the picklist in the background, without waiting for
            // that to finish.
            Task.Run(() =>
            {
                if (!picklistRepository.GetValues("EmissionPoint").Contains(EmissionPoint))
                {
                    picklistRepository.SaveValue("EmissionPoint", EmissionPoint);
                }
            });
        }

        private async Task ExecuteBackgroundCommand()
        {
            // Background is the device's current PPM times the response factor, e.g. 4.2 × 1.5 =
            // 6.30.
            Background = (decimal.Parse(device.GetData()[PropertySelector.PPM], CultureInfo.InvariantCulture) * responseFactor).ToString();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatingTo(parameters);
            // The response factor comes from the first settings record.
            responseFactor = settingsRepository.GetAll()[0].ResponseFactor;
            component = parameters["component"] as Component;
            device = parameters["device"] as IPhxDeviceService;
            techId = parameters["techId"] as string;
            // The edit page sends prev = "compEdit", which enables the two-page return.
            if (parameters.ContainsKey("prev") &&
                parameters["prev"].ToString() == "compEdit")
            {
                cameFromCompEdit = true;
            }

            // Removed again in OnNavigatedFrom.
            device.PhxDataPolled += DeviceOnPhxDataPolled;
            // Tag is computed from the component, so its change is raised by hand.
            this.RaisePropertyChanged(nameof(Tag));
        }

        private void DeviceOnPhxDataPolled(object sender, DataPolledEventArgs args)
        {            
            var now = DateTime.Now;
            // The previous highest value is parsed back from its display text.
            var highestPpmNum = (HighestPpm == null) ? 0 : decimal.Parse(HighestPpm);
            var currentPpmNum = decimal.Parse(args.PhxProperties[PropertySelector.PPM], CultureInfo.InvariantCulture);
            currentPpmNum *= responseFactor;
            var formatted = $"{currentPpmNum:0.00}";
            InternalTemp = args.PhxProperties[PropertySelector.InternalTemp];
            // Below 100 a reading shows two decimals (12.345 gives "12.35"). At 100 or more it is
            // rounded to a whole number (123.6 gives "124").
            if (currentPpmNum >= 100)
            {
                formatted = Math.Round(currentPpmNum).ToString();
            }

            // Comparison uses the unrounded reading against the previous highest value.
            if (currentPpmNum > highestPpmNum)
            {
                HighestPpm = formatted;
            }

            var oldIgnite = IgniteEnabled;
            // IgniteEnabled is a plain auto-property, so a notification is raised only when it
            // actually changes.
            IgniteEnabled = !device.IsRunning;
            if (oldIgnite != IgniteEnabled)
            {
                RaisePropertyChanged(nameof(IgniteEnabled));
            }

            // Ten-second mode shows each reading as it comes. Otherwise the display shows the mean
            // of readings from the last three seconds, e.g. 10, 12 and 14 give 12.00.
            if (is10Sec)
            {
                CurrentPpm = formatted;
            }
            else
            {
                ppmList.Add(now, currentPpmNum);
                decimal total = 0;
                // Iterates a copy so that old entries can be removed from the dictionary during
                // the loop.
                foreach (var ppm in ppmList.ToList())
                {
                    var windowStart = now.AddSeconds(-3);
                    if (ppm.Key > windowStart)
                    {
                        total += ppm.Value;
                    }
                    else
                    {
                        ppmList.Remove(ppm.Key);
                    }
                }

                // The reading just added is always inside the window, so the count is at least
                // one.
                var averagePpm = total / ppmList.Count;
                CurrentPpm = averagePpm >= 100 ? Math.Round(averagePpm).ToString() : $"{averagePpm:0.00}";
            }

            // The battery property name depends on the device serial number.
            var battery = args.PhxProperties[PropertySelector.GetPropertyName(device.SerialNumber, PropertySelector.BatteryCharge)];
            if (device != null)
            {
                var percentCharged = decimal.Parse(battery, CultureInfo.InvariantCulture);
                // Above 80 shows Full, 30 to 80 shows OK and 10 to below 30 shows Low. Below 10
                // the percentage is shown, e.g. "7%".
                if (percentCharged > 80)
                {
                    BatteryCharge = AppResources.Full;
                }
                else if (percentCharged >= 30)
                {
                    BatteryCharge = AppResources.OK;
                }
                else if (percentCharged >= 10)
                {
                    BatteryCharge = AppResources.Low;
                }
                else
                {
                    BatteryCharge = $"{percentCharged}%";
                }

                // Negative H2 readings show 0, readings above 1200 show "1200+", and text that
                // cannot be parsed is shown raw.
                if(double.TryParse(args.PhxProperties["HPH2"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var hph2Value))
                {
                    if(hph2Value<0)
                    {
                        hph2Value = 0;
                    }

                    H2 = hph2Value > 1200 ? "1200+" : hph2Value.ToString();
                }
                else
                {
                    H2 = args.PhxProperties["HPH2"];
                }
            }
        }

        private async Task ExecuteIgniteCommand()
        {
            // Starts the device off the UI thread. A failure is logged and then rethrown into the
            // command's task.
            await Task.Run(() =>
            {
                try
                {
                    device.Start();
                }
                catch (Exception e)
                {
                    loggingService.Error(e);
                    throw e;
                }
            });
        }
        
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Removing both handlers stops inspections and display updates once the page is left.
            // The shared poller itself is not stopped here.
            intervalPoller.Polled -= IntervalPollerOnPolled;
            device.PhxDataPolled -= DeviceOnPhxDataPolled;
        }
    }
}

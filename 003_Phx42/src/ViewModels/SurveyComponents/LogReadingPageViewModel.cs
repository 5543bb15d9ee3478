/*
 * Drives the page that takes a live reading from an analyzer and saves it as an inspection of one
 * component. On arrival it takes the component, device and tech id from the navigation parameters,
 * reads the response factor from the first settings record and subscribes to the device's poll
 * event. Each poll is scaled by that factor, shown as the current reading and kept if it is the
 * highest so far. The start button steps through three states keyed on its text: start runs an
 * elapsed-time timer, stop halts it, and back-to-component saves the inspection and navigates
 * back. Leaving the page unsubscribes from the device and disposes the timer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Reflection;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Models;
using Phx42.Repositories;
using Phx42.Resources;
using Prism.Commands;
using Prism.Navigation;
using Phx42.Services;
using Container = DryIoc.Container;

namespace Phx42.ViewModels.SurveyComponents {
    public class LogReadingPageViewModel : BaseViewModel {
        private readonly IInspectionRepository inspectionRepository;
        private readonly INavigationService navigationService;
        private readonly IPicklistRepository picklistRepository;
        private readonly IPickerDialogService pickerDialogService;
        private readonly ISettingsRepository settingsRepository;
        private readonly ILoggingService loggingService;

        private string background;
        private Component component;
        private IPhxDeviceService device;
        private string currentPpm;
        private string highestPpm;
        private string beginText;
        private string elapsedTime;
        private bool cameFromCompEdit;
        private bool isBegun;
        private string emissionPoint;
        private string techId;
        private decimal responseFactor;
        private Stopwatch stopwatch;
        private System.Threading.Timer monitorTimer;
        private DateTime monitorStartTime;

        public string BeginText {
            get => beginText;
            protected set => SetProperty(ref beginText, value);
        }

        public string Background {
            get => background;
            protected set => SetProperty(ref background, value);
        }

        public string CurrentPpm {
            get => currentPpm;
            protected set => SetProperty(ref currentPpm, value);
        }

        public string HighestPpm {
            get => highestPpm;
            protected set => SetProperty(ref highestPpm, value);
        }

        public string ElapsedTime {
            get => elapsedTime;
            protected set => SetProperty(ref elapsedTime, value);
        }

        public string EmissionPoint {
            get => emissionPoint;
            set => SetProperty(ref emissionPoint, value);
        }

        private string tag;

        public string Tag => component?.TagId;
        
        public bool IgniteEnabled { get; set; }

        public AsyncCommand BackgroundCommand { get; protected set; }
        public DelegateCommand BeginCommand { get; protected set; }
        public AsyncCommand<string> PickerCommand { get; protected set; }
        public AsyncCommand IgniteCommand { get; protected set; }

        public LogReadingPageViewModel(
            IInspectionRepository inspectionRepository,
            INavigationService navigationService,
            IPicklistRepository picklistRepository,
            IPickerDialogService pickerDialogService,
            ISettingsRepository settingsRepository,
            ILoggingService loggingService) {
            this.inspectionRepository = inspectionRepository;
            this.navigationService = navigationService;
            this.picklistRepository = picklistRepository;
            this.pickerDialogService = pickerDialogService;
            this.settingsRepository = settingsRepository;
            this.loggingService = loggingService;

            // These start as "0" so that the poll handler and the save step always have a number
            // to parse, even when no reading or background was taken.
            HighestPpm = 0.ToString();
            CurrentPpm = 0.ToString();
            Background = 0.ToString();

            BeginText = AppResources.Start;

            BackgroundCommand = new AsyncCommand(ExecuteBackgroundCommand);
            BeginCommand = new DelegateCommand(ExecuteBeginCommand);
            PickerCommand = new AsyncCommand<string>(ExecutePickerCommand);
            IgniteCommand = new AsyncCommand(ExecuteIgniteCommand);
        }

        /// <summary>
        /// The argument is a property name: reflection reads that property's current value as the
        /// picker's default and writes the chosen value back. The picker title is always the
        /// emission point label, whatever property is passed.
        /// </summary>
        private async Task ExecutePickerCommand(string property) {
            var propertyValues = picklistRepository.GetValues(property);
            var result = await pickerDialogService.DisplayEditableActionSheetTask(AppResources.EmissionPt,
                this.GetProperty(property)?.ToString(),
                AppResources.Cancel, AppResources.OK, propertyValues);
            // Comparing against the Cancel text means a cancelled picker leaves the property
            // unchanged.
            if (result == AppResources.Cancel) return;
            this.SetProperty(property, result);
        }

        /// <summary>
        /// The button text is the state. It goes Start, then Stop, then BackToComponent, and a
        /// press in the last state saves. For example, a background of 1.50 and a highest reading
        /// of 12.40 give a net value of 10.90.
        /// </summary>
        private void ExecuteBeginCommand() {
            if (BeginText == AppResources.BackToComponent) {
                var inspection = new Inspection
                {
                    ComponentId = component.Id.Value,
                    Background = decimal.Parse(Background),
                    Ppm = decimal.Parse(HighestPpm),
                    Net = decimal.Parse(HighestPpm) - decimal.Parse(Background),
                    DateTime = DateTime.Now,
                    Analyzer = device.SerialNumber,
                    LeakingPart = EmissionPoint,
                    TechId = techId
                };
                inspectionRepository.SaveInspection(inspection);
                // The picklist update runs on a task that is not awaited, so navigation does not
                // wait for it.
                Task.Run(() =>
                {
                    //save picklist value for emission point if it wasn't in the list already
                    var emissionPointList = picklistRepository.GetValues("EmissionPoint");
                    if (!emissionPointList.Contains(EmissionPoint)) {
                        picklistRepository.SaveValue("EmissionPoint", EmissionPoint);
                    }
                });
                var parameters = new NavigationParameters();
                parameters.Add("component", component);
                

                // The component goes back in the parameters so the previous page can use it. When
                // this page was opened from the component edit page, a second back step also
                // leaves that page.
                navigationService.GoBackAsync(parameters);
                if (cameFromCompEdit) navigationService.GoBackAsync(parameters);
            }
            else {
                // Disposing the timer freezes the elapsed time at its last value.
                if (BeginText == AppResources.Stop) {
                    isBegun = false;
                    if (monitorTimer != null) {
                        monitorTimer.Dispose();
                    }
                    BeginText = AppResources.BackToComponent;
                }
                else {
                    BeginText = AppResources.Stop;
                    isBegun = true;
                    // The format gives hours, minutes, seconds and hundredths; 65.25 seconds shows
                    // as "00:01:05.25".
                    var elapsedTimeUpdater = new Action(() => { ElapsedTime = (DateTime.Now - monitorStartTime).ToString(@"hh\:mm\:ss\.ff"); });
                    monitorStartTime = DateTime.Now;
                    // The timer fires every 100 ms on a thread-pool thread, with a first tick
                    // after 100 ms.
                    monitorTimer = new System.Threading.Timer((s) => { elapsedTimeUpdater(); }, null, 100, 100);
                }
            }
        }

        private async Task ExecuteBackgroundCommand() {
            // Background is scaled by the response factor, as the readings are.
            Background = (decimal.Parse(device.GetData()[PropertySelector.PPM], CultureInfo.InvariantCulture) * responseFactor).ToString();
        }

        public override void OnNavigatedTo(INavigationParameters parameters) {
            base.OnNavigatingTo(parameters);
            // Only the first settings record is used. An empty list makes this throw.
            responseFactor = settingsRepository.GetAll()[0].ResponseFactor;
            component = parameters["component"] as Component;
            device = parameters["device"] as IPhxDeviceService;
            techId = parameters["techId"] as string;
            // The flag is only ever set to true here and is not cleared on later arrivals.
            if (parameters.ContainsKey("prev") && parameters["prev"].ToString() == "compEdit")
                cameFromCompEdit = true;
            // This must be matched by the unsubscribe in OnNavigatedFrom. Otherwise the device
            // keeps calling this view model after the page is gone.
            device.PhxDataPolled += DeviceOnPhxDataPolled;
            // Tag is computed from the component and has no setter, so the binding is told by hand
            // that it changed.
            RaisePropertyChanged("Tag");
        }

        public override void OnNavigatedFrom(INavigationParameters parameters) {
            base.OnNavigatedFrom(parameters);
            device.PhxDataPolled -= DeviceOnPhxDataPolled;
            monitorTimer?.Dispose();
        }

        private void DeviceOnPhxDataPolled(object sender, DataPolledEventArgs args) {
            // The highest value is parsed back from its display string, so it compares against the
            // rounded text. For example, a reading of 250.6 is stored as "251".
            var highestPpmNum = HighestPpm == null ? 0.00M : decimal.Parse(HighestPpm);
            var currentPpmNum = decimal.Parse(args.PhxProperties[PropertySelector.PPM], CultureInfo.InvariantCulture);
            //apply response factor
            currentPpmNum *= responseFactor;
            
            // Readings below 100 show two decimals, so 42.3 shows as "42.30". Readings of 100 or
            // more are rounded to whole numbers.
            CurrentPpm = string.Format("{0:0.00}", currentPpmNum);
            if (currentPpmNum >= 100) CurrentPpm = Math.Round(currentPpmNum, 0).ToString();

            //if the new reading is higher, include it as the highest ppm
            if (currentPpmNum > highestPpmNum) HighestPpm = CurrentPpm;

            // IgniteEnabled does not raise change events itself. Ignite is offered only while the
            // device is not running, and the event is raised only when that state flips.
            var tempEnabled = IgniteEnabled;
            bool isRunning = device.IsRunning;
            IgniteEnabled = !isRunning;
            if(tempEnabled != IgniteEnabled) RaisePropertyChanged(nameof(IgniteEnabled));
        }

        /// <summary>
        /// Start runs off the UI thread. A failure is logged and rethrown, so the command's task
        /// ends faulted.
        /// </summary>
        private async Task ExecuteIgniteCommand() {
            await Task.Run(() => { 
                try {
                device.Start();
                }
                catch (Exception e) {
                    loggingService.Error(e);
                    throw e;
                }
            });
        }
    }
}

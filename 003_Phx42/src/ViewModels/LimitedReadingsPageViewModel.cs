/*
 * Drives a reduced readings screen for a connected phx42 or phx21 unit. OnNavigatedTo takes the
 * device from the navigation parameters, loads the settings, subscribes to the device's poll,
 * property and command-error events, and starts polling. Each poll then goes through
 * DeviceOnPhxDataPolled, which turns the raw property strings into display text and button states
 * and refreshes the bindings. The ignite, sleep, off and solenoid commands call the device
 * directly. The isIgniting flag, shared by the ignite commands and the poll handler, keeps the
 * poll handler from re-enabling ignite while a start or stop runs on a background thread.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Phx42.Repositories;
using Prism.Navigation;
using Prism.Services;
using Prism.Commands;
using Phx42.Commands;
using Phx42.Resources;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.Services;
using Phx42.Views;
using Prism.Services.Dialogs;
using Prism.Mvvm;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Phx42.ViewModels
{
    public class LimitedReadingsPageViewModel : BaseViewModel
    {
        private readonly ISettingsRepository settingsRepository;
        private readonly IUnitSettingsRepository unitSettingsRepository;
        private readonly IErrorReportingService errorReportingService;
        private readonly IPageDialogService pageDialogService;
        private readonly INavigationService navigationService;
        private readonly IDialogService dialogService;
        private string name;
        private string ppm;
        private string lph2;
        private string batteryStatus;
        private string batteryCharge;
        private bool igniteEnabled;
        private bool sleepEnabled;
        /// <summary>
        /// True while an ignite command's Start or Stop is running; the poll handler then leaves
        /// the ignite and sleep enable flags as the command set them.
        /// </summary>
        private bool isIgniting;
        /// <summary>
        /// Multiplier from the first settings record, read on every navigation; it scales the raw
        /// PPM reading into the displayed value.
        /// </summary>
        private decimal responseFactor;
        private bool solLph2Visible;
        private string h2;
        /// <summary>
        /// Counts taps on SecretCommand and is never reset, so Korean mode stays on once it is
        /// reached.
        /// </summary>
        private int secretTapCount;
        /// <summary>
        /// Counts polls whose battery status reads "not working"; it is not reset between polls, so
        /// ten such polls in total stop BATS polling.
        /// </summary>
        private int batsErrCount;
        /// <summary>
        /// Set once BATS polling has been stopped, so the stop call is made only once.
        /// </summary>
        private bool stopPollingBats;
        private string internalTemp;
        private bool isKoreanMode;
        private bool offEnabled;
        private string solAStatus;
        /// <summary>
        /// Per-unit settings, loaded only for phx42 devices; they supply LPH2Tolerance for the LPH2
        /// status.
        /// </summary>
        private UnitSettings unitSettings;
        private string solBStatus;
        private string phx21IgniteText;
        private bool solAOn;
        private bool solBOn;
        private bool ignite21Enabled;
        private string ppl;

        public IPhxDeviceService Device { get; protected set; }

        private double minButtonHeight = 30;


        /// <summary>
        /// Null when the connected device is not a phx42; IsPhx42, IsPhx21 and the phx42-only
        /// commands depend on this cast.
        /// </summary>
        private IPhx42DeviceService Phx42Device => Device as IPhx42DeviceService;

        /// <summary>
        /// Setting this also rewrites SolAStatus, e.g. true gives "Sol A ON".
        /// </summary>
        protected bool SolAOn
        {
            get => solAOn;
            set
            {
                solAOn = value;
                SolAStatus = "Sol A " + (solAOn ? "ON" : "OFF");
            }
        }

        protected bool SolBOn
        {
            get => solBOn;
            set
            {
                solBOn = value;
                SolBStatus = "Sol B " + (solBOn ? "ON" : "OFF");
            }
        }

        /// <summary>
        /// One fifteenth of the main page height, never below minButtonHeight: a 600-unit page
        /// gives 40, while a 300-unit page gives 20 and so returns 30.
        /// </summary>
        public double ButtonHeight
        {
            get
            {
#pragma warning disable CS0618 // Type or member is obsolete
                var height = Xamarin.Forms.Application.Current.MainPage.Height / 15d;
#pragma warning restore CS0618 // Type or member is obsolete
                return height > minButtonHeight ? height : minButtonHeight;
            }
        }

        public bool IsKoreanMode
        {
            get => isKoreanMode;
            protected set => SetProperty(ref isKoreanMode, value);
        }

        public bool IsPhx42 => Phx42Device != null;
        public bool IsPhx21 => !IsPhx42;

        public string SolAStatus
        {
            get => solAStatus;
            protected set => SetProperty(ref solAStatus, value);
        }

        public string SolBStatus
        {
            get => solBStatus;
            protected set => SetProperty(ref solBStatus, value);
        }
        
        public string Phx21IgniteText
        {
            get => phx21IgniteText;
            protected set => SetProperty(ref phx21IgniteText, value);
        }

        public bool OffEnabled
        {
            get => offEnabled;
            protected set => this.SetProperty(ref offEnabled, value);
        }
  
        public bool SleepEnabled
        {
            get => sleepEnabled;
            protected set => this.SetProperty(ref sleepEnabled, value);
        }

        public bool IgniteEnabled
        {
            get => igniteEnabled;
            protected set => this.SetProperty(ref igniteEnabled, value);
        }

        public bool Ignite21Enabled
        {
            get => ignite21Enabled;
            protected set => this.SetProperty(ref ignite21Enabled, value);
        }

        public string Name
        {
            get => name;
            protected set => this.SetProperty(ref name, value);
        }

        public string Ppm
        {
            get => ppm;
            protected set => this.SetProperty(ref ppm, value);
        }
        
        public string LPH2
        {
            get => lph2;
            protected set => this.SetProperty(ref lph2, value);
        }

        public string Ppl
        {
            get => ppl;
            protected set => this.SetProperty(ref ppl, value);
        }

        public string H2
        {
            get => h2;
            protected set => this.SetProperty(ref h2, value);
        }

        public string BatteryStatus
        {
            get => batteryStatus;
            protected set => this.SetProperty(ref batteryStatus, value);
        }
        
        public string BatteryCharge
        {
            get => batteryCharge;
            protected set => this.SetProperty(ref batteryCharge, value);
        }

        public bool SolLph2Visible
        {
            get => solLph2Visible;
            protected set => this.SetProperty(ref solLph2Visible, value);
        }
        
        public string InternalTemp
        {
            get => internalTemp;
            protected set => this.SetProperty(ref internalTemp, value);
        }

        public AsyncCommand IgniteCommand { get; protected set; }
        public DelegateCommand TurnOnSolLph2Command { get; protected set; }
        public DelegateCommand SecretCommand { get; protected set; }
        public DelegateCommand SleepCommand { get; protected set; }
        public DelegateCommand OffCommand { get; protected set; }
        public DelegateCommand SolAToggleCommand { get; protected set; }
        public DelegateCommand SolBToggleCommand { get; protected set; }
        public AsyncCommand Phx21IgniteCommand { get; protected set; }

        public LimitedReadingsPageViewModel(ISettingsRepository settingsRepository,
                                            IUnitSettingsRepository unitSettingsRepository,
                                            IErrorReportingService errorReportingService,
                                            IPageDialogService pageDialogService, 
                                            INavigationService navigationService,
                                            IDialogService dialogService)
        {
            this.settingsRepository = settingsRepository;
            this.unitSettingsRepository = unitSettingsRepository;
            this.errorReportingService = errorReportingService;
            this.pageDialogService = pageDialogService;
            this.navigationService = navigationService;
            this.dialogService = dialogService;
            // Passing the field back through its property fills SolBStatus, here with "Sol B OFF"
            // because the field starts false.
            this.SolBOn = solBOn;

            IgniteEnabled = true;
            IgniteCommand = new AsyncCommand(ExecuteIgniteCommand);
            TurnOnSolLph2Command = new DelegateCommand(ExecuteTurnOnSolLph2Command);
            SecretCommand = new DelegateCommand(ExecuteSecretCommand);
            SleepCommand = new DelegateCommand(ExecuteSleepCommand);
            OffCommand = new DelegateCommand(ExecuteOffCommand);
            SolAToggleCommand = new DelegateCommand(OnSolAToggleCommand);
            SolBToggleCommand = new DelegateCommand(OnSolBToggleCommand);
            Phx21IgniteCommand = new AsyncCommand(OnPhx21IgniteCommand);
            
            OffEnabled = true;
            // Sleep starts disabled; the poll handler enables it once the device reports that it
            // is running.
            SleepEnabled = false;
        }

        /// <summary>
        /// Starts or stops a phx21 depending on the button text, which the poll handler sets to
        /// Ignite or Unignite from Device.IsRunning.
        /// </summary>
        private async Task OnPhx21IgniteCommand()
        {
            // Ignite and Off are disabled and the flag is set before the background work, so a
            // poll arriving mid-start cannot re-enable ignite.
            isIgniting = true;
            IgniteEnabled = false;
            OffEnabled = false;
            await Task.Run(() =>
            {
                try
                {
                    if (Phx21IgniteText == AppResources.Ignite)
                    {
                        // The probe tip filter error is suppressed only while Start runs; it is
                        // turned back on whether Start returns or throws.
                        errorReportingService.DisableError("Remove probe tip filter");
                        Device.Start();
                        errorReportingService.EnableError("Remove probe tip filter");
                    }
                    else
                        Device.Stop();
                }
                catch (Exception)
                {
                    errorReportingService.EnableError("Remove probe tip filter");
                }
            });
            // Cleared after the work finishes; the next poll then restores the enable flags from
            // IsRunning.
            isIgniting = false;
        }


        private void OnSolBToggleCommand()
        {
            if (SolBOn)
                Device.SetSolenoidBOff();
            else
                Device.SetSolenoidBOn();
        }

        private void OnSolAToggleCommand()
        {
            if (SolAOn)
                Device.SetSolenoidAOff();
            else
                Device.SetSolenoidAOn();
        }

        /// <summary>
        /// Any exception from TurnOff is treated as a lost connection: the user gets an alert and
        /// is sent to device discovery, and the leading slash makes this an absolute navigation
        /// that replaces the page stack.
        /// </summary>
        private void ExecuteOffCommand()
        {
            try
            {
                Phx42Device.TurnOff();
            }
            catch (Exception)
            {
                pageDialogService.DisplayAlertAsync("Not Connected", "Device Not Connected.", "OK");
                navigationService.NavigateAsync("/NavigationPage/DeviceDiscoveryPage");
            }
        }

        private void ExecuteSleepCommand()
        {
            try
            {
                // After unigniting, a pool thread waits 30 seconds and then re-enables Off.
                Phx42Device.Unignite(); 
                Task.Run(() =>
                {
                    Task.Delay(30000).Wait();
                    OffEnabled = true;
                });
                
            }
            catch (Exception)
            {
            }
        }

        private void ExecuteSecretCommand()
        {
            secretTapCount++;
            // Five or more taps switch on Korean mode.
            if (secretTapCount >= 5)
                IsKoreanMode = true;
        }

        private void ExecuteTurnOnSolLph2Command()
        {
            // Opens the solenoid before turning LPH2 on; both calls go through Phx42Device, which
            // is null on a phx21.
            Phx42Device.SetSolenoid(true);
            Phx42Device.SetLPH2On();
        }

        /// <summary>
        /// Same start sequence as the phx21 path, except that it always starts and never stops.
        /// </summary>
        private async Task ExecuteIgniteCommand()
        {
            isIgniting = true;
            IgniteEnabled = false;
            OffEnabled = false;
            await Task.Run(() =>
            {
                try
                {
                    errorReportingService.DisableError("Remove probe tip filter");
                    Device.Start();
                    errorReportingService.EnableError("Remove probe tip filter");
                }
                catch (Exception)
                {
                    errorReportingService.EnableError("Remove probe tip filter");
                }
            });
            isIgniting = false;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Takes the first settings record, so at least one must exist; the response factor is
            // refreshed on every navigation, even when the device is already set.
            var settings = settingsRepository.GetAll()[0];
            responseFactor = settings.ResponseFactor;
            // The device and its event handlers are wired only on the first navigation; later
            // visits keep the existing subscriptions.
            if (Device != null)
                return;
            Device = parameters["device"] as IPhxDeviceService;

            if (IsPhx42)
            {
                // load unit settings
                if (Device.SerialNumber.Contains("SIM"))
                    unitSettings = new UnitSettings();
                else
                    unitSettings = unitSettingsRepository.GetBySerial(Device.SerialNumber);
            }

            // Handlers are attached before polling starts, so the first poll result is not missed.
            Device.PhxDataPolled += DeviceOnPhxDataPolled;
            Device.PropertyChanged += DeviceOnPropertyChanged;
            Device.ConfigureLogging();
            Device.StartPollingData(333);
            if (Phx42Device != null)
            {
                // CommandError exists only on the phx42 interface.
                Phx42Device.CommandError += DeviceOnCommandError;
            }
            Name = Device.SerialNumber;

            navigationService.GetNavigationUriPath();

            // Blocks the calling thread for half a second before showing the blank dialog.
            Task.Delay(500).Wait();
            dialogService.ShowDialog("BlankDialog");

        }

        private void DeviceOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Any change to IsRunning re-enables ignite, whether the device started or stopped.
            if (propertyChangedEventArgs.PropertyName == "IsRunning")
                IgniteEnabled = true;
        }

        private void DeviceOnCommandError(object sender, CommandErrorEventArgs commandErrorEventArgs)
        {
            // Only timeouts re-enable ignite; other command errors leave it as it is.
            if (commandErrorEventArgs.ErrorType != CommandErrorType.Timeout)
                return;
            IgniteEnabled = true;
        }

        private void DeviceOnPhxDataPolled(object sender, DataPolledEventArgs dataArgs)
        {
            if (!isIgniting)
            {
                IgniteEnabled = Ignite21Enabled = !Device.IsRunning;
                SleepEnabled = Device.IsRunning;
            }

            // A running device gets the Unignite text, an enabled phx21 button and a disabled Off
            // button; a stopped device shows Ignite.
            if (Device.IsRunning)
            {

                OffEnabled = false;
                Phx21IgniteText = AppResources.Unignite;
                Ignite21Enabled = true;
            }
            else
            {
                if (!isIgniting)
                    Ignite21Enabled = true;
                Phx21IgniteText = AppResources.Ignite;
            }

            // Values are written to the backing fields without notification. The single
            // RaisePropertyChanged("") at the end refreshes every binding at once. The unit sends
            // its numbers with a decimal point whatever the phone's culture.
            var responseValue = decimal.Parse(dataArgs.PhxProperties[PropertySelector.GetPropertyName(Device.SerialNumber, PropertySelector.PPM)], CultureInfo.InvariantCulture);
            // A reading of -100 is shown as "-100", with the solenoid/LPH2 control visible. Any
            // other reading is multiplied by the response factor: 50 with factor 1.5 gives
            // "75.00", and 250 with factor 1 gives 250.00, shown as "250" because it is at least
            // 100. Math.Round on a decimal rounds halves to even, so 150.5 shows as "150".
            ppm = $"{responseValue:0}";
            solLph2Visible = true;

            if (responseValue != -100)
            {
                solLph2Visible = false;
                var mgm3 = responseValue * responseFactor;
                ppm = $"{mgm3:0.00}";
                if (mgm3 >= 100)
                    ppm = Math.Round(mgm3).ToString();
            }

            if (IsPhx21)
            {
                // Pump power is read only for phx21 and shown as sent.
                ppl = dataArgs.PhxProperties["PumpPower"];
            }

           var lph2Reading = decimal.Parse(dataArgs.PhxProperties[PropertySelector.GetPropertyName(Device.SerialNumber, PropertySelector.LPH2)], CultureInfo.InvariantCulture);
           // The target is optional: a missing key or an unparsable value leaves hasTgt false,
           // which shows Standby on phx42.
           var tgt = default(decimal);
           var hasTgt = false;
            try
            {
                tgt = decimal.Parse(dataArgs.PhxProperties[PropertySelector.GetPropertyName(Device.SerialNumber, PropertySelector.H2TGT)], CultureInfo.InvariantCulture);
                hasTgt = true;
            }
            catch (Exception)
            { }

            var hph2Text = dataArgs.PhxProperties[PropertySelector.GetPropertyName(Device.SerialNumber, PropertySelector.HPH2)];
            
            // Raw percentage text; for phx42 it is replaced below by a band name.
            batteryCharge = dataArgs.PhxProperties[PropertySelector.GetPropertyName(Device.SerialNumber, PropertySelector.BatteryCharge)];

            // Pressure is capped for display: anything above 1200 shows as "1200+", and a value
            // that is not a number shows as sent. This value is replaced below for phx42 devices.
            h2 = decimal.TryParse(hph2Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var h2Value) && h2Value > 1200 ? "1200+" : hph2Text;
            h2 += " PSI";

            // A phx21 shows the LPH2 reading as a number; a phx42 replaces it with a status word.
            lph2 = lph2Reading.ToString();

            if (Phx42Device != null)
            {
                // OK when the reading lies within target ± LPH2Tolerance, inclusive: a target of
                // 10 with tolerance 0.5 accepts 9.5 to 10.5.
                if (!hasTgt)
                    lph2 = AppResources.Standby;
                else
                    lph2 = lph2Reading >= tgt - unitSettings.LPH2Tolerance && lph2Reading <= tgt + unitSettings.LPH2Tolerance ?
                           AppResources.OK : AppResources.Standby;

                // A closed solenoid overrides both results with Off.
                if (dataArgs.PhxProperties["Solenoid"] == "0")
                    lph2 = AppResources.Off;
                
                internalTemp = dataArgs.PhxProperties["InternalTemp"];

                // Bands: above 80 gives Full, 30 to 80 gives OK, 10 to below 30 gives Low, and
                // below 10 gives the number with a percent sign, e.g. 7 becomes "7%".
                var charge = decimal.Parse(batteryCharge, CultureInfo.InvariantCulture);

                if (charge > 80)
                    batteryCharge = AppResources.Full;
                else if (charge >= 30)
                    batteryCharge = AppResources.OK;
                else if (charge >= 10)
                    batteryCharge = AppResources.Low;
                else
                    batteryCharge += "%";

                batteryStatus = dataArgs.PhxProperties["BatteryStatus"];
                // Other status strings, such as "not working", are shown as the device sent them.
                switch (batteryStatus)
                {
                    // fix text to the selected language
                    case "Charging":
                        batteryStatus = AppResources.Charging;
                        break;
                    case "Charged":
                        batteryStatus = AppResources.Charged;
                        break;
                    case "Discharging":
                        batteryStatus = AppResources.Discharging;
                        break;
                }

                // Replaces the general pressure text: negative values are clamped to 0, values
                // above 1200 show "1200+", and other values show as the parsed number.
                if (double.TryParse(dataArgs.PhxProperties["HPH2"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var hph2Value))
                {
                    if (hph2Value < 0)
                        hph2Value = 0;
                    h2 = hph2Value > 1200 ? "1200+" : hph2Value.ToString();
                    h2 += "PSI";
                }
                else
                {
                    h2 = dataArgs.PhxProperties["HPH2"] + "psi"; // unknown so leave it raw
                }

                // After ten "not working" polls, BATS polling is stopped for this device.
                if (batteryStatus.ToLower() == "not working" && !stopPollingBats)
                {
                    batsErrCount++;
                    if (batsErrCount >= 10)
                    {
                        Phx42Device.StopPollingSpecificData("BATS");
                        stopPollingBats = true; //turn it off
                    }
                }
            }
            else if (!Device.IsRunning)
            {
                // Non-phx42 devices that are not running show N/A instead of a reading.
                ppm = "N/A";
            }

            RaisePropertyChanged("");

        }
        /// <summary>
        /// Disconnects the device when the user leaves the page; any exception from Disconnect is
        /// ignored.
        /// </summary>
        public void BackPressed()
        {
            try
            {
                Device.Disconnect();
            }
            catch (Exception)
            { }
        }

    }
}

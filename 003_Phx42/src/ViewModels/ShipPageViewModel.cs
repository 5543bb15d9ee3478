/*
 * Runs the shipping process for a device passed in navigation and shows the device's live
 * readings. On each visit it builds an IShipProcess from the factory, copies its readiness,
 * status, battery progress and H2 progress into bindable properties, and shows battery, H2, LPH2
 * and needle-valve values from each device poll. Start runs the process on a pool thread with the
 * store and international-shipping choices. Done moves the needle valve and then goes back two
 * pages. Leaving the page removes the poll handler and cancels an unfinished process.
 * OnNavigatedTo must run before either command, because it sets the device and the process.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Processes;
using Phx42.Services;
using Prism.Commands;
using Prism.Navigation;

namespace Phx42.ViewModels
{
    public class ShipPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Builds a new process tied to the given device; called once in each OnNavigatedTo.
        /// </summary>
        private readonly Func<IPhx42DeviceService, IShipProcess> shipProcessFunc;
        private readonly INavigationService navigationService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly ILoggingService loggingService;
        private IShipProcess shipProcess;
        private string batteryStatus;
        private IPhx42DeviceService deviceService;
        private decimal batteryCharge;
        private decimal hph2;
        private string status;
        private bool startEnabled;
        private bool storeToggleEnabled;
        private bool storeToggle;
        private bool storeToggleVisible;
        private string serialNumber;
        private string lph2;
        private string steps;
        private double batteryProgress;
        private double h2Progress;
        private bool isInternationalShipping;
        private bool isDoneEnabled;
        private bool isDoneVisible;
        private bool isStartVisible;

        public ShipPageViewModel(Func<IPhx42DeviceService, IShipProcess> shipProcessFunc, INavigationService navigationService, IMainThreadInvoker mainThreadInvoker, ILoggingService loggingService)
        {
            this.shipProcessFunc = shipProcessFunc;
            this.navigationService = navigationService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.loggingService = loggingService;
            // Each command's can-execute reads a flag; the IsDoneEnabled setter and the explicit
            // calls in OnNavigatedTo refresh them.
            DoneCommand = new DelegateCommand(ExecuteDoneCommand, () => IsDoneEnabled);
            StartCommand = new AsyncCommand(ExecuteStartCommand, () => StartEnabled);
            StoreToggleEnabled = true;
            StoreToggleVisible = false;
            StartEnabled = false;
            IsStartVisible = true;
            IsDoneEnabled = false;
        }

        public double BatteryProgress
        {
            get => batteryProgress;
            protected set => SetProperty(ref batteryProgress, value);
        }


        public double H2Progress
        {
            protected set => SetProperty(ref h2Progress, value);
            get => h2Progress;
        }

        public string SerialNumber
        {
            get => serialNumber;
            protected set => SetProperty(ref serialNumber, value);
        }

        public string Lph2
        {
            get => lph2;
            protected set => SetProperty(ref lph2, value);
        }

        /// <summary>
        /// Holds the polled "NeedleValve" value as text.
        /// </summary>
        public string Steps
        {
            get => steps;
            protected set => SetProperty(ref steps, value);
        }

        public string Status
        {
            get => status;
            protected set
            {
                SetProperty(ref status, value);
                // Exact, case-sensitive match on "Done"; other statuses leave IsDoneEnabled as it
                // is.
                if (status == "Done")
                {
                    IsDoneEnabled = true;
                }
            }
        }

        /// <summary>
        /// Taken as text straight from the poll, with no parsing.
        /// </summary>
        public string BatteryStatus
        {
            get => batteryStatus;
            protected set => SetProperty(ref batteryStatus, value);
        }

        public decimal BatteryCharge
        {
            get => batteryCharge;
            protected set => SetProperty(ref batteryCharge, value);
        }

        public decimal HPH2
        {
            get => hph2;
            protected set => SetProperty(ref hph2, value);
        }

        public bool StartEnabled
        {
            get => startEnabled;
            protected set => SetProperty(ref startEnabled, value);
        }

        public AsyncCommand StartCommand { get; protected set; }
        public bool StoreToggleEnabled
        {
            get => storeToggleEnabled;
            set => SetProperty(ref storeToggleEnabled, value);
        }
        /// <summary>
        /// Two-way bound; its value is passed to the process once, when Start begins.
        /// </summary>
        public bool IsInternationalShipping
        {
            get => isInternationalShipping;
            set => SetProperty(ref isInternationalShipping, value);
        }
        public bool StoreToggleVisible
        {
            get => storeToggleVisible;
            set => SetProperty(ref storeToggleVisible, value);
        }

        public bool StoreToggle
        {
            get => storeToggle;
            set => SetProperty(ref storeToggle, value);
        }

        public bool IsDoneEnabled
        {
            get => isDoneEnabled;
            protected set
            {
                SetProperty(ref isDoneEnabled, value);
                // Runs on every write, even when the value is unchanged, so the Done button always
                // matches this flag.
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsDoneVisible
        {
            get => isDoneVisible;
            protected set => SetProperty(ref isDoneVisible, value);
        }

        public bool IsStartVisible
        {
            get => isStartVisible;
            protected set => SetProperty(ref isStartVisible, value);
        }

        public DelegateCommand DoneCommand { get; protected set; }

        /// <summary>
        /// Moves the needle valve with the fixed arguments 75000 and 600 before leaving. The call
        /// is made before navigation starts and is not awaited. The two pops then take navigation
        /// two pages back.
        /// </summary>
        private async void ExecuteDoneCommand()
        {
            loggingService.Info("DONE pressed.  Moving needle valve 75000");
            deviceService.MoveNeedleValve(75000, 600);
            loggingService.Info("Navigating back");
            await navigationService.GoBackAsync();
            await navigationService.GoBackAsync();
        }

        /// <summary>
        /// Locks the UI first: Start is hidden, Done is shown but disabled, and the store toggle is
        /// frozen. The process then runs on a pool thread between start and end markers in the
        /// device log. Done is enabled once Start returns, whatever status the process reached. If
        /// Start throws, neither that step nor the end marker runs.
        /// </summary>
        private async Task ExecuteStartCommand()
        {
            StartEnabled = false;
            IsStartVisible = false;
            IsDoneVisible = true;
            IsDoneEnabled = false;
            StoreToggleEnabled = false;
            deviceService.WriteToPhxLog("Start Ship Process");
            await Task.Run(async () =>
            {
                // Both toggles are read once, on the pool thread, at the moment the run begins.
                await shipProcess.Start(StoreToggle, IsInternationalShipping);
                IsDoneEnabled = true;
            });
            deviceService.WriteToPhxLog("End Ship Process");
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            loggingService.Info("ShipPageViewModel OnNavigatedTo");
            // Reset on every visit so Done starts disabled; the setter also refreshes the command.
            IsDoneEnabled = false;
            // The caller must pass an IPhx42DeviceService under the key "device"; the as cast
            // gives null for any other type.
            deviceService = parameters["device"] as IPhx42DeviceService;
            SerialNumber = deviceService.SerialNumber;
            // A fresh process is made for each visit, yet the old process keeps its handlers; the
            // device's PhxDataPolled subscription is dropped when the page is left.
            shipProcess = shipProcessFunc(deviceService);
            StartEnabled = shipProcess.IsStartReady;
            StartCommand.RaiseCanExecuteChanged();
            shipProcess.StatusChanged += ShipProcessOnStatusChanged;
            shipProcess.BatteryProgressChanged += ShipProcessOnBatteryProgressChanged;
            shipProcess.H2ProgressChanged += ShipProcessOnH2ProgressChanged;
            // Any property change on the process, whatever its name, re-reads IsStartReady and
            // refreshes Start on the main thread.
            shipProcess.PropertyChanged += (sender, args) =>
            {
                mainThreadInvoker.BeginInvoke(() =>
                {
                    StartEnabled = shipProcess.IsStartReady;
                    StartCommand.RaiseCanExecuteChanged();
                });
            };
            deviceService.PhxDataPolled += DeviceServiceOnPhxDataPolled;
        }

        private void ShipProcessOnH2ProgressChanged(object sender, EventArgs eventArgs)
        {
            H2Progress = shipProcess.H2Progress;
        }

        private void ShipProcessOnBatteryProgressChanged(object sender, EventArgs eventArgs)
        {
            BatteryProgress = shipProcess.BatteryProgress;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            deviceService.PhxDataPolled -= DeviceServiceOnPhxDataPolled;
            // Exact text match; any other status, including null before the first one arrives,
            // leads to Cancel.
            if (shipProcess.Status != "Done")
            {
                shipProcess.Cancel();
            }
            loggingService.Info("ShipPageViewModel OnNavigatedFrom");
        }

        private void ShipProcessOnStatusChanged(object sender, EventArgs eventArgs)
        {
            Status = shipProcess.Status;
        }

        private void DeviceServiceOnPhxDataPolled(object sender, DataPolledEventArgs dataPolledEventArgs)
        {
            var props = dataPolledEventArgs.PhxProperties;
            // These two keys and HPH2 come from PropertySelector constants, while LPH2 and
            // NeedleValve use literal key strings.
            BatteryStatus = props[PropertySelector.BatteryStatus];
            // The unit reports dot-decimal text, so both numeric fields are parsed whatever the
            // phone's culture; LPH2 and NeedleValve are shown as raw strings.
            BatteryCharge = decimal.Parse(props[PropertySelector.BatteryCharge], CultureInfo.InvariantCulture);
            // Uses the fixed PropertySelector.HPH2 key here, not a name chosen by serial number.
            HPH2 = decimal.Parse(props[PropertySelector.HPH2], CultureInfo.InvariantCulture);
            Lph2 = props["LPH2"];
            Steps = props["NeedleValve"];
        }
    }
}

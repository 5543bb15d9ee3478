/*
 * Runs a shipping process for a device passed in navigation and shows its progress. On each visit
 * it builds a Ship21Process from the factory, copies the process's readiness, status and H2
 * progress into bindable properties, and shows the H2 value from each device poll. Start runs the
 * process on a pool thread with the store toggle's value, and Done goes back two pages. Leaving
 * the page removes the poll handler and cancels the process unless its status is "Done".
 * OnNavigatedTo must run before Start, because it sets both the device and the process.
 */
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Prism.Commands;
using Prism.Navigation;
using Phx42.Commands;
using Phx42.Processes;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Phx42.Services;
using Cyvotro.Common.Services;

namespace Phx42.ViewModels
{
    public class Ship21PageViewModel : BaseViewModel
    {
        /// <summary>
        /// Builds a new process tied to the given device; called once in each OnNavigatedTo.
        /// </summary>
        private readonly Func<IPhxDeviceService, Ship21Process> shipProcessFunc;
        private readonly INavigationService navigationService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly ILoggingService loggingService;
        private Ship21Process shipProcess;
        private IPhxDeviceService deviceService;
        private decimal hph2;
        private string status;
        private bool startEnabled;
        private bool storeToggleEnabled;
        private bool storeToggle;
        private bool storeToggleVisible;
        private string serialNumber;
        private double h2Progress;
        private bool isInternationalShipping;
        private bool isDoneEnabled;
        private bool isDoneVisible;
        private bool isStartVisible;

        public Ship21PageViewModel(Func<IPhxDeviceService, Ship21Process> shipProcessFunc, INavigationService navigationService, IMainThreadInvoker mainThreadInvoker, ILoggingService loggingService)
        {
            this.shipProcessFunc = shipProcessFunc;
            this.navigationService = navigationService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.loggingService = loggingService;
            // Each command's can-execute reads a flag. The IsDoneEnabled setter and the explicit
            // calls in OnNavigatedTo raise RaiseCanExecuteChanged so the buttons follow those
            // flags.
            DoneCommand = new DelegateCommand(ExecuteDoneCommand, () => IsDoneEnabled);
            StartCommand = new AsyncCommand(ExecuteStartCommand, () => StartEnabled);
            StoreToggleEnabled = true;
            StoreToggleVisible = false;
            // Start stays disabled until OnNavigatedTo reads the process's IsStartReady.
            StartEnabled = false;
            IsStartVisible = true;
            IsDoneEnabled = false;
        }

        public double H2Progress
        {
            get => h2Progress;
            protected set => SetProperty(ref h2Progress, value);
        }

        public string SerialNumber
        {
            get => serialNumber;
            protected set => SetProperty(ref serialNumber, value);
        }

        public string Status
        {
            get => status;
            protected set
            {
                SetProperty(ref status, value);
                // Exact, case-sensitive match on "Done"; any other status leaves IsDoneEnabled
                // unchanged, so this setter can enable Done but never disable it.
                if (status == "Done")
                {
                    IsDoneEnabled = true;
                }
            }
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
                // Runs on every write, even when SetProperty finds the value unchanged, so the
                // Done command always re-reads this flag.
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

        private async void ExecuteDoneCommand()
        {
            loggingService.Info("DONE pressed.");
            loggingService.Info("Navigating back");
            // Two pops, the second starting only after the first finishes, so navigation lands two
            // pages back from this one.
            await navigationService.GoBackAsync();
            await navigationService.GoBackAsync();
        }

        /// <summary>
        /// Locks the UI first: Start is hidden, Done is shown but disabled, and the store toggle is
        /// frozen. StoreToggle is read once when the run starts. IsDoneEnabled is set from the pool
        /// thread once Start returns, whatever status the process ended with. If Start throws, the
        /// exception comes out of the await before IsDoneEnabled and the end marker are reached.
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
                await shipProcess.Start(StoreToggle);
                IsDoneEnabled = true;
            });
            deviceService.WriteToPhxLog("End Ship Process");
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            loggingService.Info("Ship21PageViewModel OnNavigatedTo");
            // Reset on every visit; the setter also refreshes the Done command.
            IsDoneEnabled = false;
            deviceService = parameters["device"] as IPhxDeviceService;
            SerialNumber = deviceService.SerialNumber;
            // Built from the device read just above, so deviceService must not be null at this
            // point.
            shipProcess = shipProcessFunc(deviceService);
            StartEnabled = shipProcess.IsStartReady;
            StartCommand.RaiseCanExecuteChanged();
            shipProcess.StatusChanged += ShipProcessOnStatusChanged;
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
            // Removed again in OnNavigatedFrom.
            deviceService.PhxDataPolled += DeviceServiceOnPhxDataPolled;
        }

        private void ShipProcessOnH2ProgressChanged(object sender, EventArgs eventArgs)
        {
            H2Progress = shipProcess.H2Progress;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            deviceService.PhxDataPolled -= DeviceServiceOnPhxDataPolled;
            // Compared as exact text; any other value, including null before the first status
            // arrives, leads to Cancel.
            if (shipProcess.Status != "Done")
            {
                shipProcess.Cancel();
            }
            loggingService.Info("Ship21PageViewModel OnNavigatedFrom");
        }

        private void ShipProcessOnStatusChanged(object sender, EventArgs eventArgs)
        {
            Status = shipProcess.Status;
        }

        private void DeviceServiceOnPhxDataPolled(object sender, DataPolledEventArgs dataPolledEventArgs)
        {
            // Text that decimal.Parse cannot read as a number makes it throw inside this handler.
            var props = dataPolledEventArgs.PhxProperties;
            // The unit reports dot-decimal text, read under the key this unit gives the H2 value.
            HPH2 = decimal.Parse(props[PropertySelector.GetPropertyName(deviceService.SerialNumber, PropertySelector.HPH2)], CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Drives the device discovery screen: it scans for nearby devices, lists those whose serial starts
 * with "phx", and when the user connects it pushes configuration to the instrument before opening
 * the readings page. RefreshCommand stops any running scan, clears the list and restarts discovery
 * after a five-second pause, while DevicesFound events fill Devices and each added Phx42 is
 * recorded with the last known location. ConnectCommand makes up to three Connect attempts, and
 * the device's Connected event drives SelectedDeviceOnConnected. That handler loads unit and
 * product settings from ewService, falling back to the local repositories and then to a fixed wifi
 * network, writes them to the device, checks the echoed values and navigates on. Shared state
 * includes the static StaticData fields and the shouldStop and refresh flags that gate the
 * scan-complete status.
 */
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Newtonsoft.Json;
using Phx42.Commands;
using Phx42.Models;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using Prism.Services;
using DryIoc;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.ComponentModel;

namespace Phx42.ViewModels
{
    public class DeviceDiscoveryPageViewModel : BaseViewModel
    {
        private readonly IDeviceManagerService deviceManagerService;
        private readonly INavigationService navigationService;
        private readonly IPhx42LastSeenRepository phx42LastSeenRepository;
        private readonly ILocationService locationService;
        private readonly IPageDialogService dialogService;
        private readonly IEWService ewService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly IErrorReportingService errorReportingService;
        private readonly IUnitSettingsRepository unitSettingsRepository;
        private readonly IProductSettingsRepository productSettingsRepository;
        private readonly ISettingsRepository settingsRepository;
        private readonly IAlarmService alarmService;
        private readonly ILoggingService loggingService;
        private readonly IWifiConnector wifiConnector;
        private readonly IFileManager fileManager;
        private readonly CalibrationInfoRepository calibrationInfoRepository;

        /// <summary>
        /// Backing field for SelectedDevice; assign through the property so the Connected handler
        /// moves with it. Many steps in SelectedDeviceOnConnected read this field directly, some on
        /// worker tasks, so changing the selection while initialisation runs changes which device
        /// those steps address.
        /// </summary>
        private IPhxDeviceService selectedDevice;
        private bool canConnect;
        private string status;

        // Used for secret settings page
        int secretTapCount;

        /// <summary>
        /// Set by ExecuteRefreshCommand when it stops a running scan, so the next
        /// DevicesFoundComplete is swallowed once and the flag cleared, rather than reporting the
        /// stopped scan as complete.
        /// </summary>
        private bool shouldStop;
        /// <summary>
        /// True while the background part of a refresh waits and restarts discovery; completion
        /// events arriving in that window leave Status untouched.
        /// </summary>
        private bool refresh;

        /// <summary>
        /// Null when the selected device is not a Phx42; SelectedDeviceOnConnected only uses it
        /// after the early return that handles that case.
        /// </summary>
        private IPhx42DeviceService selectedPhx42Device => selectedDevice as IPhx42DeviceService;
        /// <summary>
        /// List shown to the user; additions come from DeviceManagerServiceOnDevicesFound on the
        /// main thread, and every Add also writes a last-seen record through
        /// DevicesOnCollectionChanged.
        /// </summary>
        public ObservableCollection<IPhxDeviceService> Devices { get; protected set; }
        public DelegateCommand RefreshCommand { get; protected set; }

        /// <summary>
        /// Setting a new device unhooks Connected from the previous one first, so only the current
        /// selection can start initialisation; CanConnect follows whether anything is selected and
        /// becomes false for null.
        /// </summary>
        public IPhxDeviceService SelectedDevice
        {
            get => selectedDevice;
            set
            {
                if (selectedDevice != null)
                {
                    selectedDevice.Connected -= SelectedDeviceOnConnected;
                }

                selectedDevice = value;

                if (selectedDevice != null)
                {
                    selectedDevice.Connected += SelectedDeviceOnConnected;
                }

                CanConnect = selectedDevice != null;
            }
        }

        public string AppVersion { get; protected set; }

        /// <summary>
        /// Progress text shown on the page; it is set from worker tasks as well as the UI thread,
        /// and DeviceManagerServiceOnDevicesFoundComplete compares it with the searching text to
        /// decide whether to report completion.
        /// </summary>
        public string Status
        {
            get => status;
            protected set => SetProperty(ref status, value);
        }

        public bool CanConnect
        {
            get => canConnect;
            protected set => SetProperty(ref canConnect, value);
        }

        public AsyncCommand ConnectCommand { get; protected set; }
        public DelegateCommand SecretCommand { get; protected set; }

        /// <summary>
        /// Wires services, seeds the alarm threshold and starts discovery at once.
        /// settingsRepository.GetAll() must return at least one entry, because index 0 is read
        /// without a check and an empty result throws here.
        /// </summary>
        public DeviceDiscoveryPageViewModel(IDeviceManagerService deviceManagerService,
            INavigationService navigationService,
            IPhx42LastSeenRepository phx42LastSeenRepository,
            ILocationService locationService,
            IPageDialogService dialogService,
            IEWService ewService,
            IMainThreadInvoker mainThreadInvoker,
            IErrorReportingService errorReportingService,
            IUnitSettingsRepository unitSettingsRepository,
            IProductSettingsRepository productSettingsRepository,
            ISettingsRepository settingsRepository,
            IAlarmService alarmService,
            IAppInfoService appInfoService,
            ILoggingService loggingService,
            IWifiConnector wifiConnector,
            IFileManager fileManager,
            CalibrationInfoRepository calibrationInfoRepository)
        {
            this.deviceManagerService = deviceManagerService;
            this.navigationService = navigationService;
            this.phx42LastSeenRepository = phx42LastSeenRepository;
            this.locationService = locationService;
            this.dialogService = dialogService;
            this.ewService = ewService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.errorReportingService = errorReportingService;
            this.unitSettingsRepository = unitSettingsRepository;
            this.productSettingsRepository = productSettingsRepository;
            this.settingsRepository = settingsRepository;
            this.alarmService = alarmService;
            this.loggingService = loggingService;
            this.wifiConnector = wifiConnector;
            this.fileManager = fileManager;
            this.calibrationInfoRepository = calibrationInfoRepository;

            AppVersion = appInfoService.AppVersionName;
            loggingService.Info("App version: " + AppVersion);

            alarmService.PpmAlarm = settingsRepository.GetAll()[0].PpmAlarm;

            Devices = new ObservableCollection<IPhxDeviceService>();
            RefreshCommand = new DelegateCommand(ExecuteRefreshCommand);
            ConnectCommand = new AsyncCommand(ExecuteConnectCommand);
            SecretCommand = new DelegateCommand(ExecuteSecretCommand);

            // Subscriptions are made before RefreshCommand runs, so results from the first scan
            // reach the handlers.
            deviceManagerService.DevicesFound += DeviceManagerServiceOnDevicesFound;
            deviceManagerService.DevicesFoundComplete += DeviceManagerServiceOnDevicesFoundComplete;

            // Every device added to the list is recorded as last seen; Clear raises a Reset
            // change, which that handler ignores.
            Devices.CollectionChanged += DevicesOnCollectionChanged;

            // Starts the first scan; this returns quickly because the five-second wait and the
            // FindDevices call run on a worker task.
            RefreshCommand.Execute();

            // Clears any stop flag the first refresh may have set, so the next completion event
            // updates Status instead of being swallowed.
            shouldStop = false;
        }

        /// <summary>
        /// Counts taps; the eighth tap resets the counter and opens the secret page, so taps one to
        /// seven do nothing visible and tap sixteen opens it again.
        /// </summary>
        private void ExecuteSecretCommand()
        {
            secretTapCount++;
            if (secretTapCount >= 8)
            {
                secretTapCount = 0;
                navigationService.NavigateAsync(KnownUris.SecretPage);
            }
        }

        /// <summary>
        /// Turns the searching status into the search-complete status when discovery ends, behind
        /// three gates. A pending stop swallows exactly one event and clears the flag. An event
        /// during the refresh wait is ignored. Only the searching text is replaced, so a status
        /// such as "Connecting..." set in the meantime stays.
        /// </summary>
        private void DeviceManagerServiceOnDevicesFoundComplete(object sender, EventArgs eventArgs)
        {
            if (shouldStop)
            {
                shouldStop = false;
                return;
            }

            if (refresh)
            {
                return;
            }

            if (Status == AppResources.SearchingForDevices)
            {
                Status = AppResources.SearchComplete;
                loggingService.Info("Status = Search Complete");
            }
        }

        /// <summary>
        /// Writes one last-seen record per newly added Phx42, stamped with the location service's
        /// last known location. Without a location it uses the current time and coordinates 0,0;
        /// non-Phx42 devices in the batch are skipped by OfType.
        /// </summary>
        private void DevicesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                LocationInfo lastLocation = locationService.LastLocation;
                DateTime date = lastLocation?.LocationRetrievedDateTime ?? DateTime.Now;
                double lat = lastLocation?.Latitude ?? 0.0;
                double lon = lastLocation?.Longitude ?? 0.0;

                foreach (IPhx42DeviceService newDevice in args.NewItems
                    .OfType<IPhx42DeviceService>())
                {
                    var lastSeen = new Phx42LastSeen
                    {
                        SerialId = newDevice.SerialNumber,
                        LastSeen = date,
                        Latitude = (decimal)lat,
                        Longitude = (decimal)lon
                    };

                    // Records accumulate here until a successful initialisation sends all of them
                    // through ewService.SendRecentPhx42Info and then deletes them.
                    phx42LastSeenRepository.InsertOrUpdate(lastSeen);
                }
            }
        }

        /// <summary>
        /// Runs when the selected device reports a connection and blocks its calling thread
        /// throughout. Settings are fetched within a 30-second limit, written to the device, read
        /// back and compared; follow-up uploads are then started on worker tasks and the app
        /// navigates to the readings page. Failure paths end in a dialog, a disconnect, a rescan or
        /// just a log entry, and every one of them returns before navigation.
        /// </summary>
        private void SelectedDeviceOnConnected(DeviceEventArgs args)
        {
            // Becomes true only when the settings came from ewService; later it decides between
            // comparing parameter versions and fetching firmware versions.
            bool internetConnection = false;

            selectedDevice.Application = "phxApp";

            // Non-Phx42 devices skip configuration entirely: the code only probes ewService to set
            // the internet flag and then opens the readings page.
            if (!(selectedDevice is IPhx42DeviceService))
            {
                // Evaluates to false here, because the surrounding test has already established
                // that the device is not a Phx42.
                StaticData.IsPhx42 = selectedDevice is IPhx42DeviceService;
                StaticData.CurrentDevice = selectedDevice;
                var navParams = new NavigationParameters();

                StaticData.CurrentDevice = SelectedDevice;

                // Any exception from the probe is ignored; the internet flag is set only when
                // settings come back non-null, and otherwise keeps whatever value it had.
                try
                {
                    ProductSettings ps = ewService.GetProductSettings();
                    if (ps != null)
                    {
                        StaticData.InternetConnection = true;
                    }
                }
                catch (Exception e)
                {

                }

                navParams.Add("device", selectedDevice);
                // Navigation is dispatched through mainThreadInvoker so it runs on the main thread
                // whichever thread raised Connected.
                mainThreadInvoker.BeginInvoke(() =>
                    navigationService.NavigateAsync("LimitedReadingsPage", navParams));
                return;
            }
            else
            {
                // A serial containing "SIM" takes the same shortcut as a non-Phx42 device, with no
                // settings download, internet probe or device writes.
                if (SelectedDevice.SerialNumber.Contains("SIM"))
                {
                    StaticData.IsPhx42 = selectedDevice is IPhx42DeviceService;
                    StaticData.CurrentDevice = selectedDevice;

                    var navParams = new NavigationParameters();

                    navParams.Add("device", selectedDevice);
                    mainThreadInvoker.BeginInvoke(() =>
                        navigationService.NavigateAsync("LimitedReadingsPage", navParams));
                    return;
                }
            }

            Status = AppResources.InitializingDevice + " 0%";
            loggingService.Info("Status = Initializing Device - 0%");


            ProductSettings productSettings = null;
            UnitSettings unitSettings = null;
            bool sendInfoToPhx = false;
            // A serial containing "--" sends the unit down the rename path: instead of configuring
            // it, the code looks up a serial from the last four characters and sets that as the
            // Bluetooth name.
            bool wrongSerial = selectedDevice.SerialNumber
                .Contains("--");
            bool newSerialSet = false;
            string newSerial = "";

            // Default instance kept only if the device is never read; the read at the sync step
            // replaces it, and its P2InH is uploaded afterwards.
            ShutdownThresholds shutdownThresholds = new ShutdownThresholds();

            try
            {
                bool error = false;

                // Fetching runs on a worker task so it can be bounded by the 30-second timeout
                // below; exceptions inside are caught and turned into the error flag instead of
                // escaping the task.
                var task = Task.Run(() =>
                {
                    try
                    {
                        loggingService.Info("Getting settings from Customer Support Portal");

                        // Product settings are fetched first; if this call throws, nothing else in
                        // the task runs and error is set.
                        productSettings = ewService.GetProductSettings();
                        // Fixing the id at 1 keeps product settings under a single key; the
                        // database fallback below reads the first stored row.
                        productSettings.Id = 1;

                        Status = AppResources.InitializingDevice
                    + " 20%";

                        loggingService.Info("Status = Initializing Device - 20%");

                        if (wrongSerial)
                        {
                            Status = "Retrieving serial number from Support Portal.";
                            // Only the last four characters are sent. For a serial shorter than
                            // four characters Substring throws, error is set, and the outer
                            // handler logs and returns because wrongSerial is true.
                            newSerial = ewService.GetSerialNumber(
                 selectedDevice.SerialNumber.Substring(selectedDevice.SerialNumber.Length - 4, 4));

                            Status = "Setting correct serial number.";

                            selectedPhx42Device.SetBluetoothName(newSerial);

                            newSerialSet = true;

                            Status = "New device serial set.";

                            // Leaves the task early with newSerialSet true, so the
                            // missing-settings check is skipped and the rename dialog is shown
                            // instead of configuring.
                            return;
                        }


                        unitSettings = ewService.GetUnitSettings(selectedDevice.SerialNumber);
                        // Rounds to four decimal places, e.g. 1.234567 becomes 1.2346, before the
                        // values are stored and sent to the device.
                        unitSettings.P1InHMax = Math.Round(unitSettings.P1InHMax, 4);
                        unitSettings.P1InHMin = Math.Round(unitSettings.P1InHMin, 4);
                        unitSettings.P2InLow = Math.Round(unitSettings.P2InLow, 4);

                        Status = AppResources.InitializingDevice
                    + " 40%";

                        loggingService.Info("Status = Initializing Device - 40%");
                        internetConnection = true;
                        StaticData.InternetConnection = true;

                        // Both repository writes are retried together up to three times. A failure
                        // in either counts as one try, so three failures throw and the settings
                        // are treated as unavailable.
                        bool success = false;
                        int tries = 0;
                        while (!success && tries < 3)
                        {

                            try
                            {
                                unitSettingsRepository.InsertOrUpdate(unitSettings);
                                productSettingsRepository.InsertOrUpdate(productSettings);
                                success = true;
                            }
                            catch (Exception e)
                            {
                                loggingService.Error(e.Message);
                                tries++;
                            }
                        }

                        if (!success)
                        {
                           throw new Exception("Error writing data to the database");
                        }

                        loggingService.Info("Settings successfully retrieved from Customer Support Portal");

                    }
                    catch (Exception e)
                    {
                        loggingService.Info("Error: " + e.Message);
                        error = true;
                    }
                });

                // Blocks for up to 30 seconds. If the delay finishes first, the timeout exception
                // routes into the fallback chain below, while the worker task keeps running on its
                // own.
                var finishedTask = Task.WhenAny(task, Task.Delay(30000));
                finishedTask.Wait();
                if (finishedTask.Result != task)
                {
                    throw new Exception("Timeout waiting for settings from Customer Support Portal.");
                }

                // After a completed rename unitSettings is still null, so the missing-settings
                // check applies only when no rename happened.
                if (!newSerialSet)
                {
                    if (error || unitSettings == null || productSettings == null)
                    {
                        throw new Exception("Could not get values from Customer Support Portal");
                    }
                }
            }
            catch (Exception e)
            {

                // First fallback: reuse the settings saved by an earlier successful connection. A
                // device on the rename path is not configured from the database; the method only
                // logs and returns, and the device stays connected.
                try
                {
                    loggingService.Error(e.Message);
                    loggingService.Error(e.StackTrace);

                    if (wrongSerial)
                    {
                        loggingService.Info("Customer Support Portal not reachable or error, device has incorrect serial");
                        return;
                    }

                    loggingService.Info("Customer Support Portal not reachable or error, getting settings from app database");

                    // Throws when no product settings row exists, which moves on to the wifi
                    // fallback; unitSettings takes whatever GetBySerial returns.
                    productSettings = productSettingsRepository.GetAll()[0];
                    unitSettings = unitSettingsRepository.GetBySerial(selectedDevice.SerialNumber);

                    loggingService.Info("Settings successfully retrieved from database");


                }
                catch
                {
                    // Second fallback: join a fixed wifi network, wait one second, then repeat the
                    // download and save steps of the primary path. This attempt runs on the
                    // current thread without the 30-second limit.
                    try
                    {
                        loggingService.Info("Connecting to FieldNet wifi");
                        // Whether the join worked is not checked; if it did not, the download
                        // below throws and the last-resort handler runs.
                        wifiConnector.ConnectToWifi("FieldNet", "WIFI_PASSWORD_PLACEHOLDER");
                        Task.Delay(1000).Wait();

                        loggingService.Info("Getting settings from Customer Support Portal");

                        productSettings = ewService.GetProductSettings();
                        productSettings.Id = 1;

                        Status = AppResources.InitializingDevice
                    + " 20%";

                        loggingService.Info("Status = Initializing Device - 20%");

                        unitSettings = ewService.GetUnitSettings(selectedDevice.SerialNumber);

                        Status = AppResources.InitializingDevice
                        + " 40%";

                        loggingService.Info("Status = Initializing Device - 40%");
                        internetConnection = true;
                        StaticData.InternetConnection = true;

                        bool success = false;
                        int tries = 0;
                        while (!success && tries < 3)
                        {

                            try
                            {
                                unitSettingsRepository.InsertOrUpdate(unitSettings);
                                productSettingsRepository.InsertOrUpdate(productSettings);
                                success = true;
                            }
                            catch(Exception e2)
                            {
                                loggingService.Error(e2.Message);
                                tries++;
                            }
                        }

                        if(!success)
                        {
                            throw new Exception("Error writing data to the database");
                        }

                        loggingService.Info("Settings successfully retrieved from Customer Support Portal");

                    }
                    catch(Exception ex)
                    {
                        loggingService.Info(ex.Message);
                        loggingService.Info(ex.StackTrace);
                        mainThreadInvoker.BeginInvoke(() =>
                              dialogService.DisplayAlertAsync(AppResources.Error,
                                  "Need an Internet connection with access to support-portal.example to connect to this unit", AppResources.OK));
                        SelectedDevice.Disconnect();

                        Status = AppResources.Disconnected;

                        loggingService.Info("Status = Disconnected");

                        return;
                    }
                }
            }

            // Both flags true means the rename went through; the dialog asks the user to reconnect
            // under the new name, and a fresh scan rebuilds the list.
            if (wrongSerial & newSerialSet)
            {
                mainThreadInvoker.BeginInvoke(() =>
                              dialogService.DisplayAlertAsync("Reconnect", "New bluetooth name has been set '" + newSerial + "'.  You must reconnect to the device.", AppResources.OK));

                // Runs the refresh directly on this thread; its scan restart still happens on a
                // worker task.
                ExecuteRefreshCommand();

                return;
            }

            try
            {
                loggingService.Info("Unit Settings: " + JsonConvert.SerializeObject(unitSettings));
                loggingService.Info("Product Settings " + JsonConvert.SerializeObject(productSettings));
                int tries = 1;
                bool settingsMatch = false;
                bool success = true;
                // The device clock is set to the phone's local time before anything else is read
                // or written.
                selectedPhx42Device.SetTime(DateTime.Now);

                // Calibrations sync in one direction per connection. If the device holds none, or
                // only invalid ones, the stored copies for this serial are written back to it by
                // index; otherwise the device's set is saved to the repository.
                PpmCalibrationInfo[] phxCals = selectedPhx42Device.GetAllCalibrations();

                if (phxCals.Length == 0 || phxCals.All(c => !c.IsValid))
                {
                    var storedCals = calibrationInfoRepository.GetCalibrations(selectedPhx42Device.SerialNumber);

                    foreach (var cal in storedCals)
                    {
                        selectedPhx42Device.SetCalibrationAtIndex((int)cal.Ppm, (decimal)cal.FidCurrent, cal.Index,
                            cal.Timestamp, cal.IsFactoryCal);
                    }
                }
                else
                {
                    // Copies every field, invalid entries included, keyed by this serial.
                    calibrationInfoRepository.SaveAll(selectedPhx42Device.SerialNumber, phxCals.Select(c => new CalibrationInfo()
                    {
                        FidCurrent = c.FidCurrent,
                        H2Pressure = c.H2Pressure,
                        Index = c.Index,
                        IsFactoryCal = c.IsFactoryCal,
                        IsValid = c.IsValid,
                        Phx42Serial = selectedPhx42Device.SerialNumber,
                        Ppm = c.Ppm,
                        Timestamp = c.Timestamp
                    }).ToArray());
                }

                // Read on every connection, even when the update is skipped; its P2InH is uploaded
                // afterwards.
                shutdownThresholds = selectedPhx42Device.GetShutdownThresholds();

                loggingService.Info($"SSTH from device:  P1InMin: {shutdownThresholds.P2InHMin}, P1InMax: {shutdownThresholds.P2InHMax} "
                    + $"P1INH:{shutdownThresholds.P2InH}");

                bool skipUpdate = false;

                // Offline, meaning the settings came from the database, writes are skipped when
                // the device's parameter version is the same as or newer than the stored one, so
                // equal versions count as current. Online, the settings are always written and the
                // firmware version list is refreshed.
                if (!internetConnection)
                {
                    // Reached only offline, where unitSettings came from the database.
                    DateTime current = selectedPhx42Device.ReadParamVersion();

                    loggingService.Info($"Current ParamVersion = {current};  UnitSettings ParamVersion = {unitSettings.VersionDate.ToString("d")}");
                    if (current >= unitSettings.VersionDate)
                    {
                        loggingService.Info("Current ParamVersion is later than UnitSettings ParamVersion... skipping update");
                        skipUpdate = true;
                    }
                }
                else
                {
                    StaticData.FirmwareVersions = ewService.GetFirmwareVersions();
                }

                if (!skipUpdate)
                {

                    try
                    {
                        // Each battery fuel gauge register is written and read back until the hex
                        // string matches, up to three tries. One register still failing after
                        // three tries aborts the remaining registers and sets sendInfoToPhx for
                        // the warning dialog.
                        if (unitSettings.BatteryFuelSettings != null)
                        {
                            loggingService.Info("Battery Fuel settings found");
                            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in unitSettings.BatteryFuelSettings)
                            {
                                int registerTries = 0;
                                bool registerVerified = false;
                                for (; !registerVerified && registerTries < 3; registerTries++)
                                {
                                    // Keys are hex register numbers, e.g. "1A" parses to 26;
                                    // values are hex strings with two characters per byte, so a
                                    // four-character value is read back as two bytes.
                                    int register = int.Parse(pair.Key, System.Globalization.NumberStyles.HexNumber);
                                    loggingService.Info($"Writing to battery chip: {register} - {pair.Value}");
                                    selectedDevice.WriteToBatteryFuelGaugeChip(register, pair.Value);
                                    string response = selectedDevice.ReadFromBatteryFuelGaugeChip(register, pair.Value.Length / 2);
                                    // The reply is compared as text, so spaces are removed first;
                                    // any other formatting difference counts as a failed try.
                                    response = response.Replace(" ", "");
                                    loggingService.Info($"Received from battery chip: {register} - {response}");
                                    registerVerified = response == pair.Value;
                                }

                                if (!registerVerified)
                                {
                                    success = false;
                                    throw new Exception("Error writing battery fuel settings");
                                }

                            }

                            // Reached only when every register verified, because a failure throws
                            // before this point; only then are the battery parameters removed
                            // through ewService.
                            if (success)
                            {
                                ewService.DeleteBatteryParams(selectedDevice.SerialNumber);
                            }
                        }
                        else
                        {
                            loggingService.Info("Battery fuel settings not found");
                        }

                    }
                    catch (Exception e)
                    {
                        loggingService.Error(e.Message);
                        loggingService.Error(e.StackTrace);
                        sendInfoToPhx = true;
                    }

                    // Reports the newest calibration on the device when it is later than the date
                    // ewService holds. Entries with a null timestamp count as a fixed early date;
                    // an empty list makes Max throw, which is caught and only logged.
                    if (internetConnection)
                    {
                        try
                        {
                            var deviceCals = selectedPhx42Device.GetAllCalibrations();

                            loggingService.Info("Calibrations from device");
                            foreach (PpmCalibrationInfo cal in deviceCals)
                            {
                                loggingService.Info(cal.Timestamp);
                            }

                            // Timestamps must match yyyy/MM/dd_HH:mm:ss exactly; any other format
                            // throws and skips the date update.
                            DateTime maxCalDate = deviceCals.Max((p) => p != null && p.Timestamp != null ? DateTime.ParseExact(p.Timestamp, "yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture) : new DateTime(1900, 1, 1));

                            loggingService.Info("Max cal date: " + maxCalDate.ToString());
                            loggingService.Info("unit settings cal date: " + unitSettings.DateLastCal.ToString());
                            if (maxCalDate > unitSettings.DateLastCal)
                            {
                                // Only a later device date is sent; an equal or earlier one leaves
                                // the stored date unchanged.
                                ewService.UpdateLastCalDate(selectedDevice.SerialNumber, maxCalDate);
                            }
                        }
                        catch (Exception e)
                        {
                            loggingService.Error(e.Message);
                            loggingService.Error(e.StackTrace);
                        }

                    }

                    // Write-and-verify loop: tries starts at 1 and rises on each mismatch, so at
                    // most three passes run. Three mismatches leave tries at 4, which shows the
                    // self-check alert and ends the loop; initialisation then continues to
                    // Complete anyway.
                    while (!settingsMatch && tries <= 3)
                    {
                        // Assumed true for this pass and cleared only by the comparison at the end
                        // of it.
                        settingsMatch = true;
                        loggingService.Info("Set Battery Max = " + unitSettings.SetBatteryMax.ToString());
                        try
                        {
                            //Battery always needs charge accumulator reset if it is above the maximum since we count on it during operation
                            if (unitSettings.SetBatteryMax)
                            {
                                // Register 16 is read as two bytes of hex; e.g. a reply "1A 00"
                                // becomes 1A00 = 6656, which is above 6400, so it is rewritten.
                                // The written string 1900, read as hex, equals 6400.
                                string resp = selectedDevice.ReadFromBatteryFuelGaugeChip(16, 2);
                                loggingService.Info("Received " + resp + " from battery.");
                                resp = resp.Trim().Replace(" ", "");
                                int charge = int.Parse(resp, NumberStyles.HexNumber);
                                loggingService.Info("ChargeAcc = " + charge.ToString());
                                if (charge > 6400)
                                {
                                    selectedDevice.WriteToBatteryFuelGaugeChip(16, "1900");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            loggingService.Error(e.Message);
                            loggingService.Error(e.StackTrace);
                            sendInfoToPhx = true;
                        }
                        ;

                        // Error reporting is paused around the SetPegControl and
                        // SetBarometerFactor writes; both catch their own exceptions, so Enable
                        // below is always reached.
                        errorReportingService.Disable();

                        try
                        {
                            selectedPhx42Device.SetPegControl(unitSettings.PegControl,
                            unitSettings.PegTgtPa,
                            unitSettings.PegTgt,
                            unitSettings.PegPa,
                            unitSettings.PegTemp);
                        }
                        catch (Exception e)
                        {
                            loggingService.Info(e.Message);
                        }

                       try
                        {
                            selectedPhx42Device.SetBarometerFactor(unitSettings.BarometerFactor);
                        }
                        catch (Exception e)
                        {
                            loggingService.Info(e.Message);
                        }

                        errorReportingService.Enable();

                        // From here the writes have no catch of their own; any failure jumps to
                        // the outer handler and aborts the connection.
                        selectedPhx42Device.SetWarmupTime(unitSettings.WarmupTime);
                        // Passes only LPH2Tolerance and Lph2Setpoint; the five leading parameters
                        // are left null.
                        selectedPhx42Device.SetH2Clc(null, null, null, null, null, (double?)unitSettings.LPH2Tolerance, (double?)unitSettings.Lph2Setpoint);
                        // Thirteen values, two of them from productSettings; each is later
                        // compared with the matching named field of the parameters read back next.
                        selectedPhx42Device.SetAutoIgniteParameters((double)unitSettings.SampleSetpoint,
                            (double)unitSettings.CombustionSetpoint,
                            (double)unitSettings.Lph2Setpoint,
                            (double)productSettings.PressureStabilizationTime,
                            (double)unitSettings.SamplePumpStabilization,
                            (double)unitSettings.CombustionPumpStabilization,
                            (double)unitSettings.Lph2Stabilization,
                            (double)productSettings.GlowPowerLevel,
                            (double)unitSettings.CombustionPumpOff,
                            (double)unitSettings.GlowPlug,
                            (double)unitSettings.IgnitionTimer,
                            (double)unitSettings.MinTemp,
                            (double)unitSettings.PumpB);

                        // Read back right after the write; this snapshot is what the match check
                        // at the end of the pass uses.
                        var autoignite = selectedPhx42Device.GetAutoIgnitionParameters();

                        loggingService.Info("Recived Auto Ignite params from phx42: " + JsonConvert.SerializeObject(autoignite));

                        Status = AppResources.InitializingDevice
                            + " 60%";

                        loggingService.Info("Status = Initializing Device - 60%");

                        // The version written here is what a later offline connection compares
                        // through ReadParamVersion.
                        selectedPhx42Device.SetParamVersion(unitSettings.VersionDate);
                        selectedPhx42Device.SetH2TargetComp(unitSettings.H2TargetCompIsCase,
                            (double)unitSettings.H2TargetCompRef,
                            (double)unitSettings.H2TargetCompPos,
                            (double)unitSettings.H2TargetCompNeg);
                        selectedPhx42Device.SetP1TargetComp(unitSettings.P1TargetCompIsCase,
                            (double)unitSettings.P1TargetCompRef,
                            (double)unitSettings.P1TargetCompPos,
                            (double)unitSettings.P1TargetCompNeg);
                        selectedPhx42Device.SetP2TargetComp(unitSettings.P2TargetCompIsCase,
                            (double)unitSettings.P2TargetCompRef,
                            (double)unitSettings.P2TargetCompPos,
                            (double)unitSettings.P2TargetCompNeg);
                        Status = AppResources.InitializingDevice
                    + " 80%";

                        loggingService.Info("Status = Initializing Device - 80%");

                        // Both branches first send only the P1InH limits and tolerate a code 1
                        // rejection of that message, then send the full set. They differ only in
                        // the second argument, which carries P2InHigh when ResetP2InH is set and
                        // null otherwise.
                        if (unitSettings.ResetP2InH)
                        {
                            try
                            {
                                selectedPhx42Device.SetShutdownThresholds(
                             null,
                             null,
                             unitSettings.P1InHMin,
                             unitSettings.P1InHMax,
                             null,
                             null,
                             null,
                             null,
                             null);
                            }
                            catch (Exception e)
                            {
                                if (e.Message.Contains("code 1"))
                                {
                                    //This will happen when setting these values via a phx42 that has an old firmware
                                    loggingService.Warn("Received a code 1 when setting P1InHMin and P1InHMax. Assuming an older firmware version");
                                }
                                else
                                {
                                    // Any other failure is rethrown into the outer handler, which
                                    // shows the initialisation error and disconnects.
                                    throw e;
                                }
                            }

                            selectedPhx42Device.SetShutdownThresholds(
                                    unitSettings.P2InLow,
                                    unitSettings.P2InHigh,
                                    unitSettings.P1InHMin,
                                    unitSettings.P1InHMax,
                                    unitSettings.ChamberOverTempLimit,
                                    productSettings.NoFilterDelta,
                                    productSettings.MinFilterVacOffset,
                                    unitSettings.EnableCode24,
                                    unitSettings.LowVoltageShutdown);
                        }
                        else
                        {
                            try
                            {

                                selectedPhx42Device.SetShutdownThresholds(
                                    null,
                                    null,
                                    unitSettings.P1InHMin,
                                    unitSettings.P1InHMax,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null
                                    );
                            }
                            catch (Exception e)
                            {
                                if (e.Message.Contains("code 1"))
                                {
                                    //This will happen when setting these values via a phx42 that has an old firmware
                                    loggingService.Warn("Received a code 1 when setting P1InHMin and P1InHMax. Assuming an older firmware version");
                                }
                                else
                                {
                                    throw e;
                                }
                            }

                            selectedPhx42Device.SetShutdownThresholds(
                                unitSettings.P2InLow,
                                null,
                                unitSettings.P1InHMin,
                                unitSettings.P1InHMax,
                                unitSettings.ChamberOverTempLimit,
                                productSettings.NoFilterDelta,
                                productSettings.MinFilterVacOffset,
                                unitSettings.EnableCode24,
                                unitSettings.LowVoltageShutdown
                                );

                        }

                        // Returns the parameters the device reports back; this reply, and those
                        // from the DDC114 and FID calls below, feed the match check.
                        var pumpB = selectedPhx42Device.SetSamplePumpCLCParams((double)unitSettings.SampleSetpoint,
                            unitSettings.P1P,
                            unitSettings.P1I,
                            unitSettings.P1D,
                            (double)unitSettings.P1Ofs,
                            unitSettings.P1FF);

                        var pumpC =
                            selectedPhx42Device.SetCombustionPumpCLCParams((double)unitSettings.CombustionSetpoint,
                                unitSettings.P2P,
                                unitSettings.P2I,
                                unitSettings.P2D,
                                (double)unitSettings.P2Ofs,
                                unitSettings.P2FF);

                        loggingService.Info("Recived sample Clc params from phx42: " + JsonConvert.SerializeObject(pumpB));
                        loggingService.Info("Recived combustion Clc params from phx42: " + JsonConvert.SerializeObject(pumpC));

                        selectedPhx42Device.SetCaseThermConstants(unitSettings.CaseRPull,
                            unitSettings.CaseR25,
                            unitSettings.CaseB);
                        selectedPhx42Device.SetChamberThermConstants(unitSettings.ChamberRPull,
                            unitSettings.ChamberR25,
                            unitSettings.ChamberB);

                        var ddcs = selectedPhx42Device.SetDDC114Params (null, null, unitSettings.DDCSubtraction,
                            unitSettings.DDCTest);

                        selectedPhx42Device.SetH2Clc(unitSettings.H2Speed, unitSettings.H2Steps);

                        var fids = selectedPhx42Device.SetFIDOutputFilteringParams((double)unitSettings.FilterIIR,
                            unitSettings.FilterAvg,
                            unitSettings.RCnt,
                            unitSettings.RDelta);

                        loggingService.Info("Recived fid params from phx42: " + JsonConvert.SerializeObject(fids));

                        selectedPhx42Device.SetDriftInfo(unitSettings.Adjz, unitSettings.Adja, unitSettings.TimeNeg, null);
                        selectedPhx42Device.SetNeedleValveBacklash(unitSettings.H2Backlash);

                        Status = AppResources.InitializingDevice
                    + " 90%";

                        loggingService.Info("Status = Initializing Device - 90%");

                        selectedPhx42Device.SetLowRangeMode(unitSettings.LowRangeMode);

                        loggingService.Info("Received AutoIgniteParams: " + JsonConvert.SerializeObject(autoignite));
                        loggingService.Info("Received SampleClcParams: " + JsonConvert.SerializeObject(pumpB));
                        loggingService.Info("Received CombustionClcParams: " + JsonConvert.SerializeObject(pumpC));
                        loggingService.Info("Received FIDFilteringParams: " + JsonConvert.SerializeObject(fids));

                        // Tolerance for decimal settings cast to double: a sent setpoint of 2.50
                        // and an echo of 2.505 differ by 0.005 and match, while an echo of 2.52
                        // differs by 0.02 and triggers another pass. P, I, D, FF, DDC and average
                        // values are compared exactly.
                        var delta = .01;
                        if ((Math.Abs((double)unitSettings.CombustionSetpoint - autoignite.CombustionSetpoint) > delta ||
                            Math.Abs((double)unitSettings.SampleSetpoint - autoignite.SampleSetpoint) > delta ||
                            Math.Abs((double)unitSettings.Lph2Setpoint - autoignite.LPH2Setpoint) > delta ||
                            Math.Abs((double)productSettings.PressureStabilizationTime - autoignite.PressureStableTimeout) > delta ||
                            Math.Abs((double)unitSettings.SamplePumpStabilization - autoignite.SampleStablePressureTol) > delta ||
                            Math.Abs((double)unitSettings.CombustionPumpStabilization - autoignite.CombustionStablePressureTol) > delta ||
                            Math.Abs((double)unitSettings.Lph2Stabilization - autoignite.LPH2StableTol) > delta ||
                            Math.Abs((double)productSettings.GlowPowerLevel - autoignite.GlowPlugPowerLevel) > delta ||
                            Math.Abs((double)unitSettings.CombustionPumpOff - autoignite.CombustionOffTime) > delta ||
                            Math.Abs((double)unitSettings.GlowPlug - autoignite.GlowPlugDuration) > delta ||
                            Math.Abs((double)unitSettings.IgnitionTimer - autoignite.IgnitionTimeout) > delta ||
                            Math.Abs((double)unitSettings.MinTemp - autoignite.MinTempRise) > delta ||
                            Math.Abs((double)unitSettings.PumpB - autoignite.CombustionSlope) > delta ||

                            unitSettings.P1P != pumpB.P ||
                            unitSettings.P1I != pumpB.I ||
                            unitSettings.P1D != pumpB.D ||
                            Math.Abs((double)unitSettings.P1Ofs - pumpB.ZO) > delta ||
                            unitSettings.P1FF != pumpB.FF ||

                            unitSettings.P2P != pumpC.P ||
                            unitSettings.P2I != pumpC.I ||
                            unitSettings.P2D != pumpC.D ||
                            Math.Abs((double)unitSettings.P2Ofs - pumpC.ZO) > delta ||
                            unitSettings.P2FF != pumpC.FF ||
                            
                            unitSettings.DDCSubtraction != ddcs.Subtraction ||
                            unitSettings.DDCTest != ddcs.TestPin ||
                            Math.Abs((double)unitSettings.FilterIIR - fids.IIR) > delta ||
                            unitSettings.FilterAvg != fids.Average))
                        {
                            tries++;
                            settingsMatch = false;
                            loggingService.Error("Phx42 returned different values than what were sent.");
                            // The alert appears only on the third mismatch, when tries reaches 4;
                            // the battery warning below appears on every mismatching pass after a
                            // battery error.
                            if (tries > 3)
                                mainThreadInvoker.BeginInvoke(() =>
                                    dialogService.DisplayAlertAsync(
                                        AppResources.Error,
                                        "Trouble initializing Phx42.  Please run a self check.",
                                        AppResources.OK));

                            if (sendInfoToPhx)
                                mainThreadInvoker.BeginInvoke(() =>
                                    dialogService.DisplayAlertAsync(
                                        AppResources.Error, "Battery connection errors occurred.",
                                        AppResources.OK));

                            // Shown while the next pass rewrites every setting from the top,
                            // including the battery charge check.
                            Status = "Re-initializing";
                        }
                    }
                }

                Status = AppResources.InitializingDevice
                    + " 95%";

                loggingService.Info("Status = Initializing Device - 95%");

                // Registered only after configuration, so error reporting and alarms watch the
                // device once its settings are in place.
                errorReportingService.RegisterDevice(selectedPhx42Device);
                alarmService.RegisterDevice(selectedPhx42Device);

                // A later disconnect shows a dialog and then navigates to an absolute URI, which
                // in Prism rebuilds the navigation stack starting from the discovery page.
                this.SelectedDevice.Disconnected += (eventArgs) =>
                {
                    mainThreadInvoker.BeginInvoke(async () =>
                    {
                        await dialogService.DisplayAlertAsync("Disconnect", SelectedDevice.SerialNumber + " disconnected.", AppResources.OK);
                        await navigationService.NavigateAsync("/NavigationPage/DeviceDiscoveryPage");
                    });
                };

                // Set before the follow-up tasks start and before navigation is queued.
                Status = AppResources.Complete;

                loggingService.Info("Status = Complete");


            }
            catch (Exception ex)
            {
                // Any failure during configuration is reported on the main thread with the error
                // text, and the device is disconnected there; the method returns without
                // navigating.
                mainThreadInvoker.BeginInvoke(async () =>
                {
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                    await dialogService.DisplayAlertAsync(
                        AppResources.Error,
                        AppResources.ErrorInitializingPhx42 + ex.Message,
                        AppResources.OK);

                    SelectedDevice.Disconnect();

                    Status = AppResources.Disconnected;

                    loggingService.Info("Status = Disconnected");
                });


                return;
            }

            // Follow-up uploads run in the background and never hold up navigation; each has its
            // own try, so one failure does not stop the others. Last-seen records are deleted only
            // after they were sent without an exception.
            Task.Run(() =>
            {
                try
                {
                    Phx42LastSeen[] last = phx42LastSeenRepository.GetAll();
                    ewService.SendRecentPhx42Info(last);
                    phx42LastSeenRepository.DeleteAll();
                }
                catch (Exception e)
                {
                    loggingService.Error("Error sending phx42s last seen to Customer Support Portal.");
                    loggingService.Error(e.Message);
                    loggingService.Error(e.StackTrace);
                }

                try
                {
                    loggingService.Info("Checking for null mac in unit settings");

                    // Only an empty Mac in the settings triggers an upload, which sends the last
                    // four characters of the device's MAC address.
                    if (!string.IsNullOrEmpty(unitSettings.Mac))
                    {
                        loggingService.Info("Mac not null.");
                    }
                    else
                    {
                        loggingService.Info("Mac null.  Updating Support Portal");
                        ewService.UpdateMacAddress(selectedDevice.SerialNumber,
                            selectedPhx42Device.MacAddress.Substring(selectedPhx42Device.MacAddress.Length - 4, 4));
                    }
                }
                catch (Exception e)
                {
                    loggingService.Error("Error updating mac address");
                    loggingService.Error(e.Message);
                    loggingService.Error(e.StackTrace);
                }


                try
                {
                    loggingService.Info("Updating P2INH value to Support Portal");
                    // Sends the P2InH read from the device earlier, whether or not the update was
                    // skipped.
                    ewService.UpdateP2InH(selectedDevice.SerialNumber,
                        shutdownThresholds.P2InH);

                }
                catch(Exception e1)
                {
                    loggingService.Error("Error updating P2INH to Support Portal");
                    loggingService.Error(e1.Message);
                    loggingService.Error(e1.StackTrace);
                }

            });

            // Reads the firmware version and reports it only when it differs from the version in
            // the stored settings.
            Task.Run(() =>
            {
                try
                {
                    var firmware = selectedDevice.GetFirmwareVersion();
                    var serial = selectedDevice.SerialNumber;
                    if (unitSettings.Firmware != firmware)
                    {
                        ewService.UpdateFirmwareVersion(serial, firmware);
                    }
                }
                catch (Exception e)
                {
                    loggingService.Error("Error updating firmware version in Customer Support Portal.");
                    loggingService.Error(e.Message);
                    loggingService.Error(e.StackTrace);
                }
            });


            try
            {
                // The readings page receives the device under the "device" key, and StaticData
                // records it as the current device.
                var navParams = new NavigationParameters();

                navParams.Add("device", selectedDevice);
                StaticData.IsPhx42 = selectedDevice is IPhx42DeviceService;
                StaticData.CurrentDevice = selectedDevice;

                // The battery warning is shown here as well, even if it already appeared during
                // the match loop.
                if (sendInfoToPhx)
                    mainThreadInvoker.BeginInvoke(() =>
                        dialogService.DisplayAlertAsync(
                            AppResources.Error, "Battery connection errors occurred.",
                            AppResources.OK));

                mainThreadInvoker.BeginInvoke(() =>
                navigationService.NavigateAsync("LimitedReadingsPage", navParams));
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Asks the background service to keep the device alive when one is registered;
        /// IfUnresolved.ReturnDefault yields null instead of throwing. It then makes up to three
        /// Connect attempts on a worker thread. Initialisation continues from the device's
        /// Connected event, not from this method.
        /// </summary>
        private async Task ExecuteConnectCommand()
        {
            Status = AppResources.Connecting + "...";

            loggingService.Info("Status = Connecting...");

            var background =
                    (IAnalyzerBackgroundService)StaticData.Container.Resolve(
                        typeof(IAnalyzerBackgroundService), IfUnresolved.ReturnDefault);

            if (background != null)
            {
                background.KeepAliveDeviceService(SelectedDevice.SerialNumber);
            }
                await Task.Run(() =>
            {
                int tries = 0;
                bool success = false;

                while (tries < 3 && !success)
                {
                    try
                    {
                        // Connects with the application name "phxApp", the same name assigned to
                        // Application once connected.
                        SelectedDevice.Connect("phxApp", "", "");
                        success = true;
                    }
                    catch (Exception e)
                    {
                        // Only an inner exception is logged; an exception without one is counted
                        // as a failed try but not logged.
                        if (e.InnerException != null)
                        {
                            e = e.InnerException;
                            loggingService.Error(e.Message);
                            loggingService.Error(e.StackTrace);
                        }

                        tries++;
                        // Status shows the failed-attempt count so far; after the third failure
                        // the loop ends and the could-not-connect text replaces it.
                        Status = AppResources.ConnectionFailed + $" ({tries}/2).";
                        loggingService.Info("Status = " + $"Connection Failed ({tries}/2).");
                    }
                }

                if (!success)
                {
                    Status = AppResources.CouldNotConnectToPhx42;
                    loggingService.Info("Status = Could not connect to phx");
                }
            });
        }

        /// <summary>
        /// Stops a running scan, empties the list and restarts discovery after five seconds on a
        /// worker task. It is also called after a rename so the unit can be found again.
        /// </summary>
        private void ExecuteRefreshCommand()
        {
            try
            {
                if (deviceManagerService.IsSearching)
                {
                    // The flag is set before stopping so the next completion event does not report
                    // the search as complete.
                    shouldStop = true;
                    deviceManagerService.StopFindingDevices();
                }

                // Clear raises a Reset change, which the last-seen handler ignores, so no records
                // are removed.
                Devices.Clear();

                // This exact text is what the completion handler checks before replacing it with
                // the completion text.
                Status = AppResources.SearchingForDevices;

                loggingService.Info("Status = Searching for devices...");

                //Give time for phx42 to stop scanning
                Task.Run(() =>
                {
                    // refresh stays true for the whole five-second wait and the FindDevices call,
                    // so completion events in that window do not touch Status.
                    refresh = true;
                    deviceManagerService.Enable();
                    Task.Delay(5000).Wait();
                    deviceManagerService.FindDevices();
                    refresh = false;
                });
            }
            catch (Exception e)
            {
                loggingService.Error("Error refreshing devices");
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Merges newly found devices into the list on the main thread. Only serials starting with
        /// "phx" in any letter case are kept, and serials already listed are skipped. The check
        /// uses a snapshot taken before the loop, so two devices with the same serial in one batch
        /// are both added.
        /// </summary>
        private void DeviceManagerServiceOnDevicesFound(DevicesFoundEventArgs args)
        {

            // The try covers only queuing the work; exceptions thrown inside the queued lambda are
            // not caught here.
            try
            {
                mainThreadInvoker.BeginInvoke(() =>
                {
                    string[] deviceCheck = Devices.Select(d => d.SerialNumber).ToArray();

                    foreach (var device in args.Devices.OfType<IPhxDeviceService>())
                    {
                        if (device.SerialNumber.ToLower().StartsWith("phx") && !deviceCheck.Contains(device.SerialNumber))
                        {

                            Devices.Add(device);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                string squash = e.Message;
            }
        }

        /// <summary>
        /// Runs on each arrival at the page: it reminds the user about GPS, then prunes old log
        /// files in two passes. Each step has its own try, so a failure in one is logged and the
        /// rest still run.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            try
            {
                if (!locationService.IsGpsEnabled)
                {
                    await Task.Delay(1000);

                    await dialogService.DisplayAlertAsync(AppResources.GPSDisabled, AppResources.PleaseturnonGPS, AppResources.OK);
                }
            }
            catch (Exception e)
            {
                loggingService.Error("Error with GPS");
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
            }

            try
            {
                // Selects files whose name holds a yyyyMMdd run of digits followed by an
                // underscore, with a date more than six months old. The regex takes the first
                // digits-then-underscore match, which can be empty. An empty or malformed capture
                // makes ParseExact throw, and because ToArray runs before any deletion, that one
                // name cancels the whole pass.
                var filesToDelete = fileManager.GetFiles(fileManager.LogDirectory).Where(f => Regex.IsMatch(f, @"(\d*)_") &&
                DateTime.ParseExact(Regex.Match(f, @"(\d*)_").Groups[1].Captures[0].Value, "yyyyMMdd", null) < DateTime.Now.AddMonths(-6)).ToArray();

                foreach (string s in filesToDelete)
                {
                    fileManager.DeleteFile(s);
                }
            }
            catch (Exception e)
            {
                loggingService.Error("Error clearing files");
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
            }

            try
            {
                // When storage use for the log directory is at or above 0.8, a second pass removes
                // files older than one month, using the same name rule and the same all-or-nothing
                // behaviour on a bad name.
                if (fileManager.GetStorageUsedPercentage(fileManager.LogDirectory) >= .8)
                {
                    var moreFilesToDelete = fileManager.GetFiles(fileManager.LogDirectory).Where(f => Regex.IsMatch(f, @"(\d*)_") &&
                    DateTime.ParseExact(Regex.Match(f, @"(\d*)_").Groups[1].Captures[0].Value, "yyyyMMdd", null) < DateTime.Now.AddMonths(-1)).ToArray();

                    foreach (string s in moreFilesToDelete)
                    {
                        fileManager.DeleteFile(s);
                    }
                }
            }
            catch (Exception e)
            {
                loggingService.Error("Error clearing files");
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
            }
        }
    }
}

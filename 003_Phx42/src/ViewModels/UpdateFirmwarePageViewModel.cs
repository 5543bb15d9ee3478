/*
 * Drives a phx42 firmware update screen: on navigation it reads the device's current firmware,
 * fetches the available versions from the EW service and, when a chosen version is passed in,
 * uploads device logs and starts the update itself. The update downloads the selected file, stops
 * the device and its polling, sends the firmware, records the new version with the service and
 * disconnects. Reconnect then runs device discovery for the same serial number and swaps in the
 * newly found device object. Device is shared by all of these steps, so OnNavigatedTo must set it
 * before either command runs.
 */
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Resources;
using Phx42.Services;
using Prism.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Phx42.ViewModels
{
    public class UpdateFirmwarePageViewModel : BaseViewModel
    {
        private readonly IEWService ewService;
        private readonly IDeviceManagerService deviceManagerService;
        private readonly ILoggingService loggingService;
        private readonly IExtendedPageDialogService extendedPageDialogService;
        /// <summary>
        /// These three messages are shown in Status at successive stages of ExecuteUpdateCommand.
        /// </summary>
        public string RetrievingFirmwareStatus = AppResources.RetrievingFirmwareVersions;
        public string UpdatingPhx42Status = "Updating phx42.  DO NOT POWER OFF.";
        public string UpdateComplete = "Update Complete.  Once the phx42 has restarted press the 'Reconnect' button";

        public string Progress { get => progress; protected set => SetProperty(ref progress, value); }

        public string CurrentFirmwareVersion { get => currentFirmwareVersion; protected set => SetProperty(ref currentFirmwareVersion, value); }

        public bool ReconnectEnabled { get => reconnectEnabled; protected set => SetProperty(ref reconnectEnabled, value); }

        public IPhx42DeviceService Device { get; private set; }
        public FirmwareVersion[] FirmwareVersions { get => firmwareVersions; protected set => SetProperty(ref firmwareVersions, value); }
        public FirmwareVersion SelectedFirmwareVersion
        {
            get => selectedFirmwareVersion;
            // Choosing a non-null version enables Update, but setting null leaves IsUpdateEnabled
            // unchanged.
            set
            {
                SetProperty(ref selectedFirmwareVersion, value);
                if (selectedFirmwareVersion != null)
                {
                    IsUpdateEnabled = true;
                }
            }
        }
        public string Status { get => status; protected set => SetProperty(ref status, value); }
        public bool IsUpdateEnabled { get => isUpdateEnabled; protected set => SetProperty(ref isUpdateEnabled, value); }

        public AsyncCommand UpdateCommand { get; protected set; }

        public AsyncCommand ReconnectCommand { get; protected set; }

        private FirmwareVersion[] firmwareVersions;
        private string status;
        private bool reconnectEnabled;
        private string currentFirmwareVersion;
        private string progress;
        private bool isUpdateEnabled;
        private FirmwareVersion selectedFirmwareVersion;

        public UpdateFirmwarePageViewModel(IEWService ewService, IDeviceManagerService deviceManagerService, ILoggingService loggingService, IExtendedPageDialogService extendedPageDialogService)
        {
            this.ewService = ewService;
            this.deviceManagerService = deviceManagerService;
            this.loggingService = loggingService;
            this.extendedPageDialogService = extendedPageDialogService;

            IsUpdateEnabled = false;

            UpdateCommand = new AsyncCommand(ExecuteUpdateCommand);
            ReconnectCommand = new AsyncCommand(ExecuteReconnectCommand);
        }

        #region Command Methods
        /// <summary>
        /// Discovery runs on a worker thread that checks two flags every 10 ms until either the
        /// matching serial is found or the device manager reports that the search is complete.
        /// </summary>
        private async Task ExecuteReconnectCommand()
        {
            Status = $"Searching for {Device.SerialNumber}";
            await Task.Run(() =>
            {
                bool found = false;
                bool finishedSearching = false;

                // Both handlers are removed once this search ends, so a later search does not
                // reconnect the device again.
                DevicesFoundHandler onDevicesFound = (DevicesFoundEventArgs args) =>
                {
                    foreach (IPhx42DeviceService item in args.Devices.OfType<IPhx42DeviceService>())
                    {
                        if (item.SerialNumber == Device.SerialNumber)
                        {
                            // Device is replaced by the newly discovered instance, so later
                            // commands and subscriptions act on this object rather than the one
                            // passed in at navigation.
                            Device = item;
                            Device.Connect("phxApp");
                            Device.ConfigureLogging();
                            // Connection, logging and data polling are restarted here because the
                            // update stopped polling and disconnected the old instance.
                            Device.StartPollingData(333, true, true, true, true);

                            found = true;
                            // Returns from the handler only, which stops scanning this batch; the
                            // waiting loop sees found and exits.
                            return;
                        }
                    }
                };
                deviceManagerService.DevicesFound += onDevicesFound;

                EventHandler onDevicesFoundComplete = (object sender, EventArgs args) =>
                {
                    finishedSearching = true;
                };
                deviceManagerService.DevicesFoundComplete += onDevicesFoundComplete;

                deviceManagerService.FindDevices();

                // The flags are set from the discovery event handlers, and the loop ends on
                // whichever of them becomes true first.
                while (!found && !finishedSearching)
                {
                    Task.Delay(10).Wait();
                }
                deviceManagerService.DevicesFound -= onDevicesFound;
                deviceManagerService.DevicesFoundComplete -= onDevicesFoundComplete;

                if (!found)
                {
                    Status = $"Could not find {Device.SerialNumber}. Ensure the device is on and go to th Discover Devices screen to search again.";
                    return;
                }

                Status = "Reconnect successful.";
            });

            // Status was assigned on a worker thread, so it is raised again after the await so
            // bindings pick up the final message.
            RaisePropertyChanged(nameof(Status));
        }

        /// <summary>
        /// Progress events are subscribed for the duration of the update and removed afterwards;
        /// because the catch block swallows errors, the cleanup after the await runs on both
        /// success and failure.
        /// </summary>
        private async Task ExecuteUpdateCommand()
        {
            loggingService.Info("Executing update firmware.");
            Device.UpdateFirmwareProgress += OnDeviceUpdateFirmwareProgress;

            // Disabled so the update cannot be started a second time while one is running.
            IsUpdateEnabled = false;


            await Task.Run(() =>
            {
                try
                {
                    // The serial is read up front because the device is disconnected at the end,
                    // and the portal still needs it.
                    var serialNumber = Device.SerialNumber;
                    Status = RetrievingFirmwareStatus;
                    // The firmware is downloaded before the device is stopped, so a failed
                    // download leaves the device running.
                    var firmwareFileBytes = ewService.GetFirmwareFile(SelectedFirmwareVersion.Id, SelectedFirmwareVersion.CheckSum);
                    Status = "Flaming out the phx42";

                    loggingService.Info("Stopping phx42");
                    // Stopping and then ending polling must come before UpdateFirmware so the
                    // device is idle while it receives the image.
                    Device.Stop();
                    Status = UpdatingPhx42Status;
                    Device.StopPollingData();

                    loggingService.Info("Sending firmware to phx42");
                    Device.UpdateFirmware(firmwareFileBytes);

                    loggingService.Info($"Updated firmwared successfully.");

                    Status = UpdateComplete;
                    // Reconnect is enabled as soon as the firmware is sent, before the portal
                    // update, so a later portal error still leaves reconnect available.
                    ReconnectEnabled = true;
                    loggingService.Info($"Updating Support Portal with {serialNumber} firmware version {SelectedFirmwareVersion.VersionNumber}");
                    ewService.UpdateFirmwareVersion(serialNumber, SelectedFirmwareVersion.VersionNumber);
                    loggingService.Info("Disconnecting phx42.");
                    Device.Disconnect();
                }
                catch (Exception e)
                {
                    loggingService.Error($"Error updating firmware. {e.Message}");
                    loggingService.Error(e.StackTrace);
                    // The alert is marshalled to the UI thread because this code runs inside
                    // Task.Run.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => extendedPageDialogService.DisplayAlertAsync(AppResources.Error, "Error updating firmware.  Please try again", AppResources.OK));
                }
            });
            // Re-enabled after success or failure, which allows a retry after an error.
            IsUpdateEnabled = true;
            Device.UpdateFirmwareProgress -= OnDeviceUpdateFirmwareProgress;
        }

        #endregion

        #region Event handlers
        private void OnDeviceUpdateFirmwareProgress(object sender, UpdateFirmwareEventArgs args)
        {
            // Each progress message from the device replaces the displayed text and is also
            // logged.
            Progress = args.Message;
            loggingService.Info($"Updating firmware progress: {Progress}");
        }
        #endregion

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            IsBusy = true;

            // Navigation must supply the device under the "device" key, since every later step
            // uses it.
            Device = parameters["device"] as IPhx42DeviceService;

            Status = AppResources.UpdateFirmware;
            try
            {
                // A failed version read is shown as text instead of stopping the page, so the
                // version list is still loaded.
                CurrentFirmwareVersion = Device.GetFirmwareVersion();
            }
            catch (Exception)
            {
                CurrentFirmwareVersion = "Error getting firmware version from phx42";
            }

            FirmwareVersion[] retrievedVersions = null;

            try
            {
                await Task.Run(() =>
                {
                    retrievedVersions = ewService.GetFirmwareVersions();
                });
            }
            catch (Exception)
            {
                await extendedPageDialogService.DisplayAlertAsync(AppResources.Error, "Error retrieving firmware versions.  Ensure you have a valid internet connection.", AppResources.OK);
                return;
            }

            FirmwareVersions = retrievedVersions;

            Status = AppResources.FirmwareVersionsSuccessfullyRetrieved;

            IsBusy = false;
            // Update stays disabled until a version is selected, either by the user or by the
            // chosen-firmware path below.
            IsUpdateEnabled = false;

            //new firmware upgrade process
            if (parameters.ContainsKey("chosenFirmware"))
            {
                //send the logs
                var dialog = new UpdatableDialogViewModel();
                dialog.Title = "Please wait";
                dialog.MessageTop = "Sending device logs to EW.  This may take a while.";
                extendedPageDialogService.ShowUpdatableDialog(dialog);
                try
                {
                    await Task.Run(() =>
                    {
                        var logs = Device.GetLogs(500, 300);
                        Task.Delay(2000).Wait();
                        ewService.CreateLogFileEntryWithUpload(Device.SerialNumber, LogFileType.Firmware, logs);
                    });
                }
                catch (Exception)
                {
                    // The wait dialog is closed on both paths, and a failed log upload stops
                    // before any firmware is selected.
                    dialog.Close();
                    await extendedPageDialogService.DisplayAlertAsync(AppResources.Error, "Error sending logs to Support Portal", AppResources.OK);
                    return;
                }
                dialog.Close();
                // The match is by VersionNumber against the freshly fetched list, and First throws
                // if no entry matches.
                SelectedFirmwareVersion = FirmwareVersions.First(f => f.VersionNumber == (parameters["chosenFirmware"] as FirmwareVersion).VersionNumber);
                // This starts the update as if the user had pressed Update, using the version
                // selected just above.
                UpdateCommand.Execute();
            }
        }
    }
}

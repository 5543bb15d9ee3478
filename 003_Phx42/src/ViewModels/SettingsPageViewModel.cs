/*
 * Backs a settings page that edits the first stored settings record, clears calibration on the
 * device, and gathers logs for upload. The PPM alarm and response factor are copied out of the
 * record when the page is built. Save writes them back, stores the record and gives the new alarm
 * threshold to the alarm service. The device comes from the "device" navigation parameter in
 * OnNavigatedTo, so the calibration and log commands rely on that call having run first. Progress
 * the device reports while reading logs reaches the view through GetLogsProgress until
 * OnNavigatedFrom removes the handler.
 */
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Cyvotro.Common.Devices;
using System.Diagnostics;

namespace Phx42.ViewModels
{
    public class SettingsPageViewModel : BaseViewModel
    {
        private readonly ISettingsRepository settingsRepository;
        private readonly IAlarmService alarmService;
        private readonly INavigationService navigationService;
        private readonly IPageDialogService pageDialogService;
        private readonly IFileManager fileManager;
        private readonly ILoggingService loggingService;
        private readonly IEWService ewService;
        private readonly IExtendedPageDialogService extendedPageDialogService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly IAppLogger appLogger;
        /// <summary>
        /// The record read in the constructor; Save changes and re-stores this same instance rather
        /// than building a new one.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Set only in OnNavigatedTo and null before it; every device call in this class goes
        /// through this field.
        /// </summary>
        private IPhx42DeviceService device;
        private bool isSubmitEnabled;
        private bool getLogsProgressVisible;
        private double getLogsProgress;

        public SettingsPageViewModel(ISettingsRepository settingsRepository, IAlarmService alarmService, INavigationService navigationService, IPageDialogService pageDialogService, IFileManager fileManager, ILoggingService loggingService, IEWService ewService, IExtendedPageDialogService extendedPageDialogService, IMainThreadInvoker mainThreadInvoker, IAppLogger appLogger)
        {
            this.settingsRepository = settingsRepository;
            this.alarmService = alarmService;
            this.navigationService = navigationService;
            this.pageDialogService = pageDialogService;
            this.fileManager = fileManager;
            this.loggingService = loggingService;
            this.ewService = ewService;
            this.extendedPageDialogService = extendedPageDialogService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.appLogger = appLogger;

            IsSubmitEnabled = true;
            SaveCommand = new DelegateCommand(ExecuteSaveCommand);
            ClearAllCalCommand = new DelegateCommand(ExecuteClearAllCalCommand);
            SubmitLogsCommand = new DelegateCommand(ExecuteSubmitLogsCommand);
            // Takes element 0 of GetAll, so the repository must already hold at least one settings
            // record when the page is built. Any other records are not touched here.
            settings = settingsRepository.GetAll()[0];
            // Edits made on the page stay in these properties and reach the stored record only
            // when Save runs.
            PpmAlarm = settings.PpmAlarm;
            ResponseFactor = settings.ResponseFactor;
            GetLogsProgressVisible = false;
        }


        /// <summary>
        /// The whole flow runs inside Task.Run. The confirmation and error alerts are passed to the
        /// main thread through mainThreadInvoker, while the updatable dialog is shown and updated
        /// directly from the pool thread. The steps are: confirm, read the firmware logs from the
        /// device, then upload four log types one after another, changing the dialog's top message
        /// before each upload.
        /// </summary>
        private async void ExecuteSubmitLogsCommand()
        {
            await Task.Run(async () =>
            {
                bool result = false;
                await mainThreadInvoker.BeginInvoke(async () =>
                {
                    result = await pageDialogService.DisplayAlertAsync(AppResources.SubmitLogs,
                        AppResources.DoYouWantToSubmitPhx42DeviceLogs, AppResources.Yes, AppResources.No);
                });
                // If the answer is No, nothing below runs and the button and progress flags keep
                // their current values.
                if (result)
                {
                    // The button is disabled and the progress bar shown until both stages finish;
                    // the resets at the end run after a failure too, because both catch blocks
                    // handle the exception and carry on.
                    IsSubmitEnabled = false;
                    GetLogsProgressVisible = true;
                    string deviceLogs = null;
                    var dialogViewModel = new UpdatableDialogViewModel();
                    dialogViewModel.Title = AppResources.UploadingLogs;
                    dialogViewModel.MessageTop = AppResources.GettingFirmwareLogs;
                    // With all three buttons hidden, the user has no button to close the dialog;
                    // this method closes it after the uploads or in either catch block.
                    dialogViewModel.IsCancelButtonVisible = false;
                    dialogViewModel.IsNegativeButtonVisible = false;
                    dialogViewModel.IsPositiveButtonVisible = false;
                    extendedPageDialogService.ShowUpdatableDialog(dialogViewModel);
                    try
                    {
                        var timer = new Stopwatch();
                        timer.Start();
                        loggingService.Info("Start getting device logs");
                        // A blocking call on the pool thread; progress during the read arrives
                        // through the device's GetLogsProgress event and DeviceOnGetLogsProgress.
                        deviceLogs = device.GetLogs(250, 300);
                        // Blocks this pool thread for another 5 seconds after the logs return,
                        // before the upload stage begins.
                        Task.Delay(5000).Wait();
                        loggingService.Info("Device logs retrieved.");
                        timer.Stop();
                    }
                    catch (System.Exception e)
                    {

                        // A failed retrieval closes the dialog and tells the user; the upload block
                        // below still runs and sends this text as the firmware log.
                        dialogViewModel.Close();
                        loggingService.Error(e.Message);
                        loggingService.Error(e.StackTrace); 
                        deviceLogs = "Error retrieving logs";
                        await mainThreadInvoker.BeginInvoke(() => pageDialogService.DisplayAlertAsync(AppResources.Error, "Error retrieving logs", AppResources.OK));
                    }

                    // Uploads run in a fixed order: firmware text, readings log, status log, then
                    // app log. The first one that throws skips all the uploads after it.
                    try
                    {
                        dialogViewModel.MessageTop = AppResources.UploadingFirmwareLog;
                        // The firmware entry passes the log text itself with false as the fourth
                        // argument, while the other three pass file paths with true.
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Firmware, deviceLogs, false, null);

                        dialogViewModel.MessageTop = AppResources.UploadingReadingsLog;
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, true, null);

                        dialogViewModel.MessageTop = AppResources.UploadingStatusLog;
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, true, null);

                        dialogViewModel.MessageTop = AppResources.UploadingAppLog;
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, true, null);
                        dialogViewModel.Close();

                    }
                    catch (System.Exception e)
                    {
                        dialogViewModel.Close();
                        loggingService.Error("Error sending phx42 logs to Support Portal:  " + e.Message);
                        loggingService.Error(e.StackTrace);
                        await mainThreadInvoker.BeginInvoke(async () =>
                        {
                            await pageDialogService.DisplayAlertAsync(AppResources.Error, "Error sending logs to Support Portal",
                                AppResources.OK);
                        });
                    }

                    // Reached after both stages whether they succeeded or not, so the submit
                    // button comes back and the progress bar hides.
                    IsSubmitEnabled = true;
                    GetLogsProgressVisible = false;
                }
            });
        }

        private void ExecuteClearAllCalCommand()
        {
            // Ordinal string equality, so case and surrounding spaces in the entered code must
            // match exactly; when the codes differ, no calibration is deleted.
            if (CodeOfTheDay == StaticData.GetCodeOfTheDay())
            {
                // Deletes calibration entries with fixed bounds of -1 and 5e7 (50,000,000) and the
                // flag set to true; the alert that follows is not awaited.
                device.DeleteCalEntryRange(-1f, (float)5e7, true);

                pageDialogService.DisplayAlertAsync(AppResources.Complete, AppResources.AllCalibrationCleared, AppResources.OK);
            }
            else
            {
                pageDialogService.DisplayAlertAsync(AppResources.Error, AppResources.IncorrectCodeOfTheDay, AppResources.OK);
            }
        }

        /// <summary>
        /// Plain auto-properties with no change notification, unlike the SetProperty-backed flags
        /// below.
        /// </summary>
        public int PpmAlarm { get; set; }

        public decimal ResponseFactor { get; set; }

        public string CodeOfTheDay { get; set; }

        public bool IsSubmitEnabled { get => isSubmitEnabled; protected set => SetProperty(ref isSubmitEnabled, value); }

        public bool GetLogsProgressVisible { get => getLogsProgressVisible; protected set => SetProperty(ref getLogsProgressVisible, value); }

        /// <summary>
        /// Written only by DeviceOnGetLogsProgress, which copies the value from the device's event.
        /// </summary>
        public double GetLogsProgress { get => getLogsProgress; protected set => SetProperty(ref getLogsProgress, value); }

        public DelegateCommand SaveCommand { get; protected set; }

        public DelegateCommand ClearAllCalCommand { get; protected set; }
        public DelegateCommand SubmitLogsCommand { get; protected set; }

        /// <summary>
        /// Writes both edited values into the loaded record and stores it. Only the alarm threshold
        /// is also given directly to alarmService; the response factor is only stored. The back
        /// navigation is not awaited.
        /// </summary>
        private void ExecuteSaveCommand()
        {
            settings.PpmAlarm = PpmAlarm;
            settings.ResponseFactor = ResponseFactor;
            settingsRepository.InsertOrUpdate(settings);
            alarmService.PpmAlarm = PpmAlarm;
            navigationService.GoBackAsync();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // The caller must pass an IPhx42DeviceService under the key "device"; the as cast
            // gives null for any other type.
            device = parameters["device"] as IPhx42DeviceService;
            // Added on every navigation to this page and removed when the page is left.
            device.GetLogsProgress += DeviceOnGetLogsProgress;
            navigationService.GetNavigationUriPath();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Removes the handler added in OnNavigatedTo, so the device stops updating this view
            // model once the page is left.
            device.GetLogsProgress -= DeviceOnGetLogsProgress;
        }

        private void DeviceOnGetLogsProgress(object sender, GetLogsProgressEventArgs e)
        {
            GetLogsProgress = e.Progress;
        }
    }
}

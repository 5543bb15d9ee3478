/*
 * Runs an instrument self-check from a page and files the result with the EW service. On
 * navigation it takes the device from the parameters, loads the user's sites (restoring the last
 * one chosen per user name from sites.json) and builds the self-check process. Choosing a site
 * updates the device, the logger and the shown address, which can be edited and saved. Starting
 * the check runs the process on a thread-pool thread and hands it callbacks that show alerts and
 * action sheets on the main thread. The OK button then creates an issue or a non-issue record,
 * uploads app, readings, status and firmware logs, and navigates to LimitedReadingsPage; the back
 * button can pause, cancel and auto-file a run that has failed steps. The flags selfCheckRunning,
 * issueSubmitted, submitFromBack and exitFromBack are shared between these paths and decide which
 * one files the result.
 */
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Processes;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Phx42.Util;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ActionSheetButton = Prism.Services.ActionSheetButton;

namespace Phx42.ViewModels
{
    /// <summary>
    /// Holds all page state as bindable properties; the device and the self-check process arrive
    /// only in OnNavigatedTo, so every command depends on navigation having happened first.
    /// </summary>
    public class SelfCheckPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Source of sites, addresses, issue creation and log uploads; its calls return results
        /// directly without await, and the submit and self-check paths make them inside Task.Run.
        /// </summary>
        private readonly IEWService ewService;
        /// <summary>
        /// Factory OnNavigatedTo calls once the device, product settings and unit settings are
        /// known; if it throws, a SelfCheckProcess is built directly instead.
        /// </summary>
        private readonly Func<IPhx42DeviceService, ProductSettings, UnitSettings, ISelfCheckProcess> selfCheckProcessFunc;
        /// <summary>
        /// Set in OnNavigatedTo; StartSelfCheckCommand, Submit and BackPressed all dereference it.
        /// </summary>
        private ISelfCheckProcess selfCheckProcess;
        private readonly IPageDialogService pageDialogService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly INavigationService navigationService;
        private readonly IPhx42LastSeenRepository phx42LastSeenRepository;
        private readonly IFileManager fileManager;
        private readonly IProductSettingsRepository productSettingsRepository;
        private readonly IUnitSettingsRepository unitSettingsRepository;
        private readonly IDialogService dialogService;
        private readonly IErrorReportingService errorReportingService;
        private readonly ILoggingService loggingService;
        private readonly IExtendedPageDialogService _extendedPageDialogService;
        private readonly CustomPageDialogService customPageDialogService;
        private readonly IAppLogger appLogger;
        /// <summary>
        /// Device taken from the navigation parameters; it is passed on again to
        /// LimitedReadingsPage after submitting or backing out.
        /// </summary>
        private IPhx42DeviceService device;
        private string siteAddress;

        private SiteInfo selectedSite;
        private SiteInfo[] sites;
        private bool canUpdate;
        private ProcessStepCollection steps;
        private bool showSiteAddressInfo;
        private double getLogsProgress;
        private bool getLogsProgressVisible;

        /// <summary>
        /// Copied from each GetLogsProgress event the device raises while firmware logs are read in
        /// Submit.
        /// </summary>
        public double GetLogsProgress
        {
            get { return getLogsProgress; }
            protected set { SetProperty(ref getLogsProgress, value); }
        }

        /// <summary>
        /// Set true just before the firmware log download in either Submit path.
        /// </summary>
        public bool GetLogsProgressVisible
        {
            get { return getLogsProgressVisible; }
            protected set { SetProperty(ref getLogsProgressVisible, value); }
        }

        /// <summary>
        /// Shown while the address is being edited and hidden again by both update and cancel.
        /// </summary>
        public bool UpdateAddressVisible
        {
            get { return updateAddressVisible; }
            protected set { SetProperty(ref updateAddressVisible, value); }
        }

        /// <summary>
        /// Turned on once a site is selected or address editing ends; turned off while editing and
        /// when a run starts.
        /// </summary>
        public bool StartVisible
        {
            get { return startVisible; }
            protected set { SetProperty(ref startVisible, value); }
        }

        /// <summary>
        /// Turned off when the self-check starts.
        /// </summary>
        public bool ShowSiteAddressInfo
        {
            get { return showSiteAddressInfo; }
            protected set { SetProperty(ref showSiteAddressInfo, value); }
        }

        /// <summary>
        /// The process's own step collection, assigned at the end of OnNavigatedTo so the page can
        /// show each step's progress.
        /// </summary>
        public ProcessStepCollection Steps
        {
            get { return steps; }
            protected set { SetProperty(ref steps, value); }
        }

        /// <summary>
        /// Sites for the current user, sorted by SiteId in RefreshSites; OnNavigatedTo leaves the
        /// page when the array is empty.
        /// </summary>
        public SiteInfo[] Sites
        {
            get { return sites; }
            protected set { SetProperty(ref sites, value); }
        }

        /// <summary>
        /// File under the app database directory holding the JSON map from user name to last chosen
        /// SiteId.
        /// </summary>
        private const string SitesFile = "sites.json";

        /// <summary>
        /// Starts empty so Any() and Length checks work before the first run; replaced by the array
        /// RunSelfCheck returns.
        /// </summary>
        private SelfCheckError[] selfCheckErrors = new SelfCheckError[0];
        private bool noCommentOk;
        /// <summary>
        /// Written inside the background task of a run and read by Submit, UpdateOkEnabled and
        /// BackPressed from other handlers.
        /// </summary>
        private bool selfCheckRunning;
        /// <summary>
        /// Raised only while RefreshSites restores a saved site, so the SelectedSite setter does
        /// not rewrite the history file with the value it just read.
        /// </summary>
        private bool _refreshingSites;

        /// <summary>
        /// Setting the address also notifies ShipToCompanyOrName, which is derived from it; the
        /// edit command briefly sets null here to make the bound entries refresh.
        /// </summary>
        public SiteInfoAddress Address
        {
            get { return address; }

            set
            {
                SetProperty(ref address, value);
                RaisePropertyChanged(nameof(ShipToCompanyOrName));
            }
        }

        /// <summary>
        /// Null whenever Address is null.
        /// </summary>
        public string ShipToCompanyOrName => address?.ShipToCompanyOrName;

        /// <summary>
        /// Null assignments are ignored, so a picker reset cannot clear the choice. A real
        /// selection pushes the SiteId to the device and the logger, loads that site's address from
        /// the service, and enables the edit button.
        /// </summary>
        public SiteInfo SelectedSite
        {
            get { return selectedSite; }
            set
            {
                if (value == null)
                    return;

                SetProperty(ref selectedSite, value);
                // Needs device, so a selection only works after OnNavigatedTo has stored it.
                device.Site = selectedSite.SiteId;
                appLogger.SetSite(selectedSite.SiteId);
                Address = ewService.GetSiteInfoAddress(selectedSite.Id);
                SiteAddress = Address.FullAddress;
                IsEditVisible = true;

                // Reached with a non-null selection; shows Start and records the choice in the
                // per-user history unless RefreshSites is restoring it.
                if (SelectedSite != null)
                {
                    StartVisible = true;

                    SaveLastSelectedSites();
                }
            }
        }


        /// <summary>
        /// Maps each user name to the SiteId last chosen by that user; filled in the constructor
        /// and rewritten in full on each user-made selection.
        /// </summary>
        private Dictionary<string, string> _siteHistory = new Dictionary<string, string>();

        /// <summary>
        /// Full address text shown when not editing; setting it re-notifies Address and
        /// ShipToCompanyOrName so every bound view of the address refreshes.
        /// </summary>
        public string SiteAddress
        {
            get { return siteAddress; }
            set
            {
                SetProperty(ref siteAddress, value);
                RaisePropertyChanged(nameof(ShipToCompanyOrName));
                RaisePropertyChanged(nameof(Address));
            }
        }

        /// <summary>
        /// Toggled around the synchronous address save; the update command observes it.
        /// </summary>
        public bool CanUpdate
        {
            get { return canUpdate; }
            protected set { SetProperty(ref canUpdate, value); }
        }

        /// <summary>
        /// Turning it on recomputes OK's enabled state and the comment label; turning it off
        /// changes nothing else.
        /// </summary>
        public bool CommentShown
        {
            get => commentShown;
            protected set
            {
                SetProperty(ref commentShown, value);

                if (value)
                {
                    UpdateOkEnabled();
                }
            }
        }

        public string CommentText
        {
            get { return commentText; }
            protected set { SetProperty(ref commentText, value); }
        }

        /// <summary>
        /// Decides the comment label and whether OK may be pressed. In issue mode with no recorded
        /// errors a comment is mandatory: for example SubmitAsIssue true, no errors and an empty
        /// Comment give CommentRequired and OK disabled, and typing any text enables OK once the
        /// run is over. With errors, or in non-issue mode, OK only waits for the run to finish.
        /// </summary>
        private void UpdateOkEnabled()
        {
            if (SubmitAsIssue)
            {
                if (selfCheckErrors.Any())
                {
                    CommentText = AppResources.Comment;
                    OkEnabled = !selfCheckRunning;
                }
                else
                {
                    CommentText = AppResources.CommentRequired;
                    OkEnabled = !selfCheckRunning && !string.IsNullOrEmpty(Comment);
                }
            }
            else
            {
                CommentText = AppResources.Comment;
                OkEnabled = !selfCheckRunning;
            }
        }

        /// <summary>
        /// Paired with IsEditAddress; the two always flip together between viewing and editing the
        /// address.
        /// </summary>
        public bool IsReadOnlyAddress
        {
            get { return isReadOnlyAddress; }
            set { SetProperty(ref isReadOnlyAddress, value); }
        }
        public bool IsEditAddress
        {
            get { return isEditAddress; }
            set { SetProperty(ref isEditAddress, value); }
        }

        /// <summary>
        /// Shown only after a run ends normally; the back-button path files the result without ever
        /// showing OK.
        /// </summary>
        public bool OkVisible
        {
            get { return okVisible; }
            protected set { SetProperty(ref okVisible, value); }
        }

        /// <summary>
        /// Cleared when Submit starts and never set back, since the page then navigates away.
        /// </summary>
        public bool OkEnabled
        {
            get { return okEnabled; }
            protected set { SetProperty(ref okEnabled, value); }
        }

        public string OkText
        {
            get { return okText; }
            protected set { SetProperty(ref okText, value); }
        }

        /// <summary>
        /// Switches between filing an issue and a plain non-issue record. In both modes the comment
        /// box is shown; only OK's caption differs, and OkEnabled is recomputed for the new mode.
        /// </summary>
        public bool SubmitAsIssue
        {
            get { return submitAsIssue; }
            set
            {
                SetProperty(ref submitAsIssue, value);
                if (submitAsIssue)
                {
                    CommentShown = true;
                    OkText = AppResources.SubmitIssue;
                }
                else
                {
                    CommentShown = true;
                    OkText = AppResources.OK;
                }

                UpdateOkEnabled();
            }
        }
        /// <summary>
        /// Offered only after a clean run; with errors the page forces issue mode and hides the
        /// toggle.
        /// </summary>
        public bool SubmitAsIssueVisible
        {
            get { return submitAsIssueVisible; }
            protected set { SetProperty(ref submitAsIssueVisible, value); }
        }

        /// <summary>
        /// Stored without a change notification; each edit re-evaluates whether OK may be pressed,
        /// which matters when a comment is required.
        /// </summary>
        public string Comment
        {
            get => comment;
            set
            {
                comment = value;
                UpdateOkEnabled();
            }
        }

        /// <summary>
        /// UpdateAddressCommand saves the edited address, EditAddressCommand and
        /// CancelEditAddressCommand enter and leave edit mode, StartSelfCheckCommand runs the check
        /// and OkCommand files the result.
        /// </summary>
        public DelegateCommand UpdateAddressCommand { get; protected set; }
        public AsyncCommand StartSelfCheckCommand { get; protected set; }
        public AsyncCommand OkCommand { get; protected set; }
        public AsyncCommand EditAddressCommand { get; protected set; }
        public DelegateCommand CancelEditAddressCommand { get; protected set; }

        /// <summary>
        /// Only stores services and sets the initial view state; nothing here touches the device or
        /// the self-check process.
        /// </summary>
        public SelfCheckPageViewModel(
            IEWService ewService,
            Func<IPhx42DeviceService, ProductSettings, UnitSettings, ISelfCheckProcess> selfCheckProcessFunc,
            IPageDialogService pageDialogService,
            IMainThreadInvoker mainThreadInvoker
            ,
            INavigationService navigationService,
            IPhx42LastSeenRepository phx42LastSeenRepository,
            IFileManager fileManager,
            IProductSettingsRepository productSettingsRepository,
            IUnitSettingsRepository unitSettingsRepository,
            IDialogService dialogService,
            IErrorReportingService errorReportingService,
            ILoggingService loggingService,
            IExtendedPageDialogService extendedPageDialogService,
            CustomPageDialogService customPageDialogService,
            IAppLogger appLogger)
        {
            this.ewService = ewService;
            this.selfCheckProcessFunc = selfCheckProcessFunc;
            this.pageDialogService = pageDialogService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.navigationService = navigationService;
            this.phx42LastSeenRepository = phx42LastSeenRepository;
            this.fileManager = fileManager;
            this.productSettingsRepository = productSettingsRepository;
            this.unitSettingsRepository = unitSettingsRepository;
            this.dialogService = dialogService;
            this.errorReportingService = errorReportingService;
            this.loggingService = loggingService;
            _extendedPageDialogService = extendedPageDialogService;
            this.customPageDialogService = customPageDialogService;
            this.appLogger = appLogger;

            IsReadOnlyAddress = true;
            IsEditAddress = false;
            IsEditVisible = false;

            // Literal placeholder; UpdateOkEnabled replaces it with a resource string once the
            // comment box is shown.
            CommentText = "Comment";

            // ObservesProperty raises CanExecuteChanged whenever CanUpdate changes.
            UpdateAddressCommand =
                new DelegateCommand(ExecuteUpdateAddressCommand)
                    .ObservesProperty(() => CanUpdate);

            StartSelfCheckCommand = new AsyncCommand(ExecuteStartSelfCheckCommand);

            EditAddressCommand = new AsyncCommand(ExecuteEditAddressCommand);
            CancelEditAddressCommand = new DelegateCommand(ExecuteCancelEditAddressCommand);
            OkCommand = new AsyncCommand(ExecuteOKCommand);

            CanUpdate = true;
            ShowSiteAddressInfo = true;
            OkEnabled = true;
            OkVisible = false;
            OkText = AppResources.OK;

            // Loads the saved user-to-site map here so it is ready when OnNavigatedTo calls
            // RefreshSites.
            LoadLastSelectedSites();
        }

        /// <summary>
        /// Leaves edit mode and restores the snapshot taken by ExecuteEditAddressCommand,
        /// discarding whatever was typed; it relies on that command having run first to create the
        /// snapshot.
        /// </summary>
        private void ExecuteCancelEditAddressCommand()
        {
            IsEditVisible = true;
            IsReadOnlyAddress = true;
            IsEditAddress = false;
            UpdateAddressVisible = false;
            StartVisible = true;
            Address = originalAddress;
            SiteAddress = Address.FullAddress;
        }
        /// <summary>
        /// Leaves edit mode and saves the edited address for the selected site through the service,
        /// then rebuilds the displayed full address from the same object.
        /// </summary>
        private void ExecuteUpdateAddressCommand()
        {
            IsEditVisible = true;
            IsReadOnlyAddress = true;
            IsEditAddress = false;
           
            UpdateAddressVisible = false;
            StartVisible = true;
            // False only for the duration of the synchronous UpdateAddress call on the calling
            // thread.
            CanUpdate = false;
            ewService.UpdateAddress(SelectedSite.Id, Address);
            CanUpdate = true;
            RaisePropertyChanged(nameof(Address));

            SiteAddress = Address.FullAddress;
        }

        

        /// <summary>
        /// Switches the view to edit mode, snapshots every address field so cancel can undo edits,
        /// then cycles Address through null and back so the entries pick up the current values.
        /// </summary>
        private async Task ExecuteEditAddressCommand()
        {
            IsEditVisible = false;
            UpdateAddressVisible = true;
            IsReadOnlyAddress = false;
            IsEditAddress = true;
            StartVisible = false;
            // A 200 ms pause on a thread-pool thread, letting the view switch to edit mode before
            // the address is copied and cycled.
            await Task.Run(() => { 
                Task.Delay(200).Wait();
            });
            //Need this otherwise it doesn't refresh in the UI
            //Even though the properties is already in the entries
            originalShipToCompany = ShipToCompanyOrName;
            // A field-by-field copy rather than a reference, because the bound entries write
            // straight into the current Address object.
            originalAddress = new SiteInfoAddress()
            {
                Attn = Address.Attn,
                City = Address.City,
                Country = Address.Country,
                Id = Address.Id,
                ShipToCompanyOrName = Address.ShipToCompanyOrName,
                SiteId = Address.SiteId,
                StateOrProvince = Address.StateOrProvince,
                StreetAddress1 = Address.StreetAddress1,
                StreetAddress2 = Address.StreetAddress2,
                Telephone = Address.Telephone,
                ZipOrPostalCode = Address.ZipOrPostalCode
            };
            var tempAddress = Address;
            Address = null;
            await Task.Run(() => {
                Task.Delay(200).Wait();
            });
            Address = tempAddress;
            RaisePropertyChanged(nameof(Address));
        }

        /// <summary>
        /// With no comment but recorded errors, asks for confirmation first: Continue downgrades
        /// the submission to a non-issue and submits, while Go Back does nothing so the user can
        /// add a comment. Every other case submits in the current mode.
        /// </summary>
        private async Task ExecuteOKCommand()
        {
            loggingService.Info("Submit button pressed");
            if (string.IsNullOrEmpty(Comment) && selfCheckErrors.Length > 0)
            {
                //ShowAreYouSureDialog if it looks like trouble
                loggingService.Info("Showing Are you sure dialog");
                var result = await ShowAreYouSureDialog();
                if (result)
                {
                    SubmitAsIssue = false;
                    await Submit();
                }
            }
            else
            {
                await Submit();
            }

        }
        /// <summary>
        /// Files the run's result once per run and then leaves for LimitedReadingsPage. All work
        /// runs on a thread-pool thread. The issue path creates an issue from the user comment and
        /// error texts; the non-issue path creates a record whose first comment is "Non-Issue".
        /// Both link errors that carry an Id, upload the app, readings and status logs, save a new
        /// vacuum when the no-filter check passed, then fetch and upload the firmware log.
        /// </summary>
        private async Task Submit()
        {

            // Blocks a second submit from repeated taps or from both the back path and OK;
            // issueSubmitted is reset only when a new run starts.
            if (selfCheckRunning || issueSubmitted)
            {
                return;
            }
            issueSubmitted = true;
            OkEnabled = false;
            OkText = AppResources.PleaseWait;

            UpdatableDialogViewModel dialog = null;
            Task waitMessageTask = null;


            await Task.Run(async () =>
            {
                try
                {
                    dialog = new UpdatableDialogViewModel();
                    // No buttons at all: the dialog is a progress display closed in the finally
                    // block below.
                    dialog.IsCancelButtonVisible = false;
                    dialog.IsNegativeButtonVisible = false;
                    dialog.IsPositiveButtonVisible = false;




                    if (SubmitAsIssue)
                    {
                        dialog.Title = AppResources.CreateIssueAndUploadingLogs;
                        dialog.MessageTop = AppResources.CreatingIssue;
                        _extendedPageDialogService.ShowUpdatableDialog(dialog);

                        // Only the issue path runs this message cycle; its task is disposed in the
                        // finally block.
                        waitMessageTask = new WaitDialogHelper().StartWaitMessageCycle(dialog);

                        //Create new issue
                        var comments = new List<string>();
                        if (!string.IsNullOrEmpty(Comment))
                            comments.Add(Comment);
                        // Example: the comment "pump noisy" and two errors give three comments,
                        // with the user's text first.
                        comments.AddRange(selfCheckErrors.Select(s => s.ErrorText));

                        string issueId = null;
                        try
                        {
                            // The true flag marks an issue; the non-issue path passes false.
                            issueId = ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId, comments.ToArray(), true);
                            // Only errors that have an Id are linked as product issues; the texts
                            // of all errors were already added as comments.
                            ewService.UpdateEwIssueWithProductIssues(issueId, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());
                            dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(appLogger.AppLogFilePath);
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueId);
                            dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(device.LogFilepath);
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueId);
                            dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(device.DebugLogFilepath);
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueId);
                            // After a passed no-filter check, the new vacuum is reported to the
                            // service and also saved locally as P2InHigh in this serial's unit
                            // settings.
                            if (selfCheckProcess.PassedNoFilterCheck)
                            {
                                ewService.UpdateNoFilterInfoWithReset(device.SerialNumber, selfCheckProcess.NewVacuum);
                                var storedUnitSettings = unitSettingsRepository.GetBySerial(device.SerialNumber);
                                storedUnitSettings.P2InHigh = selfCheckProcess.NewVacuum;
                                unitSettingsRepository.InsertOrUpdate(storedUnitSettings);
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failure here alerts the user on the main thread but the flow
                            // continues; if the issue was already created, issueId stays set and
                            // the firmware log is still attempted below.
                            loggingService.Error(ex.Message);
                            loggingService.Error(ex.StackTrace);

                            await mainThreadInvoker.BeginInvoke(async () =>
                            {
                                await pageDialogService.DisplayAlertAsync(AppResources.Error,
                                    "Could not create issue in EW. " + ex.Message, AppResources.OK);
                            });
                        }

                        //Save firmware log to EW
                        if (!string.IsNullOrEmpty(issueId))
                        {
                            // Reached only when an issue exists to attach the firmware log to.
                            string firmwareFileName = null;
                            GetLogsProgressVisible = true;
                            try
                            {
                                var logWatch = new Stopwatch();
                                logWatch.Start();
                                loggingService.Info("Starting to get device logs.");
                                dialog.MessageTop = AppResources.GettingFirmwareLog;
                                // Reads the log from the device, which raises GetLogsProgress
                                // along the way; the returned name is uploaded next.
                                firmwareFileName = device.GetLogs(250, 300);
                                loggingService.Info("Device logs retrieved completely.");
                                logWatch.Stop();
                            }
                            catch (Exception ex)
                            {
                                loggingService.Error(ex.Message);
                                loggingService.Error(ex.StackTrace);
                                // If GetLogs throws, this text goes up as the firmware log.
                                firmwareFileName = "Error retrieving logs";
                            }

                            // Upload failures here are only logged; no alert is shown.
                            try
                            {
                                dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(firmwareFileName);
                                ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Firmware,
                                    firmwareFileName, false, issueId);
                            }
                            catch (Exception ex)
                            {
                                loggingService.Error($"Error sending phx42 logs to Support Portal:  {ex.Message}");
                                loggingService.Error(ex.StackTrace);
                            }
                        }

                        //To support BackPressed
                        issueId = null;
                    }
                    else
                    {
                        dialog.Title = AppResources.UploadingLogs;
                        // exitFromBack is set by BackPressed, which already shows its own
                        // please-wait dialog, so this one is not opened.
                        if (!exitFromBack)
                        {
                            _extendedPageDialogService.ShowUpdatableDialog(dialog);
                        }
                        // Unlike the issue path, everything here sits in one try, so a failed
                        // record creation or log upload also skips the firmware log.
                        await Task.Run(async () =>
                        {
                            try
                            {
                                var comments = new List<string>();
                                // The "Non-Issue" marker always comes first, followed by any error
                                // texts.
                                comments.Add("Non-Issue");
                                if (selfCheckErrors.Any())
                                {
                                    comments.AddRange(selfCheckErrors.Select(s => s.ErrorText));
                                }
                                string issueId =
                                    ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId, comments.ToArray(), false);
                                ewService.UpdateEwIssueWithProductIssues(issueId, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());

                                dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(appLogger.AppLogFilePath);
                                ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueId);
                                dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(device.LogFilepath);
                                ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueId);
                                dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(device.DebugLogFilepath);
                                ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueId);
                                if (selfCheckProcess.PassedNoFilterCheck)
                                {
                                    ewService.UpdateNoFilterInfoWithReset(device.SerialNumber, selfCheckProcess.NewVacuum);
                                    var storedUnitSettings = unitSettingsRepository.GetBySerial(device.SerialNumber);
                                    storedUnitSettings.P2InHigh = selfCheckProcess.NewVacuum;
                                    unitSettingsRepository.InsertOrUpdate(storedUnitSettings);
                                }

                                // Same firmware log steps as the issue path, attached to the
                                // non-issue record.
                                if (!string.IsNullOrEmpty(issueId))
                                {
                                    string firmwareFileName = null;
                                    GetLogsProgressVisible = true;
                                    try
                                    {
                                        var logWatch = new Stopwatch();
                                        logWatch.Start();
                                        loggingService.Info("Starting to get device logs.");
                                        dialog.MessageTop = AppResources.GettingFirmwareLog;
                                        firmwareFileName = device.GetLogs(250, 300);
                                        loggingService.Info("Device logs retrieved completely.");
                                        logWatch.Stop();
                                    }
                                    catch (Exception ex)
                                    {
                                        loggingService.Error(ex.Message);
                                        loggingService.Error(ex.StackTrace);
                                        // If GetLogs throws, this text goes up as the firmware log.
                                        firmwareFileName = "Error retrieving logs";
                                    }

                                    try
                                    {
                                        dialog.MessageTop = AppResources.Uploading + " " + Path.GetFileName(firmwareFileName);
                                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Firmware,
                                            firmwareFileName, false, issueId);
                                    }
                                    catch (Exception ex)
                                    {
                                        loggingService.Error($"Error sending phx42 logs to Support Portal:  {ex.Message}");
                                        loggingService.Error(ex.StackTrace);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                loggingService.Error(ex.Message);
                                loggingService.Error(ex.StackTrace);

                                await mainThreadInvoker.BeginInvoke(async () =>
                                {
                                    await pageDialogService.DisplayAlertAsync(AppResources.Error,
                                        "Could not create issue in EW. " + ex.Message, AppResources.OK);
                                });
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner handlers, such as building or showing the
                    // dialog; these are logged only.
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                }
                finally
                {
                    // Closing and disposing are best-effort so that the navigation below always
                    // runs.
                    try
                    {
                        if (dialog != null)
                        {
                            if (!dialog.IsClosed)
                                dialog.Close();
                            dialog = null;
                        }

                        waitMessageTask?.Dispose();
                    }
                    catch (Exception) { }
                }

                // Navigation happens whether filing succeeded or not, passing on the same device
                // object.
                await mainThreadInvoker.BeginInvoke(async () =>
                {
                    var parameters = new NavigationParameters();
                    parameters.Add("device", device);
                    await navigationService.NavigateAsync("LimitedReadingsPage", parameters, false, true);
                });
            });

        }

        /// <summary>
        /// Runs the self-check on a thread-pool thread with error reporting disabled, then either
        /// auto-files a back-cancelled run or sets up OK and the comment controls. Error reporting
        /// is re-enabled only after the whole background task, including any auto-submit, has
        /// finished.
        /// </summary>
        private async Task ExecuteStartSelfCheckCommand()
        {

            ShowSiteAddressInfo = false;
            StartVisible = false;

            errorReportingService.Disable();

            // Reset so the result of this run can be submitted once.
            issueSubmitted = false;
            IsEditVisible = false;
            await Task.Run(async () =>
            {
                try
                {
                    selfCheckRunning = true;
                   

                        // Each callback is a method of this class that shows a dialog on the main
                        // thread and returns only when it is answered, which is how the process
                        // waits for the user.
                        selfCheckErrors =
                            await selfCheckProcess.RunSelfCheck(ReadyForProbeCheck, GasCheckDialog, GetCalibrationGas,
                                UserReadyForGas, RemoveGas, ReplaceFilter, NoFilter, _extendedPageDialogService);
                   

                    selfCheckRunning = false;

                    // For a real unit (serial not containing "sim" in any case) with EnableCode24
                    // off, the device gets a threshold call where only the last argument is set,
                    // to that false flag.
                    if (!unitSettings.EnableCode24 && !device.SerialNumber.ToLower().Contains("sim"))
                    {
                        device.SetShutdownThresholds(null, null, null, null, null, unitSettings.EnableCode24);
                    }

                    // A run cancelled from the failed-steps back dialog is filed straight away as a
                    // non-issue with its logs, without showing the OK and comment controls.
                    if (submitFromBack)
                    {
                        SubmitAsIssue = false;
                        await Submit();
                    }
                    else
                    {
                        // UpdateOkEnabled runs before the mode is chosen; the SubmitAsIssue setter
                        // below recomputes it for the final mode.
                        OkVisible = true;
                        UpdateOkEnabled();
                        // With errors the user must file an issue: the toggle is hidden and the
                        // caption becomes a literal "Submit Issue".
                        if (selfCheckErrors.Any())
                        {
                            SubmitAsIssueVisible = false;
                            SubmitAsIssue = true;
                            CommentShown = true;
                            OkText = "Submit Issue";
                        }
                        else
                        {
                            // A clean run defaults to a non-issue but offers the toggle to file an
                            // issue instead.
                            SubmitAsIssue = false;
                            SubmitAsIssueVisible = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A crash in the run itself is filed automatically as an issue whose comments
                    // are the exception message and stack trace, with the three logs but no
                    // firmware log, and then the page goes back.
                    selfCheckRunning = false;
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                    await mainThreadInvoker.BeginInvoke(async () =>
                    {
                        await pageDialogService.DisplayAlertAsync(AppResources.Error,
                            "An error occurred during self check. Attempting to send issue to EW. " + ex.Message,
                            AppResources.OK);
                    });

                    try
                    {
                        var issueId =
                            ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId,
                                new[] {ex.Message, ex.StackTrace}, true);
                        ewService.UpdateEwIssueWithProductIssues(issueId, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueId);
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueId);
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueId);
                    }
                    catch (Exception exx)
                    {
                        loggingService.Error(exx.Message);
                        loggingService.Error(exx.StackTrace);

                        await mainThreadInvoker.BeginInvoke(async () =>
                        {
                            await pageDialogService.DisplayAlertAsync(AppResources.Error,
                                "Could not create issue in EW. " + exx.Message, AppResources.OK);
                        });
                    }

                    // GoBackAsync is dispatched without awaiting, so error reporting is re-enabled
                    // right after.
                    mainThreadInvoker.BeginInvoke(() =>
                    {
                        navigationService.GoBackAsync();
                    });
                }
            });

            errorReportingService.Enable();
        }



        /// <summary>
        /// RemoveGas, UserReadyForGas, ReplaceFilter, NoFilter and ReadyForProbeCheck share one
        /// pattern: a one-button alert with a fixed resource title is shown on the main thread, and
        /// the task completes only when the user dismisses it.
        /// </summary>
        public async Task RemoveGas(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync(AppResources.RemoveGas,
                    message, accept);
            });
        }

        public async Task UserReadyForGas(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync(AppResources.Ready,
                    message, accept);
            });
        }

        public async Task ReplaceFilter(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync(AppResources.ReplaceFilter,
                    message, accept);
            });
        }
        public async Task NoFilter(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync(AppResources.NoFilterCheck,
                    message, accept);
            });
        }

        /// <summary>
        /// Asks the user to pick one of the given numbers from an action sheet on the main thread.
        /// For example, with choices 5 and 25 the buttons read "5" and "25"; tapping "25" sets
        /// result to "25", which parses, so 25 is returned.
        /// </summary>
        public async Task<int> GetCalibrationGas(string message, params int[] choices)
        {
            return await mainThreadInvoker.BeginInvoke(async () =>
            {
                var result = "";
                var choice = -1;
                do
                {
                    // Each button writes its own label into result; closing the sheet without a
                    // button leaves result unparseable, so the loop shows the sheet again.
                    await pageDialogService.DisplayActionSheetAsync(message, choices.Select(c => ActionSheetButton.CreateButton(c.ToString(), t => { result = t; }, c.ToString())).ToArray());
                }
                while (!int.TryParse(result, out choice));
                return choice;
            });
        }

        public async Task ReadyForProbeCheck(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync(AppResources.ProbeCheck,
                    message, accept);
            });
        }

        /// <summary>
        /// Returns true when the accept button is pressed and false for cancel.
        /// </summary>
        public async Task<bool> GasCheckDialog(string message, string accept, string cancel)
        {
            return await mainThreadInvoker.BeginInvoke(async () =>
            {
                return await pageDialogService.DisplayAlertAsync(AppResources.GasCheck, message, accept, cancel);
            });
        }


        /// <summary>
        /// Same one-button pattern, with the literal title "Restarting phx42".
        /// </summary>
        public async Task ReadyForReconnectDialog(string message, string accept)
        {
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                await pageDialogService.DisplayAlertAsync("Restarting phx42",
                    message, accept);
            });
        }

        /// <summary>
        /// Prepares the page: stores the device, loads sites, settings and the process. On a site
        /// lookup failure or an empty site list it alerts and goes back before the process is
        /// created.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Suppresses this one error while the page is active; the Continue path of BackPressed
            // re-enables it.
            errorReportingService.DisableError("Remove probe tip filter");


            device = parameters["device"] as IPhx42DeviceService;

            // Feeds GetLogsProgress during firmware log reads in Submit.
            device.GetLogsProgress += DeviceOnGetLogsProgress;

            try
            {
                RefreshSites();
            }
            catch (Exception ex)
            {
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
                await pageDialogService.DisplayAlertAsync(AppResources.Error, "Could not retrieve site IDs from Customer Support Portal.  Check your internet connection.", AppResources.OK);
                navigationService.GoBackAsync();
                return;
            }

            if (Sites.Length == 0)
            {
                loggingService.Info("No site ids found for " + ewService.UserName);
                await pageDialogService.DisplayAlertAsync(AppResources.Error, "No site IDs were found for your username.  Please contact CyvoTro support for more assistance.", AppResources.OK);
                navigationService.GoBackAsync();
                return;
            }

            // Uses the first stored product settings entry.
            var productSettings = productSettingsRepository.GetAll()[0];

            // Serial numbers containing "sim" in any case get default unit settings instead of
            // stored ones.
            if (device.SerialNumber.ToLower().Contains("sim"))
            {
                unitSettings = new UnitSettings();
            }
            else
            {
                unitSettings = unitSettingsRepository.GetBySerial(device.SerialNumber);
            }

            try
            {
                selfCheckProcess = selfCheckProcessFunc(device, productSettings, unitSettings);
            }
            catch (Exception)
            {
                // Fallback built from fresh helper instances and a new MainThreadInvoker rather
                // than the injected one.
                selfCheckProcess = new SelfCheckProcess(device,
                    new PredicateRunner(),
                    new DelayService(),
                    new TimerService(),
                    ewService,
                    phx42LastSeenRepository,
                    errorReportingService,
                    loggingService,
                    new MainThreadInvoker(),
                    productSettings,
                    unitSettings);
            }

            Steps = selfCheckProcess.Steps;
        }

        private void DeviceOnGetLogsProgress(object sender, GetLogsProgressEventArgs e)
        {
            GetLogsProgress = e.Progress;
        }

        /// <summary>
        /// Closes the please-wait dialog opened by BackPressed if it is still open when the page is
        /// left.
        /// </summary>
        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {
            if (pleaseWaitDialog != null && !pleaseWaitDialog.IsClosed)
            {
                pleaseWaitDialog.Close();
            }
        }

        /// <summary>
        /// Reloads and sorts the user's sites, then reselects the one saved for the current user
        /// name. Example: if the history maps this user to SiteId A and A is in the new list, it
        /// becomes SelectedSite; a missing entry or a SiteId no longer listed leaves nothing
        /// selected.
        /// </summary>
        private void RefreshSites()
        {
            Sites = ewService.GetSiteInfos().OrderBy(s => s.SiteId).ToArray();

            var lastSite = _siteHistory.GetValueOrDefault(ewService.UserName, null);
            if (string.IsNullOrWhiteSpace(lastSite))
                return;

            var site = Sites.FirstOrDefault(s => s.SiteId == lastSite);
            if (site == null)
                return;

            _refreshingSites = true;
            SelectedSite = site;
            _refreshingSites = false;
        }
        /// <summary>
        /// Records the current selection under the user name and rewrites the whole map as indented
        /// JSON, replacing the file; skipped during RefreshSites.
        /// </summary>
        private void SaveLastSelectedSites()
        {
            if (_refreshingSites)
                return;

            _siteHistory[ewService.UserName] = SelectedSite.SiteId;
            var json = JsonConvert.SerializeObject(
                _siteHistory,
                Formatting.Indented);
            fileManager.WriteAllText(Path.Combine(fileManager.LocalAppDatabaseDirectory, SitesFile), json);
        }

        /// <summary>
        /// Clears the map, then reads it from the file; a missing or blank file leaves it empty.
        /// </summary>
        private void LoadLastSelectedSites()
        {
            if (_refreshingSites)
                return;

            _siteHistory.Clear();
            var sitesHistoryPath = Path.Combine(fileManager.LocalAppDatabaseDirectory, SitesFile);
            if (!fileManager.FileExists(sitesHistoryPath))
                return;

            var json = fileManager.ReadAllText(sitesHistoryPath);
            if (string.IsNullOrWhiteSpace(json))
                return;
            _siteHistory = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }

        private bool commentShown;
        private bool okVisible;
        private string okText;
        private bool okEnabled;
        private bool startVisible;
        private bool updateAddressVisible;
        /// <summary>
        /// Guards Submit so each run is filed once.
        /// </summary>
        private bool issueSubmitted;
        /// <summary>
        /// Set by the Continue path of BackPressed; read when RunSelfCheck returns so the cancelled
        /// run is filed as a non-issue.
        /// </summary>
        private bool submitFromBack;

        private bool backButtonProcessing;
        /// <summary>
        /// Tells the non-issue path of Submit not to open its own dialog over the please-wait
        /// dialog.
        /// </summary>
        private bool exitFromBack;
        /// <summary>
        /// Non-null once BackPressed has started cancelling; later back presses are then ignored.
        /// </summary>
        private UpdatableDialogViewModel pleaseWaitDialog;

        /// <summary>
        /// Handles the hardware back button. A completed, failed step other than Charge leads to a
        /// confirmation: Continue cancels the run and files it as a non-issue, Go Back resumes.
        /// With no such step the run is cancelled and the page goes to LimitedReadingsPage without
        /// filing anything.
        /// </summary>
        public async void BackPressed()
        {
            loggingService.Info("Back Pressed");

            if (backButtonProcessing || pleaseWaitDialog != null)
            {
                loggingService.Info("Please wait dialog already shown... ignoring back button press");
                return;
            }

            backButtonProcessing = true;

            if (selfCheckRunning)
            {
                // Pausing keeps the process from advancing while the dialog is shown; Go Back
                // unpauses it.
                selfCheckProcess.IsPaused = true;
            }
            if (selfCheckProcess.Steps.Any(s => s.IsComplete && !s.Passed && s.EnglishName != SelfCheckSteps.Charge.Item2))//Any failed steps in the self check process needed to go into the gui
            {
                loggingService.Info("Detected failed steps... showing Are You Sure dialog");
                if (await ShowAreYouSureDialog())
                {
                    pleaseWaitDialog = new UpdatableDialogViewModel();
                    pleaseWaitDialog.Title = AppResources.PleaseWait;
                    pleaseWaitDialog.MessageTop = AppResources.CancelingSelfCheck;
                    _extendedPageDialogService.ShowUpdatableDialog(pleaseWaitDialog);

                    // Captured before cancelling: if the run had already ended, no returning
                    // RunSelfCheck will call Submit, so it is called here instead.
                    var runEnded = !selfCheckRunning;
                    submitFromBack = true;
                    await selfCheckProcess.Cancel();
                    selfCheckRunning = false;
                    exitFromBack = true;
                    errorReportingService.EnableError("Remove probe tip filter");
                    // Setting SubmitAsIssue to false here does not submit by itself; the upload
                    // runs when the cancelled RunSelfCheck returns and the submitFromBack branch
                    // calls Submit, or here when the run had already ended.
                    SubmitAsIssue = false;
                    if (runEnded)
                    {
                        await Submit();
                    }
                }
                else
                {
                    // Clearing the flag lets a later back press be handled again.
                    backButtonProcessing = false;
                    selfCheckProcess.IsPaused = false;
                }
            }
            else
            {
                loggingService.Info("No failed steps... Cancelling self check and navigating back to home");
                await selfCheckProcess.Cancel();

                var parameters = new NavigationParameters();
                parameters.Add("device", device);
                await navigationService.NavigateAsync("LimitedReadingsPage", parameters, false, true);
                backButtonProcessing = false;

            }
        }

        /// <summary>
        /// Shows the trouble warning on the main thread and returns true for Continue and false for
        /// Go Back, read through the captured local after the dispatched call completes.
        /// </summary>
        async Task<bool> ShowAreYouSureDialog()
        {
            bool result = false;
            await mainThreadInvoker.BeginInvoke(async () =>
            {
                result = await pageDialogService.DisplayAlertAsync(AppResources.AreYouSure,
                   AppResources.LooksLikeTroubleDialog,
                   AppResources.Continue, AppResources.GoBack);
            });
            return result;
        }

        private bool submitAsIssue;
        private bool submitAsIssueVisible;
        private string comment;
        private string commentText;
        /// <summary>
        /// Stored or default unit settings from OnNavigatedTo; its EnableCode24 decides the
        /// threshold call after a run.
        /// </summary>
        private UnitSettings unitSettings;

        private SiteInfoAddress address;

        private bool isReadOnlyAddress;

        private bool isEditAddress;
        /// <summary>
        /// Snapshot copied by ExecuteEditAddressCommand and restored by
        /// ExecuteCancelEditAddressCommand.
        /// </summary>
        private SiteInfoAddress originalAddress;
        private string originalShipToCompany;
        private bool isEditVisible;

        /// <summary>
        /// Edit button visibility: off until a site is chosen, during editing and once a run
        /// starts.
        /// </summary>
        public bool IsEditVisible
        {
            get { return isEditVisible; }
            protected set { SetProperty(ref isEditVisible, value); }
        }
    }
}

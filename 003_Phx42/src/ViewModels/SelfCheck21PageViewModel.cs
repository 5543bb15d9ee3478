using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Newtonsoft.Json;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Processes;
using Phx42.Resources;
using Phx42.Services;
using Phx42.Util;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;

namespace Phx42.ViewModels
{
    public class SelfCheck21PageViewModel : BaseViewModel
    {
        private readonly IEWService ewService;
        private readonly Func<IPhxDeviceService, Phx21SelfCheckProcess> selfCheckProcessFunc;

        private Phx21SelfCheckProcess selfCheckProcess;

        private readonly IPageDialogService pageDialogService;
        private readonly IMainThreadInvoker mainThreadInvoker;
        private readonly INavigationService navigationService;
        private readonly IFileManager fileManager;
        private readonly IDialogService dialogService;
        private readonly IErrorReportingService errorReportingService;
        private readonly ILoggingService loggingService;
        private readonly IExtendedPageDialogService _extendedPageDialogService;
        private readonly IAppLogger appLogger;

        private IPhxDeviceService device;
        private string siteAddress;
        private SiteInfo selectedSite;
        private SelfCheckError[] selfCheckErrors = new SelfCheckError[0];
        private SiteInfo[] sites;
        private bool canUpdate;
        private ProcessStepCollection steps;
        private bool showSiteAddressInfo;
        private bool commentShown;
        private bool okVisible;
        private string okText;
        private bool okEnabled;
        private bool startVisible;
        private bool updateAddressVisible;
        private bool issueSubmitted;
        private bool submitFromBack;
        private bool isEditVisible;
        private const string SitesFile = "sites.json";
        private Dictionary<string, string> _siteHistory = new Dictionary<string, string>();
        private bool selfCheckRunning;
        private bool _refreshingSites;
        private double getLogsProgress;
        private bool getLogsProgressVisible;
        private bool submitAsIssue;
        private bool submitAsIssueVisible;
        private string comment;
        private string commentText;
        private bool isReadOnlyAddress;
        private bool isEditAddress;
        private SiteInfoAddress address;
        private string originalShipToCompany;
        private SiteInfoAddress originalAddress;

        public bool IsEditVisible
        {
            get => isEditVisible;
            protected set => SetProperty(ref isEditVisible, value);
        }

        public double GetLogsProgress
        {
            get => getLogsProgress;
            protected set => SetProperty(ref getLogsProgress, value);
        }

        public bool GetLogsProgressVisible
        {
            get => getLogsProgressVisible;
            protected set => SetProperty(ref getLogsProgressVisible, value);
        }

        public bool UpdateAddressVisible
        {
            get => updateAddressVisible;
            protected set => SetProperty(ref updateAddressVisible, value);
        }

        public SiteInfoAddress Address
        {
            get => address;
            set => SetProperty(ref address, value);
        }

        public bool StartVisible
        {
            get => startVisible;
            protected set => SetProperty(ref startVisible, value);
        }

        public bool ShowSiteAddressInfo
        {
            get => showSiteAddressInfo;
            protected set => SetProperty(ref showSiteAddressInfo, value);
        }

        public ProcessStepCollection Steps
        {
            get => steps;
            protected set => SetProperty(ref steps, value);
        }

        public SiteInfo[] Sites
        {
            get => sites;
            protected set => SetProperty(ref sites, value);
        }

        public string ShipToCompanyOrName => address?.ShipToCompanyOrName;

        public SiteInfo SelectedSite
        {
            get => selectedSite;
            set
            {
                if (value == null)
                {
                    // Setting this null is preventing any update because this value updates manually. 
                    return;
                }

                SetProperty(ref selectedSite, value);
                device.Site = selectedSite.SiteId;
                appLogger.SetSite(selectedSite.SiteId);
                Address = ewService.GetSiteInfoAddress(selectedSite.Id);
                SiteAddress = Address.FullAddress;
                IsEditVisible = true;

                if (SelectedSite != null)
                {
                    StartVisible = true;
                    SaveLastSelectedSites();
                }
            }
        }

        public string SiteAddress
        {
            get => siteAddress;
            set => SetProperty(ref siteAddress, value);
        }

        public bool CanUpdate
        {
            get => canUpdate;
            protected set => SetProperty(ref canUpdate, value);
        }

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
            get => commentText;
            protected set => SetProperty(ref commentText, value);
        }

        private void UpdateOkEnabled()
        {
            if (SubmitAsIssue)
            {
                // If we're submitting as an issue and there are no errors then comment is required
                if (selfCheckErrors.Any())
                {
                    CommentText = "Comment";
                    OkEnabled = !selfCheckRunning;
                }
                else
                {
                    CommentText = "Comment (Required)";
                    OkEnabled =  !selfCheckRunning && !string.IsNullOrEmpty(Comment);
                }
            }
            else
            {
                // Submit as Comment
                CommentText = "Comment";
                OkEnabled = !selfCheckRunning;
            }
        }

        public bool OkVisible
        {
            get => okVisible;
            protected set => SetProperty(ref okVisible, value);
        }

        public bool OkEnabled
        {
            get => okEnabled;
            protected set => SetProperty(ref okEnabled, value);
        }

        public string OkText
        {
            get => okText;
            protected set => SetProperty(ref okText, value);
        }

        public bool SubmitAsIssue
        {
            get => submitAsIssue;
            set
            {
                SetProperty(ref submitAsIssue, value);
                if (submitAsIssue)
                {
                    // Reveal the comment text and Submit button and immediately permit them to use them. 
                    CommentShown = true;
                    OkText = "Submit Issue";
                }
                else
                {
                    CommentShown = true;
                    OkText = "OK";
                }
                UpdateOkEnabled();
            }
        }

        public bool SubmitAsIssueVisible
        {
            get => submitAsIssueVisible;
            protected set => SetProperty(ref submitAsIssueVisible, value);
        }

        public string Comment
        {
            get => comment;
            set
            {
                comment = value;
                UpdateOkEnabled();
            }
        }

        public bool IsReadOnlyAddress
        {
            get => isReadOnlyAddress;
            set => SetProperty(ref isReadOnlyAddress, value);
        }

        public bool IsEditAddress
        {
            get => isEditAddress;
            set => SetProperty(ref isEditAddress, value);
        }


        public DelegateCommand UpdateAddressCommand { get; protected set; }
        public AsyncCommand StartSelfCheckCommand { get; protected set; }
        public AsyncCommand EditAddressCommand { get; protected set; }
        public DelegateCommand CancelEditAddressCommand { get; protected set; }
        public AsyncCommand OkCommand { get; protected set; }

        public SelfCheck21PageViewModel(IEWService ewService,
            Func<IPhxDeviceService, Phx21SelfCheckProcess> selfCheckProcessFunc,
            IPageDialogService pageDialogService,
            IMainThreadInvoker mainThreadInvoker,
            INavigationService navigationService,
            IFileManager fileManager,
            IDialogService dialogService,
            IErrorReportingService errorReportingService,
            ILoggingService loggingService,
            IExtendedPageDialogService extendedPageDialogService,
            IAppLogger appLogger)
        {
            this.ewService = ewService;
            this.selfCheckProcessFunc = selfCheckProcessFunc;
            this.pageDialogService = pageDialogService;
            this.mainThreadInvoker = mainThreadInvoker;
            this.navigationService = navigationService;
            this.fileManager = fileManager;
            this.dialogService = dialogService;
            this.errorReportingService = errorReportingService;
            this.loggingService = loggingService;
            _extendedPageDialogService = extendedPageDialogService;
            this.appLogger = appLogger;
            CommentText = "Comment";
            UpdateAddressCommand = new DelegateCommand(ExecuteUpdateAddressCommand).ObservesProperty(() => CanUpdate);
            StartSelfCheckCommand = new AsyncCommand(ExecuteStartSelfCheckCommand);
            EditAddressCommand = new AsyncCommand(ExecuteEditAddressCommand);
            CancelEditAddressCommand = new DelegateCommand(ExecuteCancelEditAddressCommand);
            OkCommand = new AsyncCommand(ExecuteOKCommand);
            CanUpdate = true;
            ShowSiteAddressInfo = true;
            IsReadOnlyAddress = true;
            OkEnabled = true;
            OkVisible = false;
            OkText = AppResources.OK;
            LoadLastSelectedSites();
        }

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

        private async Task ExecuteEditAddressCommand()
        {
            IsEditVisible = false;
            UpdateAddressVisible = true;
            IsReadOnlyAddress = false;
            IsEditAddress = true;
            StartVisible = false;

            // Not sure why we need these lines but it seems the entry doesn't get updated
            // immediately.
            await Task.Run(() =>
            {
                Task.Delay(200).Wait();
            });

            originalShipToCompany = ShipToCompanyOrName;

            originalAddress = new SiteInfoAddress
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
            await Task.Run(() =>
            {
                Task.Delay(200).Wait();
            });
            Address = tempAddress;
            RaisePropertyChanged(nameof(Address));
        }

        private async Task ExecuteOKCommand()
        {
            if (selfCheckRunning || issueSubmitted)
            {
                return;
            }

            issueSubmitted = true;
            OkEnabled = false;
            OkText = "Please wait...";
            Task waitMessageTask = null;
            UpdatableDialogViewModel dialog = null;

            await Task.Run(async () =>
            {
                try
                {
                    dialog = new UpdatableDialogViewModel();
                    dialog.IsCancelButtonVisible = false;
                    dialog.IsNegativeButtonVisible = false;
                    dialog.IsPositiveButtonVisible = false;
                    if (SubmitAsIssue)
                    {
                        dialog.Title = "Creating Issue and Uploading Logs";
                        dialog.MessageTop = "Creating issue";
                        _extendedPageDialogService.ShowUpdatableDialog(dialog);
                        var waitMessageHelper = new WaitDialogHelper();
                        waitMessageTask = waitMessageHelper.StartWaitMessageCycle(dialog);
                        // Submit the issue and the comment.
                        var errorStrings = new List<string>();
                        if (!string.IsNullOrEmpty(Comment)) errorStrings.Add(Comment);
                        errorStrings.AddRange(selfCheckErrors.Select(s => s.ErrorText));
                        string issueNo = null;
#if !DEBUG
                        try
                        {
#endif
                            issueNo = ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId, errorStrings.ToArray(), true);
                            ewService.UpdateEwIssueWithProductIssues(issueNo, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());
                            dialog.MessageTop = $"Uploading {Path.GetFileName(appLogger.AppLogFilePath)}";
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueNo);
                            dialog.MessageTop = $"Uploading {Path.GetFileName(device.LogFilepath)}";
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueNo);
                            dialog.MessageTop = $"Uploading {Path.GetFileName(device.DebugLogFilepath)}";
                            ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueNo);
#if !DEBUG
                        }
                        catch (Exception ex)
                        {
                            loggingService.Error(ex.Message);
                            loggingService.Error(ex.StackTrace);
                            await mainThreadInvoker.BeginInvoke(async () =>
                            {
                                await pageDialogService.DisplayAlertAsync(AppResources.Error,
                                    $"Could not create issue in EW. {ex.Message}", AppResources.OK);
                            });
                        }
#endif
                    }
                    else
                    {
                        dialog.Title = "Uploading Logs";
                        _extendedPageDialogService.ShowUpdatableDialog(dialog);
                        await Task.Run(UploadLogsAsComment);
                    }
                }
                finally
                {
                    try
                    {
                        if (dialog != null)
                        {
                            if (!dialog.IsClosed)
                            {
                                dialog.Close();
                            }
                            dialog = null;
                        }
                        waitMessageTask?.Dispose();
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }
                if (submitFromBack)
                {
                    return;
                }

                await mainThreadInvoker.BeginInvoke(NavigateToWelcome);
            });

            async Task NavigateToWelcome()
            {
                NavigationParameters parameters = new NavigationParameters();
                parameters.Add("device", device);
                await navigationService.NavigateAsync("LimitedReadingsPage", 
                    parameters, 
                    useModalNavigation: false, 
                    animated: true);
            }

            async Task UploadLogsAsComment()
            {
#if !DEBUG
                try
                {
#endif
                    var submitLogs = new List<string> { "Non-Issue" };

                    if (selfCheckErrors.Any())
                    {
                        submitLogs.AddRange(selfCheckErrors.Select(s => s.ErrorText));
                    }

                    var issueNo = ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId, submitLogs.ToArray(), false);
                    ewService.UpdateEwIssueWithProductIssues(issueNo, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());
                    dialog.MessageTop = $"Uploading {Path.GetFileName(appLogger.AppLogFilePath)}";
                    ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueNo);
                    dialog.MessageTop = $"Uploading {Path.GetFileName(device.LogFilepath)}";
                    ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueNo);
                    dialog.MessageTop = $"Uploading {Path.GetFileName(device.DebugLogFilepath)}";
                    ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueNo);
#if !DEBUG
                }
                catch (Exception ex)
                {
                    loggingService.Error(ex.Message);
                    loggingService.Error(ex.StackTrace);
                    await mainThreadInvoker.BeginInvoke(async () =>
                    {
                        await pageDialogService.DisplayAlertAsync(AppResources.Error,
                            $"Could not create issue in EW. {ex.Message}", AppResources.OK);
                    });
                }
#endif
            }
        }

        private async Task ExecuteStartSelfCheckCommand()
        {
            ShowSiteAddressInfo = false;
            StartVisible = false;
            IsEditVisible = false;
            errorReportingService.Disable();
            issueSubmitted = false;

            await Task.Run(async () =>
            {
                try
                {
                    selfCheckRunning = true;
                    selfCheckErrors = await selfCheckProcess.RunSelfCheck();
                    selfCheckRunning = false;

                    if (selfCheckProcess.IsCancelled)
                    {
                        await ExecuteOKCommand();
                        return;
                    }
                    // Re-enable the Ok Button. 
                    OkVisible = true;
                    UpdateOkEnabled();

                    if (selfCheckErrors.Length > 0)
                    {
                        // Limit options on existing current state.
                        SubmitAsIssueVisible = false;
                        SubmitAsIssue = true;
                        CommentShown = true;
                        OkText = "Submit Issue";
                    }
                    else
                    {
                        // If there are no errors, default to comment. 
                        SubmitAsIssue = false;
                        SubmitAsIssueVisible = true;
                    }
                }
                catch (Exception ex)
                {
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
                        var issueNo = ewService.CreateNewEWIssue(device.SerialNumber, SelectedSite.SiteId,
                            new[] {ex.Message, ex.StackTrace}, true);
                        ewService.UpdateEwIssueWithProductIssues(issueNo, selfCheckErrors.Where(s => s.Id.HasValue).Select(s => s.Id).ToArray());
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Phx42App, appLogger.AppLogFilePath, false, issueNo);
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Readings, device.LogFilepath, false, issueNo);
                        ewService.CreateLogFileEntryWithUpload(device.SerialNumber, LogFileType.Status, device.DebugLogFilepath, false, issueNo);

                    }
                    catch (Exception ex2)
                    {
                        loggingService.Error(ex2.Message);
                        loggingService.Error(ex2.StackTrace);
                        await mainThreadInvoker.BeginInvoke(async () =>
                        {
                            await pageDialogService.DisplayAlertAsync(AppResources.Error, "Could not create issue in EW. " + ex2.Message,
                                AppResources.OK);
                        });
                    }

                    mainThreadInvoker.BeginInvoke(() =>
                    {
                        navigationService.GoBackAsync();
                    });
                }
            });
            errorReportingService.Enable();
        }


        private void ExecuteUpdateAddressCommand()
        {
            IsEditVisible = true;
            IsReadOnlyAddress = true;
            IsEditAddress = false;
            UpdateAddressVisible = false;
            StartVisible = true;
            CanUpdate = false;
            ewService.UpdateAddress(SelectedSite.Id, Address);
            CanUpdate = true;
            RaisePropertyChanged(nameof(Address));

            SiteAddress = Address.FullAddress;
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            errorReportingService.DisableError("Remove probe tip filter");
            device = parameters["device"] as IPhxDeviceService;
            try
            {
                RefreshSites();
            }
            catch (Exception e)
            {
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
                await pageDialogService.DisplayAlertAsync(AppResources.Error,
                    "Could not retrieve site IDs from Customer Support Portal.  Check your internet connection.",
                    AppResources.OK);
                navigationService.GoBackAsync();
                return;
            }

            if (Sites.Length == 0)
            {
                loggingService.Info("No site ids found for " + ewService.UserName);
                await pageDialogService.DisplayAlertAsync(AppResources.Error,
                    "No site IDs were found for your username.  Please contact Redwell support for more assistance.",
                    AppResources.OK);
                navigationService.GoBackAsync();
                return;
            }

            try
            {
                selfCheckProcess = selfCheckProcessFunc(device);
            }
            catch (Exception)
            {
                selfCheckProcess = new Phx21SelfCheckProcess(device, new PredicateRunner(),
                    new MainThreadInvoker(),
                    loggingService,
                    _extendedPageDialogService);
            }

            Steps = selfCheckProcess.Steps;
        }

        private void DeviceOnGetLogsProgress(object sender, Cyvotro.Common.Devices.GetLogsProgressEventArgs e)
        {
            GetLogsProgress = e.Progress;
        }

        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {
            if (selfCheckRunning)
            {
                selfCheckProcess.Cancel();
            }
            submitFromBack = true;
            errorReportingService.EnableError("Remove probe tip filter");
            await ExecuteOKCommand();
        }

        private void RefreshSites()
        {
            Sites = ewService.GetSiteInfos().OrderBy(s => s.SiteId).ToArray();
            string lastSite = _siteHistory.GetValueOrDefault(ewService.UserName);
            if (string.IsNullOrWhiteSpace(lastSite))
            {
                return;
            }
            var site = Sites.FirstOrDefault(si => si.SiteId == lastSite);
            if (site == null)
            {
                return;
            }
            _refreshingSites = true;
            SelectedSite = site;
            _refreshingSites = false;
        }

        private void SaveLastSelectedSites()
        {
            if (_refreshingSites) { return; }
            _siteHistory[ewService.UserName] = SelectedSite.SiteId;
            var json = JsonConvert.SerializeObject(_siteHistory, Formatting.Indented);
            fileManager.WriteAllText(Path.Combine(fileManager.LocalAppDatabaseDirectory, SitesFile), json);
        }

        private void LoadLastSelectedSites()
        {
            if (_refreshingSites) { return; }
            _siteHistory.Clear();
            var filepath = Path.Combine(fileManager.LocalAppDatabaseDirectory, SitesFile);
            if (!fileManager.FileExists(filepath))
            {
                return;
            }
            var json = fileManager.ReadAllText(filepath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            _siteHistory = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }

    }
}

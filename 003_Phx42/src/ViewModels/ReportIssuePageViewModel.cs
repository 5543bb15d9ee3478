/*
 * Lets the user pick one of their sites and describe a problem, then creates a software issue
 * through ewService and attaches three log files to it. OnNavigatedTo takes the device from the
 * navigation parameters and loads the site list, and goes back if the list cannot be fetched or is
 * empty. The last site chosen by each user name is kept in a JSON file under the data directory.
 * That file is read once in the constructor and rewritten each time the user picks a site. Submit
 * is enabled only while a description and a site are set; submitting runs the network work on a
 * background task behind a progress dialog and reports the outcome in an alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using Newtonsoft.Json;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Resources;
using Phx42.Services;
using Phx42.Util;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using Cyvotro.Common.Devices.Services;

namespace Phx42.ViewModels
{
    public class ReportIssuePageViewModel : BaseViewModel
    {
        readonly IEWService ewService;
        readonly IFileManager fileManager;
        readonly ILoggingService loggingService;
        readonly IPageDialogService pageDialogService;
        readonly INavigationService navigationService;
        readonly IExtendedPageDialogService _extendedPageDialogService;
        readonly IAppLogger appLogger;

        /// <summary>
        /// Sites returned by ewService, sorted by SiteId in RefreshSites.
        /// </summary>
        SiteInfo[] sites;
        bool isSubmitEnabled;
        public bool IsSubmitEnabled
        {
            get => isSubmitEnabled;
            protected set => SetProperty(ref isSubmitEnabled, value);
        }
        public SiteInfo[] Sites
        {
            get => sites;
            protected set => SetProperty(ref sites, value);
        }

        SiteInfo selectedSite;
        /// <summary>
        /// Setting a non-null site records it as this user's last choice, unless RefreshSites is
        /// restoring a saved choice; setting null leaves the history as it is. In every case submit
        /// availability is recomputed.
        /// </summary>
        public SiteInfo SelectedSite
        {
            get => selectedSite;
            set
            {
                SetProperty(ref selectedSite, value);
                if (value != null)
                {
                    SaveLastSelectedSites();
                }
                UpdateIsSubmitEnabled();
            }
        }
        /// <summary>
        /// Set from the "device" navigation parameter in OnNavigatedTo; it supplies the serial
        /// number and the readings and status log paths used on submit.
        /// </summary>
        IPhx42DeviceService device;

        /// <summary>
        /// File name for the site history, kept in a subfolder of fileManager.DataDirectory.
        /// </summary>
        const string SitesFile = "sites.json";

        /// <summary>
        /// True only while RefreshSites assigns SelectedSite, so the setter does not write back the
        /// value that was just read from the file.
        /// </summary>
        bool _refreshingSites;

        public ReportIssuePageViewModel(
            IEWService ewService, 
            IFileManager fileManager,
            ILoggingService loggingService, 
            IPageDialogService pageDialogService, 
            INavigationService navigationService,
            IExtendedPageDialogService extendedPageDialogService,
            IAppLogger appLogger)
        {
            this.ewService = ewService;
            this.fileManager = fileManager;
            this.loggingService = loggingService;
            this.pageDialogService = pageDialogService;
            this.navigationService = navigationService;
            this._extendedPageDialogService = extendedPageDialogService;
            this.appLogger = appLogger;

            loggingService.Info("Inside Report Issue View Model Constructor");

            SubmitCommand = new DelegateCommand(ExecuteSubmitCommand);
            // The history is loaded here so it is already in memory when OnNavigatedTo calls
            // RefreshSites, which looks up the saved site.
            LoadLastSelectedSites();
        }

        /// <summary>
        /// Disables submit for the run and shows a dialog with no buttons. On a worker thread it
        /// then creates the issue and uploads the readings, status and app logs, each upload
        /// wrapped in TryUtils.Retry with 3. Any failure is stored in exception, which chooses the
        /// final alert; on success the page navigates back.
        /// </summary>
        async void ExecuteSubmitCommand()
        {
            try
            {
                IsSubmitEnabled = false;
                // Stays null on success; either catch block below sets it to a message, and it
                // decides which alert is shown.
                string exception = null;

                UpdatableDialogViewModel dialog = null;
                IDisposable waitDialogCycle = null;
                try
                {
                    dialog = new UpdatableDialogViewModel();
                    dialog.Title = "Creating Issue and Uploading Logs";
                    dialog.MessageTop = "Creating issue";
                    dialog.IsCancelButtonVisible = false;
                    dialog.IsNegativeButtonVisible = false;
                    dialog.IsPositiveButtonVisible = false;

                    _extendedPageDialogService.ShowUpdatableDialog(dialog);

                    // The returned disposable is released in finally, whether or not the work
                    // succeeds.
                    waitDialogCycle = new WaitDialogHelper().StartWaitMessageCycle(dialog);
                    await Task.Run(() =>
                    {
                        try
                        {
                            // The returned issue id links each uploaded log to this issue; if this
                            // call throws, no upload is attempted.
                            string issueId = ewService.CreateEWSoftwareIssue(Description, SelectedSite.SiteId);

                            // Each upload sets the dialog text before it runs; if an exception
                            // gets out of Retry, the later uploads are skipped and the catch below
                            // records it.
                            TryUtils.Retry(() =>
                            {
                                dialog.MessageTop = "Uploading readings log";
                                ewService.CreateLogFileEntryWithUpload(
                                    device.SerialNumber, 
                                    LogFileType.Readings, 
                                    device.LogFilepath, 
                                    true, 
                                    issueId);
                            }, 3);
                            TryUtils.Retry(() =>
                            {
                                dialog.MessageTop = "Uploading status log";
                                ewService.CreateLogFileEntryWithUpload(
                                    device.SerialNumber, 
                                    LogFileType.Status, 
                                    device.DebugLogFilepath, 
                                    true, 
                                    issueId);
                            }, 3);
                            TryUtils.Retry(() =>
                            {
                                dialog.MessageTop = "Uploading app log";
                                ewService.CreateLogFileEntryWithUpload(
                                    device.SerialNumber, 
                                    LogFileType.Phx42App, 
                                    appLogger.AppLogFilePath, 
                                    true, 
                                    issueId);
                            }, 3);
                        }
                        catch (Exception e)
                        {
                            // Only the outer message decides the alert, while the whole
                            // inner-exception chain is logged with stack traces.
                            exception = e.Message;
                            loggingService.Error(e.Message);
                            loggingService.Error(e.StackTrace);
                            var inner = e;
                            while (inner.InnerException != null)
                            {
                                inner = inner.InnerException;
                                loggingService.Error(inner.Message);
                                loggingService.Error(inner.StackTrace);
                            }
                        }
                    });
                    // Setting dialog to null tells finally that it has already been closed.
                    dialog.Close();
                    dialog = null;
                }
                catch (Exception e)
                {
                    // Catches failures outside the worker, such as building or showing the dialog,
                    // and records the innermost exception message.
                    loggingService.Error(e.GetBaseException().Message, e);
                    exception = e.GetBaseException().Message;
                }
                finally
                {
                    try
                    {
                        // The dialog is closed here only when the close above was skipped by an
                        // exception.
                        if (dialog != null)
                        {
                            if (!dialog.IsClosed) dialog.Close();
                            dialog = null;
                        }
                        waitDialogCycle?.Dispose();
                    }
                    catch (Exception e)
                    {
                        //ignored
                    }
                }

                // Submit is turned back on even after a failure, so the user can try again.
                IsSubmitEnabled = true;
                if (exception == null)
                {
                    await pageDialogService.DisplayAlertAsync("Complete",
                        "Issue reported to Fabrikam.  Thank you.",
                        AppResources.OK);
                    // Only the success path leaves the page; after an error the user stays with
                    // their input.
                    navigationService.GoBackAsync();
                }
                else
                {
                    await pageDialogService.DisplayAlertAsync(AppResources.Error,
                        "There was an error reporting an issue.  Please contact Fabrikam.",
                        AppResources.OK);
                }
            }
            catch (Exception e)
            {
                // Exceptions from the alerts or navigation are only logged, since an async void
                // method cannot pass them to a caller.
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
            }
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            loggingService.Info("ReportIssueViewModel OnNavigatedTo");
            // The as cast yields null when the value is not an IPhx42DeviceService.
            device = parameters["device"] as IPhx42DeviceService;
            try
            {
                RefreshSites();
            }
            catch (Exception e)
            {
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
                await pageDialogService.DisplayAlertAsync(
                    AppResources.Error,
                    "Could not retrieve site IDs from Customer Support Portal.  Check your internet connection.",
                    AppResources.OK);

                navigationService.GoBackAsync();
                return;
            }
            // Reached only when RefreshSites did not throw, so Sites is set; an empty array means
            // this user has no site to report against.
            if (Sites.Length == 0)
            {
                loggingService.Info($"No site ids found for {ewService.UserName}");
                await pageDialogService.DisplayAlertAsync(
                    AppResources.Error,
                    "No site IDs were found for your username.  Please contact Fabrikam support for more assistance.",
                    AppResources.OK);
                navigationService.GoBackAsync();
            }
        }

        /// <summary>
        /// Loads the sites sorted by SiteId, then restores the current user's saved site if it is
        /// still in the list. Example: a history of {"user1": "S2"} with sites S1 and S3 finds no
        /// match and leaves SelectedSite unchanged.
        /// </summary>
        void RefreshSites()
        {
            loggingService.Info("Refreshing Sites");
            Sites = ewService
                .GetSiteInfos()
                .OrderBy(s => s.SiteId)
                .ToArray();

            var lastSite = _siteHistory.GetValueOrDefault(ewService.UserName);
            if (string.IsNullOrWhiteSpace(lastSite)) return;
            var site = Sites.FirstOrDefault(si => si.SiteId == lastSite);
            if (site == null) return;

            // The flag stops SaveLastSelectedSites, called from the SelectedSite setter, from
            // writing while a saved value is being restored.
            _refreshingSites = true;
            SelectedSite = site;
            _refreshingSites = false;
            loggingService.Info("FInished refreshing sites");
        }

        /// <summary>
        /// Stores the current site under the user name, creates the folder, then writes the whole
        /// map as indented JSON. Errors are logged and not rethrown, so picking a site does not
        /// fail because of the file.
        /// </summary>
        void SaveLastSelectedSites()
        {
            try
            {
                if (_refreshingSites) return;
                // SelectedSite is non-null here because the setter calls this only for non-null
                // values; a later pick by the same user overwrites the entry.
                _siteHistory[ewService.UserName] = SelectedSite.SiteId;
                var json = JsonConvert.SerializeObject(_siteHistory, Formatting.Indented);
                fileManager.CreateDirectory(System.IO.Path.Combine(fileManager.DataDirectory, "Fabrikam"));
                fileManager.WriteAllText(System.IO.Path.Combine(fileManager.DataDirectory, "Fabrikam", SitesFile), json);
            }
            catch (Exception e)
            {
                loggingService.Error("Error saving last selected site", e);
            }
        }

        /// <summary>
        /// Maps a user name to the SiteId that user last chose; shared by the load, the save and
        /// the lookup in RefreshSites.
        /// </summary>
        private Dictionary<string, string> _siteHistory = new Dictionary<string, string>();

        /// <summary>
        /// Replaces the map with the file's contents. A missing or blank file leaves it empty, and
        /// a read or parse error is logged and also leaves it cleared.
        /// </summary>
        void LoadLastSelectedSites()
        {
            try
            {
                loggingService.Info("Loading last selected sites");
                if (_refreshingSites) return;

                loggingService.Info("Clearing Site History");
                _siteHistory.Clear();
                var path = System.IO.Path.Combine(fileManager.DataDirectory, "Fabrikam", SitesFile);
                if (!fileManager.FileExists(path))
                {
                    loggingService.Info("Path does not exist");
                    return;
                }
                var json = fileManager.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return;
                _siteHistory = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                loggingService.Info("Finished loading last selected sites");
            }
            catch (Exception e)
            {
                loggingService.Error("Error loading last selectd site", e);
            }
        }

        string description;
        /// <summary>
        /// Each edit recomputes submit availability.
        /// </summary>
        public string Description
        {
            get => description;
            set
            {
                description = value;
                UpdateIsSubmitEnabled();
            }
        }

        void UpdateIsSubmitEnabled()
        {
            // Example: the description "x" with no site gives false, and an empty description with
            // a site also gives false.
            IsSubmitEnabled = !string.IsNullOrEmpty(Description) && SelectedSite != null;
        }

        public DelegateCommand SubmitCommand { get; protected set; }
    }
}

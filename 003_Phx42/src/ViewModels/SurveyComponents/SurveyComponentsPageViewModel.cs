/*
 * View model for the survey components page. It lists the .sqlite survey files in the
 * survey-components directory. When a file is chosen, it points the component, picklist and
 * inspection repositories at that file and builds one grid row per inspection, or a single row for
 * a component with none, and the rows can be filtered by area. Command enable flags combine a
 * per-selection flag, a non-empty TechId and, for ten-second surveys, a ready PPM average.
 * StaticData.SurveyCompType chooses the poll interval, the screen keep-on setting, averaging, the
 * log-reading page and the CSV export format. Each navigation here reloads the file list and
 * restores the previous selection after a short delay.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImTools;
using Cyvotro.Common;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Models;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Prism;
using Prism.Commands;
using Prism.Common;
using Prism.Navigation;
using Prism.Services;
using Telerik.XamarinForms.DataControls.Common;
using Xamarin.Essentials;

// ReSharper disable ExplicitCallerInfoArgument

namespace Phx42.ViewModels.SurveyComponents
{
    public class SurveyComponentsPageViewModel : BaseViewModel
    {
        private readonly IFileManager fileManager;
        private readonly INavigationService navigationService;
        private readonly IComponentRepository componentRepository;
        private readonly IPicklistRepository picklistRepository;
        private readonly IInspectionRepository inspectionRepository;
        private readonly IPageDialogService dialogService;
        private readonly ICsvImportExportService importExportService;

        private readonly ILoggingService loggingService;



        FileDetails[] files;
        FileDetails selectedFile;
        private ObservableCollection<ComponentViewModel> components;
        bool newComponentEnabled;
        private ComponentViewModel selectedComponent;
        bool editComponentEnabled;
        bool logReadingEnabled;
        private IPhxDeviceService device;
        bool exportEnabled;
        bool compActionsEnabled;
        private bool gridAvailable;
        private string techId;
        private string[] areas;
        /// <summary>
        /// Set only while a delete clears the selection, so the SelectedComponent setter accepts
        /// null then.
        /// </summary>
        private bool isDeleting;
        private readonly IntervalPoller intervalPoller;
        private readonly PpmAverageService ppmAverageService;

        /// <summary>
        /// Only ten-second surveys wait for the running average; all other survey types report
        /// ready.
        /// </summary>
        public bool IsAverageReady
        {
            get
            {
                if (StaticData.SurveyCompType != SurveyCompType.TenSec) return true;
                return ppmAverageService.IsAverageReady;
            }
        }


        public bool GridAvailable
        {
            get { return gridAvailable; }
            set { SetProperty(ref gridAvailable, value); }
        }

        public ObservableCollection<ComponentViewModel> Components
        {
            get { return components; }
            protected set { SetProperty(ref components, value); }
        }

        /// <summary>
        /// Rows of one component with several inspections share its Id, so several rows can match a
        /// selection.
        /// </summary>
        public ComponentViewModel SelectedComponent
        {
            get { return selectedComponent; }
            set
            {
                // A null sent while the current component is still listed, for example when the
                // grid clears its selection as its rows are rebuilt, is refused. Raising
                // PropertyChanged makes the view read the old selection again.
                if (selectedComponent != null)
                {
                    if(Components.Select(c=>c.Id).Contains(selectedComponent.Id)
                       && value == null && !isDeleting)
                    {
                        RaisePropertyChanged(nameof(SelectedComponent));
                        return;
                    }
                }
                if (Components.Contains(value))
                {
                    SetProperty(ref selectedComponent, value);
                }
                else if (value != null)
                {
                    // A row from an older collection is swapped for the first current row with the
                    // same Id, so the stored selection always comes from Components.
                    SetProperty(ref selectedComponent, Components.FirstOrDefault(c=>c.Id == value.Id));
                }
                

                if (value == null)
                {
                    SetProperty(ref selectedComponent, value);
                    EditComponentEnabled = false;
                    LogReadingEnabled = false;
                    return;
                }
                EditComponentEnabled = true;
                LogReadingEnabled = true;
            }
        }


        public string[] Areas
        {
            get { return areas; }
            protected set { SetProperty(ref areas, value); }
        }

        string selectedArea = "";
        /// <summary>
        /// Picking an area rebuilds Components from AllComponents, using a match that ignores case.
        /// For example, "North" keeps rows whose Area is "north" or "NORTH" and drops rows with a
        /// null Area. Any exception while filtering is swallowed.
        /// </summary>
        public string SelectedArea
        {
            get { return selectedArea; }
            set
            {
                try
                {
                    SetProperty(ref selectedArea, value);
                    RaisePropertyChanged(nameof(SelectedAreaFilter));

                    if (selectedArea != null && AllComponents != null)
                    {
                        if (SelectedAreaFilter == "")
                        {
                            // With no filter, Components and AllComponents are the same collection
                            // instance.
                            Components = AllComponents;
                        }
                        else
                        {
                            Components = new ObservableCollection<ComponentViewModel>(AllComponents.Where(c=>c.Area?.ToLower() == SelectedAreaFilter.ToLower()));
                        }
                    }
                    
                    
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// An empty string means no filter; both the "(Any)" entry and null map to it.
        /// </summary>
        public string SelectedAreaFilter
        {
            get
            {
                if (selectedArea == "(" + AppResources.Any + ")" || selectedArea == null)
                {
                    return "";
                }

                return selectedArea;
            }
        }

        public FileDetails[] Files
        {
            get
            {
                return files;
            }
            protected set
            {
                SetProperty(ref files, value);
            }
        }

        /// <summary>
        /// Selecting a file loads its data. All three repositories are switched to the file, then
        /// the area list, the selected area and the rows are rebuilt from it.
        /// </summary>
        public FileDetails SelectedFile
        {
            get
            {
                return selectedFile;
            }
            set
            {
                // FileDetails has no equality override, so Contains compares references. After
                // RefreshFiles builds new objects, the old selection is no longer contained, and a
                // null is then accepted.
                if (Files.Contains(selectedFile) && value?.Filename == null)
                {
                    RaisePropertyChanged(nameof(SelectedFile));
                    return;
                }
                
                SetProperty(ref selectedFile, value);
                if (value?.Filename == null)
                {
                    NewComponentEnabled = false;
                    ExportEnabled = false;
                    return;
                }

                // A "<Browse>" entry is stored as the selection but loads nothing and leaves the
                // enable flags as they were.
                if (selectedFile.Filename == "<Browse>")
                {
                    return;
                }

                NewComponentEnabled = true;
                ExportEnabled = true;

                // All three repositories must point at the new file before the reads below;
                // otherwise rows and inspections would come from different files.
                componentRepository.ChangeConnection(selectedFile.FilePath);
                picklistRepository.ChangeConnection(selectedFile.FilePath);
                inspectionRepository.ChangeConnection(selectedFile.FilePath);

                var allComponents = componentRepository.GetAll();

                // "(Any)" stays first, Union drops repeated picklist values, and the next line
                // removes null entries.
                Areas = new string[] { "(" + AppResources.Any + ")" }.Union(picklistRepository.GetValues("Area")).ToArray();
                Areas = Areas.Remove(null);
                // This resets the filter while AllComponents still holds the previous file's rows;
                // both lists are replaced just below, so no filter applies after a file change.
                SelectedArea = Areas.First();

                // A component with three inspections gives three rows, and one with none gives one
                // row with a null inspection. A component without an Id throws at Id.Value.
                Components = new ObservableCollection<ComponentViewModel>(
                    allComponents.SelectMany(c =>
                    {
                        var inspections = inspectionRepository.GetInspectionsForComponent(c.Id.Value);
                        if (!inspections.Any())
                            return new[] { new ComponentViewModel(c, null) };
                        return inspections.Select(i => new ComponentViewModel(c, i));
                    }).ToArray());

                // AllComponents keeps the unfiltered rows for later area changes and deletes.
                AllComponents = Components;
            }
        }

        public ObservableCollection<ComponentViewModel> AllComponents { get; set; }

        public bool NewComponentEnabled
        {
            get { return newComponentEnabled && CompActionsEnabled; }
            protected set { SetProperty(ref newComponentEnabled, value); }
        }

        public bool EditComponentEnabled
        {
            get { return editComponentEnabled && CompActionsEnabled; }
            protected set { SetProperty(ref editComponentEnabled, value); }
        }

        /// <summary>
        /// This getter also reads CompActionsEnabled and the average readiness, so their setters
        /// and handlers raise PropertyChanged for it.
        /// </summary>
        public bool LogReadingEnabled
        {
            get { return logReadingEnabled && CompActionsEnabled && IsAverageReady; }
            protected set
            {
                SetProperty(ref logReadingEnabled, value);
                RaisePropertyChanged(nameof(LogOverlayVisible));
            }
        }

        /// <summary>
        /// In ten-second surveys, the overlay covers logging while it is disabled; its command
        /// shows how many minutes remain.
        /// </summary>
        public bool LogOverlayVisible
        {
            get
            {
                return !LogReadingEnabled && IsSurvey10Sec;
            }
            
        }

        public bool ExportEnabled
        {
            get { return exportEnabled; }
            protected set { SetProperty(ref exportEnabled, value); }
        }

        /// <summary>
        /// The four dependent getters read this value, so each is raised here to refresh its
        /// binding.
        /// </summary>
        public bool CompActionsEnabled
        {
            get { return compActionsEnabled; }
            protected set
            {
                SetProperty(ref compActionsEnabled, value);
                RaisePropertyChanged(nameof(NewComponentEnabled));
                RaisePropertyChanged(nameof(EditComponentEnabled));
                RaisePropertyChanged(nameof(LogReadingEnabled));
                RaisePropertyChanged(nameof(LogOverlayVisible));
            }
        }

        /// <summary>
        /// An empty or null ID disables every component action. No PropertyChanged is raised for
        /// TechId itself.
        /// </summary>
        public string TechId
        {
            get { return techId; }
            set
            {
                techId = value;
                CompActionsEnabled = !string.IsNullOrEmpty(techId);
            }
        }

        private bool isSurvey1;

        public bool IsSurvey1
        {
            get => isSurvey1;
            protected set => SetProperty(ref isSurvey1, value);
        }

        private bool isSurvey15Sec;

        public bool IsSurvey15Sec
        {
            get => isSurvey15Sec;
            protected set => SetProperty(ref isSurvey15Sec, value);
        }

        private bool isSurvey10Sec;

        public bool IsSurvey10Sec
        {
            get => isSurvey10Sec;
            protected set => SetProperty(ref isSurvey10Sec, value);
        }


        public DelegateCommand NewCommand { get; protected set; }
        public DelegateCommand NewComponentCommand { get; protected set; }
        public DelegateCommand EditComponentCommand { get; protected set; }
        public DelegateCommand DeleteComponentCommand { get; protected set; }
        public AsyncCommand LogReadingCommand { get; protected set; }

        public DelegateCommand LogReadingOverlayCommand { get; protected set; }

        public DelegateCommand ImportCommand { get; protected set; }
        public AsyncCommand ExportCommand { get; protected set; }
        public DelegateCommand SurveyMenuCommand { get; protected set; }


        public SurveyComponentsPageViewModel(IFileManager fileManager, INavigationService navigationService,
            IComponentRepository componentRepository, IPicklistRepository picklistRepository,
            IInspectionRepository inspectionRepository, IPageDialogService dialogService,
            ICsvImportExportService importExportService, ILoggingService loggingService, IntervalPoller intervalPoller, PpmAverageService ppmAverageService)
        {
            this.fileManager = fileManager;
            this.navigationService = navigationService;
            this.componentRepository = componentRepository;
            this.picklistRepository = picklistRepository;
            this.inspectionRepository = inspectionRepository;
            this.dialogService = dialogService;
            this.importExportService = importExportService;
            this.loggingService = loggingService;
            this.intervalPoller = intervalPoller;
            this.ppmAverageService = ppmAverageService;

            ExportEnabled = false;
            TechId = "";
            GridAvailable = true;

            Components = new ObservableCollection<ComponentViewModel>();

            NewComponentEnabled = false;
            EditComponentEnabled = false;
            LogReadingEnabled = false;

            // These flags are set once, from the survey type in effect when the page model is
            // built.
            IsSurvey1   = StaticData.SurveyCompType == SurveyCompType.Normal;
            IsSurvey15Sec = StaticData.SurveyCompType == SurveyCompType.FifteenSec;
            IsSurvey10Sec = StaticData.SurveyCompType == SurveyCompType.TenSec;

            // For a normal survey, the poller keeps whatever Interval it already has; polling
            // starts here in every case.
            if(StaticData.SurveyCompType == SurveyCompType.FifteenSec)
            {
                intervalPoller.Interval = 15;
            }else if (StaticData.SurveyCompType == SurveyCompType.TenSec)
            {
                intervalPoller.Interval = 10;
            }
            intervalPoller.StartPolling(intervalPoller.Interval);

            

            NewCommand = new DelegateCommand(ExecuteNewCommand);
            NewComponentCommand = new DelegateCommand(ExecuteNewComponentCommand);
            EditComponentCommand = new DelegateCommand(ExecuteEditComponentCommand);
            DeleteComponentCommand = new DelegateCommand(ExecuteDeleteComponentCommand);
            LogReadingCommand = new AsyncCommand(ExecuteLogReadingCommand);
            LogReadingOverlayCommand = new DelegateCommand(ExecuteLogReadingOverlayCommand);
            ImportCommand = new DelegateCommand(ExecuteImportCommand);
            ExportCommand = new AsyncCommand(ExecuteExportCommand);
            SurveyMenuCommand = new DelegateCommand(ExecuteSurveyMenuCommand);
        }

        /// <summary>
        /// Export is offered only when a file is selected, since it builds the file name from
        /// SelectedFile.
        /// </summary>
        private void ExecuteSurveyMenuCommand()
        {
            if (SelectedFile != null)
            {
                dialogService.DisplayActionSheetAsync(AppResources.SurveyMenu,
                    ActionSheetButton.CreateButton(AppResources.New, () => { ExecuteNewCommand(); }),
                    ActionSheetButton.CreateButton(AppResources.Import, () => { ExecuteImportCommand(); }),
                    ActionSheetButton.CreateButton(AppResources.Export, async () => { await ExecuteExportCommand(); }));
            }
            else
            {
                dialogService.DisplayActionSheetAsync(AppResources.SurveyMenu,
                    ActionSheetButton.CreateButton(AppResources.New, () => { ExecuteNewCommand(); }),
                    ActionSheetButton.CreateButton(AppResources.Import, () => { ExecuteImportCommand(); }));
            }
        }

        private void ExecuteLogReadingOverlayCommand()
        {
            ShowAverageDialog();
        }

        /// <summary>
        /// Asks for confirmation, then deletes the selected component from the current survey file
        /// and removes all of its rows from both lists. A failure is logged and reported in a
        /// dialog.
        /// </summary>
        private async void ExecuteDeleteComponentCommand()
        {
            if (SelectedComponent == null) return;

            var shouldDelete =
                await dialogService.DisplayAlertAsync(AppResources.Confirm,
                    String.Format(AppResources.AreYouSureDeleteTag, SelectedComponent.TagId),
                    AppResources.Yes,
                    AppResources.No);

            if (!shouldDelete) return;
            try
            {
                
                // The component is deleted from the database before its rows leave the lists; if
                // the delete throws, the lists stay as they were.
                componentRepository.Delete(SelectedComponent.Component);
                // The row is kept before the selection is cleared, since the loop below needs its
                // Id.
                var selected = SelectedComponent;
                var ind = Components.IndexOf(selected);
                isDeleting = true;
                SelectedComponent = null;
                isDeleting = false;
                // Each of the component's inspections has a row of its own; all of them go.
                foreach (var row in AllComponents.Where(c => c.Id == selected.Id).ToArray())
                {
                    AllComponents.Remove(row);
                    Components.Remove(row);
                }
            }
            catch (Exception e)
            {
                loggingService.Error(e.Message);
                loggingService.Error(e.StackTrace);
                if (e.InnerException != null)
                {
                    loggingService.Error(e.InnerException.Message);
                    loggingService.Error(e.InnerException.StackTrace);
                }
                await dialogService.DisplayAlertAsync("Error", "There was an error deleting the component from the database.", "OK");
            }

        }

        /// <summary>
        /// Writes the selected survey as CSV. For example, a file named "Plant" goes to "Plant.csv"
        /// in the export directory. The user is asked before an existing file is replaced. The
        /// export runs on the thread pool, and ExportEnabled is cleared while it runs.
        /// </summary>
        private async Task ExecuteExportCommand()
        {
            ExportEnabled = false;

            var exportDirectory = KnownFilePaths.GetSurveyComponentsExportDirectory(fileManager);
            string exportFilepath = Path.Combine(exportDirectory, SelectedFile.Filename + ".csv");
            fileManager.CreateDirectory(exportDirectory);
            if (fileManager.FileExists(exportFilepath))
            {
                var overwrite =
                    await dialogService.DisplayAlertAsync(AppResources.Overwrite,
                        "The file " + SelectedFile.Filename + ".csv already exists.  Do you want to overwrite it?",
                        "Yes", "No");
                if (!overwrite) return;
            }
            try
            {
                await Task.Run(() =>
                {
                    // Each survey type has its own CSV layout.
                    if (StaticData.SurveyCompType == SurveyCompType.FifteenSec)
                    {
                        importExportService.ExportToCsvFifteenSec(SelectedFile.Filename);
                    }else if (StaticData.SurveyCompType == SurveyCompType.TenSec)
                    {
                        importExportService.ExportToCsvTenSec(SelectedFile.Filename);
                    }
                    else
                    {
                        importExportService.ExportToCsv(SelectedFile.Filename);
                    }
                    
                });
                await dialogService.DisplayAlertAsync(AppResources.ExportComplete, AppResources.SurveySavedTo.Replace("{filePath}", exportFilepath), AppResources.OK);
            }
            catch (Exception e)
            {
                // Any exception from the export gets this same overwrite message.
                await dialogService.DisplayAlertAsync(AppResources.Error, "Cannot overwrite " + exportFilepath + ".  Please manually delete the file on your device.", AppResources.OK);
            }


            ExportEnabled = true;
        }

        private void ExecuteImportCommand()
        {
            navigationService.NavigateAsync(KnownUris.ImportSurvey);
        }

        /// <summary>
        /// Normal surveys open LogReading; the timed types open LogReading2 and pass true as the
        /// extra navigation flag. The device is whatever an earlier navigation supplied, and may be
        /// null.
        /// </summary>
        private async Task ExecuteLogReadingCommand()
        {
            var navParameters = new NavigationParameters();
            navParameters.Add("component", SelectedComponent.Component);
            navParameters.Add("device", device);
            navParameters.Add("techId", TechId);
            if (StaticData.SurveyCompType == SurveyCompType.Normal)
            {
                await navigationService.NavigateAsync(KnownUris.LogReading, navParameters);
            }
            else
            {
                await navigationService.NavigateAsync(KnownUris.LogReading2, navParameters, true);
            }
            
        }

        private void ExecuteEditComponentCommand()
        {
            var navParameters = new NavigationParameters();
            navParameters.Add("component", SelectedComponent.Component);
            navParameters.Add("device", device);
            navParameters.Add("techId", TechId);
            navigationService.NavigateAsync(KnownUris.EditComponent, navParameters);
        }

        /// <summary>
        /// A new, empty Component sends the edit page into create mode with the same device and
        /// technician parameters.
        /// </summary>
        private void ExecuteNewComponentCommand()
        {
            var navParameters = new NavigationParameters();
            navParameters.Add("component", new Component());
            navParameters.Add("device", device);
            navParameters.Add("techId", TechId);
            navigationService.NavigateAsync(KnownUris.EditComponent, navParameters);
        }

        private void ExecuteNewCommand()
        {
            navigationService.NavigateAsync(KnownUris.NewSurvey);
        }

        /// <summary>
        /// Fifteen-second surveys keep the screen on even after leaving this page. The average
        /// handler is removed here to match its addition in OnNavigatedTo, so repeated visits do
        /// not stack handlers.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            
            base.OnNavigatedFrom(parameters);
            if (StaticData.SurveyCompType != SurveyCompType.FifteenSec)
            {
                DeviceDisplay.KeepScreenOn = false;
            }

            Console.WriteLine("DeviceDisplay.KeepScreenOn has been set to " + DeviceDisplay.KeepScreenOn);

            if (StaticData.SurveyCompType == SurveyCompType.TenSec)
            {
                ppmAverageService.IsAverageReadyChanged -= PpmAverageServiceOnIsAverageReadyChanged;
            }
        }

        /// <summary>
        /// Reloads the file list on every arrival and takes the device from the parameters. It
        /// reselects a component after a delay and, for ten-second surveys, starts the PPM average.
        /// Errors are logged and thrown again.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            loggingService.Info("In SurveyComponents");
            if (StaticData.SurveyCompType == SurveyCompType.FifteenSec)
            {
                DeviceDisplay.KeepScreenOn = true;
            }
            else
            {
                DeviceDisplay.KeepScreenOn = false;
            }
            Console.WriteLine("DeviceDisplay.KeepScreenOn has been set to " + DeviceDisplay.KeepScreenOn);

            try
            {
                base.OnNavigatedTo(parameters);
                GridAvailable = false;
                // This is captured before RefreshFiles, because reselecting the file rebuilds the
                // rows as new objects; the selection is restored later by Id.
                var prevSelectedComp = SelectedComponent;
                RefreshFiles();

                if (parameters.ContainsKey("device"))
                {
                    device = parameters["device"] as IPhxDeviceService;
                }

                if (parameters.ContainsKey("component"))
                {
                    var comp = parameters["component"] as Component;
                    // Runs on the thread pool; GridAvailable stays false until the delayed
                    // selection is made.
                    Task.Run(() =>
                    {
                        //needed for grid to refresh
                        Task.Delay(2000).Wait();
                        // A component returned by the edit page is matched by Id. If no row has
                        // that Id, the selection is cleared.
                        SelectedComponent = Components.FirstOrDefault(c => c.Id == comp.Id);
                        GridAvailable = true;
                    });
                }
                else
                {
                    Task.Run(() =>
                    {
                        //needed for grid to refresh
                        Task.Delay(2000).Wait();
                        if (prevSelectedComp != null)
                        {
                            SelectedComponent = Components.FirstOrDefault(c => c.Id == prevSelectedComp.Id);
                        }

                        GridAvailable = true;
                    });
                }

                // After a new survey is created, its file is selected by name, which loads its
                // data.
                if (parameters.ContainsKey("newSurvey"))
                {
                    SelectedFile =
                        Files.FirstOrDefault(f => f.Filename == parameters["newSurvey"].ToString());
                }

                if (StaticData.SurveyCompType == SurveyCompType.TenSec)
                {
                    // The device field keeps its earlier value when this navigation passed none.
                    ppmAverageService.StartAveraging(device);
                    ppmAverageService.IsAverageReadyChanged += PpmAverageServiceOnIsAverageReadyChanged;
                }
            }
            catch (Exception e)
            {
                loggingService.Error(e);
                throw e;
            }

        }

        /// <summary>
        /// Raised from the average service; each of these three getters depends on IsAverageReady.
        /// </summary>
        private void PpmAverageServiceOnIsAverageReadyChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsAverageReady));
            OnPropertyChanged(nameof(LogReadingEnabled));
            OnPropertyChanged(nameof(LogOverlayVisible));
            
        }

        /// <summary>
        /// Creates the directory if needed and lists its files with the case-sensitive extension
        /// ".sqlite" only. The selection is kept by matching the old file name. Reselecting reloads
        /// that file's rows.
        /// </summary>
        private void RefreshFiles()
        {
            var dir = KnownFilePaths.GetSurveyComponentsDirectory(fileManager);
            if (!fileManager.DirectoryExists(dir))
            {
                fileManager.CreateDirectory(dir);
            }

            var filePaths = fileManager.GetFiles(dir);

            var oldSelectedFile = SelectedFile;

            Files = filePaths.Where(f =>
                new FileInfo(f).Extension == ".sqlite").Select(f =>
            {
                var fi = new FileInfo(f);
                
                return new FileDetails
                {
                    Filename = fi.Name.Replace(fi.Extension,""),
                    FilePath = fi.FullName
                };
            }).ToArray();


            if (oldSelectedFile != null)
            {
                if (!String.IsNullOrEmpty(oldSelectedFile.Filename))
                {
                    // If the file is gone, FirstOrDefault gives null, and the setter then disables
                    // the new-component and export actions.
                    SelectedFile =
                        Files.FirstOrDefault(f => f.Filename == oldSelectedFile.Filename);
                }
            }
        }

        /// <summary>
        /// Not awaited; the dialog only shows the minutes still needed, which the average service
        /// reports.
        /// </summary>
        public void ShowAverageDialog()
        {
            dialogService.DisplayAlertAsync("Please wait",
                $"Please wait {ppmAverageService.MinutesRemaining} more minutes for average PPM to be calculated.",
                "OK");
        }
    }

    /// <summary>
    /// No equality override, so lookups such as Files.Contains compare references, not names.
    /// </summary>
    public class FileDetails
    {
        public string Filename { get; set; }
        public string FilePath { get; set; }
    }
}

/*
 * Imports a CSV file as a named survey. Browse picks a file, rejects any file not ending in .csv
 * and derives the survey name from the file name. Import first checks for an existing .sqlite file
 * of that name in the survey components directory and asks before overwriting. It then runs the
 * CSV import off the UI thread behind a wait dialog, and afterwards shows the error or goes back.
 * Both the path and name setters recompute CanImport, which requires both to be non-empty.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Cyvotro.Common.IO;
using Phx42.Commands;
using Phx42.PageDialogs;
using Phx42.Resources;
using Phx42.Services;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels.SurveyComponents
{
    public class ImportSurveyPageViewModel : BindableBase
    {
        bool canImport;
        public bool CanImport { get => canImport; protected set => SetProperty(ref canImport, value); }

        private readonly IFilePicker filePicker;
        private readonly INavigationService navigationService;
        private readonly ICsvImportExportService importExportService;
        private readonly IFileManager fileManager;
        private readonly IPageDialogService dialogService;
        private readonly IExtendedPageDialogService extendedPageDialogService;

        private string filepath;
        /// <summary>
        /// Every change of path or name re-evaluates CanImport.
        /// </summary>
        public string Filepath { get => filepath; protected set { SetProperty(ref filepath, value); SetCanImport(); } }

        private string surveyName;
        public string SurveyName { get => surveyName; set { SetProperty(ref surveyName, value); SetCanImport(); } }
        public AsyncCommand BrowseCommand { get; protected set; }
        public AsyncCommand ImportCommand { get; protected set; }

        public ImportSurveyPageViewModel(IFilePicker filePicker,
            INavigationService navigationService,
            ICsvImportExportService importExportService,
            IFileManager fileManager,
            IPageDialogService dialogService,
            IExtendedPageDialogService extendedPageDialogService)
        {
            this.filePicker = filePicker;
            this.navigationService = navigationService;
            this.importExportService = importExportService;
            this.fileManager = fileManager;
            this.dialogService = dialogService;
            this.extendedPageDialogService = extendedPageDialogService;
            // Starts false, because both path and name are empty.
            SetCanImport();
            BrowseCommand = new AsyncCommand(ExecuteBrowseCommand);
            ImportCommand = new AsyncCommand(ExecuteImportCommand);
        }

        private void SetCanImport()
        {
            CanImport = !string.IsNullOrEmpty(Filepath) && !string.IsNullOrEmpty(SurveyName);
        }

        private async Task ExecuteImportCommand()
        {
            // The survey name becomes the database file name, e.g. "North" gives North.sqlite in
            // the survey components directory.
            var dbPath = Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), $"{SurveyName}.sqlite");
            if (fileManager.FileExists(dbPath))
            {
                var overwrite = await dialogService.DisplayAlertAsync(AppResources.Overwrite, AppResources.SurveyFileAlreadyExists.Replace("{fileName}", SurveyName), AppResources.OK, AppResources.Cancel);
                // Declining leaves the existing file and the page unchanged.
                if (!overwrite)
                {
                    return;
                }
            }
            var dialog = new UpdatableDialogViewModel();
            dialog.Title = "Importing Survey";
            dialog.MessageTop = "Please wait";
            dialog.SetButtons(null, null, true, true);
            extendedPageDialogService.ShowUpdatableDialog(dialog);
            // The import runs off the UI thread so the wait dialog can draw. A failure is shown,
            // and the page stays open.
            Exception error = null;
            await Task.Run(async () =>
            {
                try
                {
                    importExportService.ImportCsv(Filepath, SurveyName);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });

            // The wait dialog is closed in both cases, before any error alert appears.
            dialog.Close();
            if (error != null)
            {
                await dialogService.DisplayAlertAsync(AppResources.Error, error.Message, AppResources.OK);
                return;
            }
            // Goes back to the previous page only after a successful import.
            navigationService.GoBackAsync();
        }

        private async Task ExecuteBrowseCommand()
        {
            try
            {
                var pickedFile = await filePicker.PickFile();
                // A null result means the picker was cancelled, and the current selection is kept.
                if (pickedFile == null)
                {
                    return;
                }
                // The path is set before the extension check, so a wrong file is reset again just
                // below.
                Filepath = pickedFile;
                if (!string.IsNullOrEmpty(Filepath))
                {
                    // The check ignores case, so "DATA.CSV" is accepted.
                    if (!pickedFile.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        await dialogService.DisplayAlertAsync("Incorrect file", "Please choose a .csv file", "OK");
                        SurveyName = null;
                        Filepath = null;
                        SetCanImport();
                        return;
                    }
                    try
                    {
                        // The name is the file name minus ".csv", e.g. "Plant A.csv" gives "Plant
                        // A". This Replace is case-sensitive, so "DATA.CSV" keeps its extension in
                        // the name. If this step fails, the previous name stays.
                        SurveyName = new FileInfo(Filepath).Name.Replace(".csv", "");

                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Picker failures end here and show no message.
                var m = e.Message;
                var f = KnownFilePaths.GetSurveyComponentsImportDirectory(fileManager).Replace("/storage", "").Replace("/0", "").Replace("/emulated", "");
            }
        }
    }
}

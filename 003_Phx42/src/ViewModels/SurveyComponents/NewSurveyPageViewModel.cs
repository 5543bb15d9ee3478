/*
 * Lets the user name and create an empty survey database file. OK builds "<name>.sqlite" in the
 * survey components directory and asks before replacing a file that already exists. It then
 * creates the file and goes back, passing the name under "newSurvey". Cancel just goes back.
 */
using System;
using System.IO;
using Cyvotro.Common.IO;
using Phx42.Resources;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels.SurveyComponents {
    public class NewSurveyPageViewModel : BaseViewModel {
        private readonly INavigationService navigationService;
        private readonly IFileManager fileManager;
        private readonly IPageDialogService dialogService;

        private string name;
        private bool okEnabled;

        public bool OkEnabled {
            get => okEnabled;
            protected set { }
        }

        public string Name {
            get => name;
            set => SetProperty(ref name, value);
        }

        public DelegateCommand OkCommand { get; protected set; }
        public DelegateCommand CancelCommand { get; protected set; }

        public NewSurveyPageViewModel(INavigationService navigationService,
            IFileManager fileManager, IPageDialogService dialogService) {
            this.navigationService = navigationService;
            this.fileManager = fileManager;
            this.dialogService = dialogService;
            OkCommand = new DelegateCommand(ExecuteOkCommand);
            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
        }

        private void ExecuteCancelCommand() {
            navigationService.GoBackAsync();
        }

        /// <summary>
        /// Being async void, this method catches its own exceptions and shows them, because they
        /// could not reach a caller. A null Name builds the file name ".sqlite".
        /// </summary>
        private async void ExecuteOkCommand() {
            try {
                var newSurvey = Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), Name + ".sqlite");
                // Creating the file empties a survey of the same name, so the user is asked first.
                if (fileManager.FileExists(newSurvey) && !await dialogService.DisplayAlertAsync(AppResources.Overwrite, AppResources.SurveyFileAlreadyExists, AppResources.OK, AppResources.Cancel)) return;
                fileManager.CreateFile(newSurvey);
                // The previous page receives the bare name without the directory or extension.
                await navigationService.GoBackAsync(new NavigationParameters {{"newSurvey", Name}});
            }
            catch (Exception e) {
                // Any failure, from building the path to creating the file or navigating, is shown
                // as an error alert with the exception message.
                await dialogService.DisplayAlertAsync(AppResources.Error, e.Message, AppResources.OK);
            }
        }
    }
}

/*
 * Dialog that lets the user pick one survey file. The caller passes FileInfo items under
 * "fileItems", and they become name and full-path pairs. Choosing one, either through
 * SelectCommand or by setting SelectedFile, closes the dialog with that path under "filePath".
 * Cancel closes it with empty parameters, and closing is always allowed.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Linq;

namespace Phx42.ViewModels
{
    public class SurveyImportDialogViewModel : BindableBase, IDialogAware
    {
        private SurveyFile[] files;
        private SurveyFile selectedFile;

        public SurveyImportDialogViewModel()
        {
            SelectCommand = new DelegateCommand<string>(OnSelectCommand);
            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose(new DialogParameters());
            });
            
        }

        public SurveyFile[] Files
        {
            get => files;
            protected set
            {
                SetProperty(ref files, value);
            }
        }

        public DelegateCommand<string> SelectCommand { get; protected set; }

        public DelegateCommand CancelCommand { get; protected set; }


        public SurveyFile SelectedFile
        {
            get => selectedFile;
            set
            {
                // Stored without change notification. A null value closes nothing, while any
                // non-null file closes the dialog at once with its full path.
                selectedFile = value;
                if (selectedFile != null)
                {
                    OnSelectCommand(selectedFile.FullName);
                }
            }
        }

        private void OnSelectCommand(string filePath)
        {
            var parameters = new DialogParameters();
            parameters.Add("filePath", filePath);
            RequestClose(parameters);
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Expects a FileInfo array under "fileItems"; each entry is copied into a new
            // SurveyFile with its Name and FullName.
            Files = parameters.GetValue<FileInfo[]>("fileItems").Select(f => new SurveyFile(){Name = f.Name, FullName=f.FullName}).ToArray();
        }

        public event Action<IDialogParameters> RequestClose;
    }

    public class SurveyFile
    {
        public string Name { get; set; }

        public string FullName { get; set; }
    }
}

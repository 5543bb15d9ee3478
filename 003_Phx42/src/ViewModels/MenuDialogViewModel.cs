/*
 * Backs a Prism dialog that lists menu choices and reports which one was picked. OnDialogOpened
 * reads a string array under "menu" and wraps each entry in a MenuItem that shares the single
 * SelectCommand. Selecting an item closes the dialog with that choice under "action"; cancelling
 * closes it with empty parameters.
 */
using System;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Phx42.ViewModels
{
    public class MenuDialogViewModel : BindableBase, IDialogAware
    {
        private MenuItem[] menuItems;

        public MenuItem[] MenuItems
        {
            get => menuItems;
            protected set => SetProperty(ref menuItems, value);
        }
        public DelegateCommand<string> SelectCommand { get; protected set; }
        public DelegateCommand CancelCommand { get; protected set; }

        public MenuDialogViewModel()
        {
            SelectCommand = new DelegateCommand<string>(OnSelectCommand);
            // Cancel returns empty parameters, so the caller finds no "action" key.
            CancelCommand = new DelegateCommand(() => RequestClose(new DialogParameters()));
        }

        private void OnSelectCommand(string menuItem)
        {
            var parameters = new DialogParameters();
            parameters.Add("action", menuItem);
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
            // Each entry keeps the one shared SelectCommand, whose argument becomes the "action"
            // value.
            MenuItems = parameters.GetValue<string[]>("menu").Select(m => new MenuItem() {Name = m, SelectCommand = SelectCommand}).ToArray();
        }

        public event Action<IDialogParameters> RequestClose;

        public class MenuItem
        {
            public string Name { get; set; }
            public DelegateCommand<string> SelectCommand { get; set; }
        }
    }
}

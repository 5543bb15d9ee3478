// Stand-in for Prism.Forms: dialogs, views registered by name that are shown over the page on show
// until their view model asks to close.
using System;
using Prism.AppModel;
using Prism.Common;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Services.Dialogs
{
    public interface IDialogParameters
    {
        bool ContainsKey(string key);

        T GetValue<T>(string key);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public interface IDialogResult
    {
        /// <summary>
        /// Never null.
        /// </summary>
        IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        /// <summary>
        /// False keeps the dialog open when RequestClose is raised.
        /// </summary>
        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);

        event Action<IDialogParameters> RequestClose;
    }

    public interface IDialogService
    {
        /// <summary>
        /// Returns once the dialog is on show; the callback gets the parameters the view model
        /// closes it with.
        /// </summary>
        void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null);
    }

    internal class DialogResult : IDialogResult
    {
        public IDialogParameters Parameters { get; set; }
    }

    internal class DialogService : IDialogService
    {
        /// <summary>
        /// The dialog view goes into a grid that takes the page's content beneath it, and is taken
        /// out again on closing.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters = null, Action<IDialogResult> callback = null)
        {
            if (!Registrations.Dialogs.TryGetValue(name, out var viewType))
                throw new ArgumentException($"No dialog is registered under '{name}'.");
            var view = PageUtilities.Create<View>(viewType);
            if (ViewModelLocator.GetAutowireViewModel(view) == null)
                ViewModelLocator.SetAutowireViewModel(view, true);
            var dialog = (IDialogAware)view.BindingContext;

            var current = PageUtilities.GetCurrentPage();
            var page = (ContentPage)(current is TabbedPage tabs ? tabs.CurrentPage : current);
            var content = page.Content;
            var host = new Grid();
            page.Content = host;
            if (content != null)
                host.Children.Add(content);
            host.Children.Add(view);

            Action<IDialogParameters> close = null;
            close = result =>
            {
                if (!dialog.CanCloseDialog())
                    return;
                dialog.RequestClose -= close;
                host.Children.Remove(view);
                if (page.Content == host && host.Children.Count == 1)
                {
                    var inner = host.Children[0];
                    host.Children.Clear();
                    page.Content = inner;
                }
                dialog.OnDialogClosed();
                callback?.Invoke(new DialogResult { Parameters = result ?? new DialogParameters() });
            };
            dialog.RequestClose += close;
            dialog.OnDialogOpened(parameters ?? new DialogParameters());
        }
    }
}

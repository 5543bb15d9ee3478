using System.Linq;
using System.Threading.Tasks;
using Phx42.PageDialogs.Forms.Pages;
using Phx42.Services;
using Phx42.ViewModels;
using Prism.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Phx42.PageDialogs
{
    /// <summary>
    /// Prism's alerts plus the app's own popups: action sheets with a message, editable action
    /// sheets, and the updatable dialog, of which one is current at a time.
    /// </summary>
    public class CustomPageDialogService : PageDialogService, IExtendedPageDialogService, IPickerDialogService
    {
        private UpdatableDialogViewModel currentDialog;

        public Task<string> DisplayActionSheetAsync(string title, string message, string cancelButton, string destroyButton, params string[] otherButtons)
        {
            return DisplayActionSheetAsync(new ActionSheetPageBase
            {
                Title = title,
                Message = message,
                CancelButtonText = cancelButton,
                DestroyButtonText = destroyButton,
                Options = otherButtons
            });
        }

        public async Task DisplayActionSheetAsync(string title, string message, params IActionSheetButton[] buttons)
        {
            var chosen = await DisplayActionSheetAsync(title, message, null, null, buttons.Select(b => b.Text).ToArray());
            buttons.FirstOrDefault(b => b.Text == chosen)?.Execute();
        }

        public async Task<string> DisplayActionSheetAsync(ActionSheetPageBase actionSheetPage)
        {
            await PopupNavigation.Instance.PushAsync(actionSheetPage);
            var result = await actionSheetPage.GetActionSheetResultAsync();
            await PopupNavigation.Instance.RemovePageAsync(actionSheetPage);
            return result;
        }

        /// <summary>
        /// The destroy button gives the typed text; cancel gives cancelButton's own text.
        /// </summary>
        public Task<string> DisplayEditableActionSheetTask(string title, string defaultText, string cancelButton, string destroyButton, params string[] buttons)
        {
            return DisplayActionSheetAsync(new EditableActionSheetPage(defaultText)
            {
                Title = title,
                CancelButtonText = cancelButton,
                DestroyButtonText = destroyButton,
                Options = buttons
            });
        }

        /// <summary>
        /// Callers run on worker threads and keep changing the view model after this returns, so
        /// the view model's changes and its close are routed to the main thread. A dialog closed
        /// before its turn on the main thread is never shown.
        /// </summary>
        public void ShowUpdatableDialog(UpdatableDialogViewModel viewModel)
        {
            PopupPage page = null;
            viewModel.InvokeOnMainThread = Device.BeginInvokeOnMainThread;
            viewModel.CloseCommand = new Command(() => Device.BeginInvokeOnMainThread(() =>
            {
                if (page != null)
                {
                    PopupNavigation.Instance.RemovePageAsync(page);
                }
            }));
            currentDialog = viewModel;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!viewModel.IsClosed)
                {
                    page = new PopupPage { Content = new UpdatableDialogView { BindingContext = viewModel } };
                    PopupNavigation.Instance.PushAsync(page);
                }
            });
        }

        public Task CloseCurrentDialog()
        {
            currentDialog?.Close();
            currentDialog = null;
            return Task.CompletedTask;
        }

        private class EditableActionSheetPage : ActionSheetPageBase
        {
            private readonly Entry entry;

            public EditableActionSheetPage(string defaultText)
            {
                entry = new Entry { Text = defaultText };
            }

            protected override void AddContent(StackLayout layout) => layout.Children.Add(entry);

            protected override string ResultFor(string buttonText) => buttonText == DestroyButtonText ? entry.Text : buttonText;
        }
    }
}

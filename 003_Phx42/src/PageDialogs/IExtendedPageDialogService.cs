/*
 * Extends Prism's IPageDialogService with three action sheet overloads, taking plain strings,
 * IActionSheetButton objects or a ready-built page. It also adds showing an updatable dialog bound
 * to a view model and closing the current dialog.
 */
using Phx42.PageDialogs.Forms.Pages;
using Phx42.ViewModels;
using Prism.Services;
using System.Threading.Tasks;

namespace Phx42.PageDialogs
{
	public interface IExtendedPageDialogService : IPageDialogService
	{
		Task<string> DisplayActionSheetAsync(string title, string message, string cancelButton, string destroyButton, params string[] otherButtons);
		Task DisplayActionSheetAsync(string title, string message, params IActionSheetButton[] buttons);
		Task<string> DisplayActionSheetAsync(ActionSheetPageBase actionSheetPage);
		void ShowUpdatableDialog(UpdatableDialogViewModel viewModel);
        Task CloseCurrentDialog();
	}
}

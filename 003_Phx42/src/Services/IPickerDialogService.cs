/*
 * Shows an action sheet whose text starts from defaultText, with cancel, destroy and extra
 * buttons, and returns a string.
 */
using System.Threading.Tasks;

namespace Phx42.Services
{
    public interface IPickerDialogService
    {
        Task<string> DisplayEditableActionSheetTask(string title, string defaultText, string cancelButton, string destroyButton, params string[] buttons);
    }
}

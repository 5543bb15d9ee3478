/*
 * Contract for a custom action sheet page: callers set the title, message, button texts and
 * options, then await GetActionSheetResultAsync or handle SelectedOptionEvent to get the chosen
 * string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Phx42.PageDialogs.Forms.Pages
{
    public interface IActionSheetPage
    {
        string Title { get; set; }
        string Message { get; set; }
        string CancelButtonText { get; set; }
        string DestroyButtonText { get; set; }
        IEnumerable<string> Options { get; set; }
        event EventHandler<string> SelectedOptionEvent;
        Task<string> GetActionSheetResultAsync();
    }
}

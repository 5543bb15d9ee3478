/*
 * Contract for a two-choice alert page whose outcome is a bool, delivered through OnOptionSelected
 * or by awaiting GetAlertPageResultAsync.
 */
using System;
using System.Threading.Tasks;

namespace Phx42.PageDialogs.Forms.Pages
{
    public interface IAlertPage
    {
        string Title { get; set; }
        string Message { get; set; }
        string AcceptText { get; set; }
        string CancelText { get; set; }
        event EventHandler<bool> OnOptionSelected;
        void SendOptionsSelectedEvent(bool result);
        Task<bool> GetAlertPageResultAsync();
    }
}

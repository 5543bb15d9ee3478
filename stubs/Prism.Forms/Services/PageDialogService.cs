// Stand-in for Prism.Forms: alerts and action sheets shown by the page on show, through
// Xamarin.Forms page alerts.
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Common;

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        /// <summary>
        /// True when the accept button is chosen.
        /// </summary>
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);

        /// <summary>
        /// Gives the text of the button chosen.
        /// </summary>
        Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons);

        /// <summary>
        /// Runs the chosen button's action before the task ends.
        /// </summary>
        Task DisplayActionSheetAsync(string title, params IActionSheetButton[] buttons);
    }

    public interface IActionSheetButton
    {
        string Text { get; }

        void Execute();
    }

    public class ActionSheetButton : IActionSheetButton
    {
        private readonly Action action;

        private ActionSheetButton(string text, Action action)
        {
            Text = text;
            this.action = action;
        }

        public string Text { get; }

        public void Execute() => action?.Invoke();

        public static IActionSheetButton CreateButton(string text, Action action) => new ActionSheetButton(text, action);

        public static IActionSheetButton CreateButton<T>(string text, Action<T> action, T parameter) =>
            new ActionSheetButton(text, () => action(parameter));
    }

    public class PageDialogService : IPageDialogService
    {
        public virtual Task DisplayAlertAsync(string title, string message, string cancelButton) =>
            PageUtilities.GetCurrentPage().DisplayAlert(title, message, cancelButton);

        public virtual Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton) =>
            PageUtilities.GetCurrentPage().DisplayAlert(title, message, acceptButton, cancelButton);

        public virtual Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons) =>
            PageUtilities.GetCurrentPage().DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);

        public virtual async Task DisplayActionSheetAsync(string title, params IActionSheetButton[] buttons)
        {
            // Every button is passed as an ordinary button, with no cancel or destroy button,
            // unlike Prism, whose buttons can be marked as cancel or destroy and are shown in
            // those places on the sheet.
            var chosen = await PageUtilities.GetCurrentPage().DisplayActionSheet(title, null, null, buttons.Select(b => b.Text).ToArray());
            buttons.FirstOrDefault(b => b.Text == chosen)?.Execute();
        }
    }
}

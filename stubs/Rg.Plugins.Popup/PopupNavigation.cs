// Stand-in for Rg.Plugins.Popup: popup pages kept on a stack of their own above the app's pages.
// Popup.Init(Context, Bundle) takes Android types and lives with the Android stand-in.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        /// <summary>
        /// The popups on show, the top one last.
        /// </summary>
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        /// <summary>
        /// Takes off the top popup.
        /// </summary>
        Task PopAsync(bool animate = true);

        /// <summary>
        /// Takes off the given popup wherever it is in the stack; one not on show is ignored.
        /// </summary>
        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();

        /// <summary>
        /// A popup takes the application as its parent, for its resources, while on show.
        /// </summary>
        private class PopupStackNavigation : IPopupNavigation
        {
            private readonly List<PopupPage> stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack => stack;

            public Task PushAsync(PopupPage page, bool animate = true)
            {
                page.Parent = Application.Current;
                stack.Add(page);
                page.SendAppearing();
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                return stack.Count > 0 ? RemovePageAsync(stack[stack.Count - 1], animate) : Task.CompletedTask;
            }

            public Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                if (stack.Remove(page))
                {
                    page.SendDisappearing();
                    page.Parent = null;
                }
                return Task.CompletedTask;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Phx42.PageDialogs.Forms.Pages
{
    /// <summary>
    /// A popup action sheet: title, message, a button for each option, then the destroy and cancel
    /// buttons. Choosing one raises SelectedOptionEvent and completes the result with its text.
    /// </summary>
    public class ActionSheetPageBase : PopupPage, IActionSheetPage
    {
        private readonly TaskCompletionSource<string> result = new TaskCompletionSource<string>();

        public string Message { get; set; }
        public string CancelButtonText { get; set; }
        public string DestroyButtonText { get; set; }
        public IEnumerable<string> Options { get; set; }

        public event EventHandler<string> SelectedOptionEvent;

        public Task<string> GetActionSheetResultAsync() => result.Task;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var layout = new StackLayout { Padding = 20 };
            layout.Children.Add(new Label { Text = Title, FontAttributes = FontAttributes.Bold });
            if (!string.IsNullOrEmpty(Message))
            {
                layout.Children.Add(new Label { Text = Message });
            }

            AddContent(layout);
            foreach (var text in (Options ?? Enumerable.Empty<string>()).Concat(new[] { DestroyButtonText, CancelButtonText }))
            {
                if (!string.IsNullOrEmpty(text))
                {
                    layout.Children.Add(new Button { Text = text, Command = new Command(() => Select(ResultFor(text))) });
                }
            }

            Content = new ScrollView { Content = layout };
        }

        /// <summary>
        /// Lets a derived sheet add its own views under the message.
        /// </summary>
        protected virtual void AddContent(StackLayout layout)
        {
        }

        /// <summary>
        /// The result a button gives; by default its own text.
        /// </summary>
        protected virtual string ResultFor(string buttonText) => buttonText;

        private void Select(string option)
        {
            SelectedOptionEvent?.Invoke(this, option);
            result.TrySetResult(option);
        }
    }
}

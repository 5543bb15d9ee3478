/*
 * Shows the self-check steps and sends both the on-screen back label tap and the hardware back
 * button to the view model's BackPressed. When the binding context is set, the page caches the
 * view model and watches for its Steps property to be replaced. It then subscribes to each new
 * collection so that any change raises the stepsChanged flag. The next list item to appear clears
 * that flag, re-measures the page and scrolls to the last step.
 */
using Phx42.Models;
using Phx42.ViewModels;
using Phx42.Views.Controls;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Phx42.Views
{
    public partial class SelfCheckPage : CustomBackContentPage
    {
        private SelfCheckPageViewModel viewModel;
        private bool stepsChanged;

        public SelfCheckPage()
        {
            // Subscribed before InitializeComponent so a binding context assigned while the XAML
            // loads is still caught.
            BindingContextChanged += OnBindingContextChanged;
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);
            var tgr = new TapGestureRecognizer();
            tgr.Tapped += TgrOnTapped;
            backLbl.GestureRecognizers.Add(tgr);
            
            stepsListView.ItemAppearing += StepsListViewOnItemAppearing;
        }

        private void TgrOnTapped(object sender, EventArgs eventArgs)
        {
            if (viewModel == null)
            {
                // Falls back to casting BindingContext when the change handler has not cached a
                // view model yet.
                viewModel = (SelfCheckPageViewModel)BindingContext;
            }

            viewModel.BackPressed();
        }

        private void StepsListViewOnItemAppearing(object sender, ItemVisibilityEventArgs itemVisibilityEventArgs)
        {
            // Scrolling happens only for the first item appearing after a change, so ordinary user
            // scrolling is left alone.
            if (!stepsChanged)
            {
                return;
            }

            this.InvalidateMeasure();
            stepsChanged = false;
            stepsListView.ScrollTo(viewModel.Steps.Last(), ScrollToPosition.End, true);
        }

        private void OnBindingContextChanged(object sender, EventArgs eventArgs)
        {
            viewModel = BindingContext as SelfCheckPageViewModel;

            if (viewModel == null)
            {
                return;
            }

            viewModel.PropertyChanged += (o, args) =>
            {
                if (args.PropertyName == nameof(viewModel.Steps))
                {
                    // Each newly assigned Steps collection gets this handler, and only the flag is
                    // set here.
                    viewModel.Steps.CollectionChanged += (o1, args1) => stepsChanged = true;
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            viewModel.BackPressed();
            // Returning true suppresses default back navigation, leaving it to the view model.
            return true;
        }
    }
}

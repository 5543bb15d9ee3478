/*
 * Keeps the steps list scrolled to its newest entry. When the binding context becomes a
 * SelfCheck21PageViewModel, the page watches for the Steps property being replaced and hooks the
 * new collection, whose changes set a flag. The next item appearing in the list clears that flag,
 * remeasures the page and jumps to the last step.
 */
using System;
using System.Linq;
using Phx42.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    public partial class SelfCheck21Page : ContentPage
    {
        private SelfCheck21PageViewModel viewModel;
        private bool stepsChanged;

        public SelfCheck21Page()
        {
            // Subscribing before InitializeComponent means a binding context assigned while the
            // XAML loads still reaches the handler.
            BindingContextChanged += OnBindingContextChanged;
            InitializeComponent();

            stepsListView.ItemAppearing += StepsListViewOnItemAppearing;
        }

        private void StepsListViewOnItemAppearing(object sender, ItemVisibilityEventArgs itemVisibilityEventArgs)
        {
            // Scrolling happens only once per collection change, so ordinary user scrolling is not
            // pulled back to the end.
            if (!stepsChanged)
                return;

            InvalidateMeasure();
            stepsChanged = false;
            //without nasty animation
            stepsListView.ScrollTo(viewModel.Steps.Last(), ScrollToPosition.End, false);
        }

        private void OnBindingContextChanged(object sender, EventArgs eventArgs)
        {
            viewModel = BindingContext as SelfCheck21PageViewModel;

            if (viewModel == null)
                return;

            viewModel.PropertyChanged += delegate(object o, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(SelfCheck21PageViewModel.Steps))
                {
                    viewModel.Steps.CollectionChanged += delegate(object o1, System.Collections.Specialized.NotifyCollectionChangedEventArgs args1)
                    {
                        stepsChanged = true;
                    };
                }
            };
        }
    }
}

/*
 * Code-behind for a Xamarin.Forms survey components page. The constructor loads the XAML, takes
 * the view model from BindingContext, listens to its property changes, and wires a tap on the
 * log-reading button to open the average dialog while the view model reports no average ready. It
 * also picks one of two data grids by the static survey component type.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Phx42.ViewModels.SurveyComponents;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.SurveyComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyComponentsPage : ContentPage
    {
        private SurveyComponentsPageViewModel viewModel;

        private RadDataGrid grid;

        public SurveyComponentsPage()
        {
            try
            {
                InitializeComponent();
                // The as-cast yields null when BindingContext is another type, so the next line
                // then throws and the catch below absorbs it.
                viewModel = BindingContext as SurveyComponentsPageViewModel;
                viewModel.PropertyChanged += ViewModelOnPropertyChanged;
                var tgr = new TapGestureRecognizer();
                tgr.Tapped += TgrOnTapped;
                logReadingBtn.GestureRecognizers.Add(tgr);

                // When the type is neither FifteenSec nor TenSec, grid stays null.
                if (StaticData.SurveyCompType == SurveyCompType.FifteenSec)
                {
                    grid = fifteenSecGrid;
                }
                else if (StaticData.SurveyCompType == SurveyCompType.TenSec)
                {
                    grid = tenSecGrid;
                }
            }
            catch (Exception)
            {
            }
        }
        private void TgrOnTapped(object sender, EventArgs e)
        {
                // The dialog opens only while IsAverageReady is false, so taps after the average
                // is ready do nothing.
                if (!viewModel.IsAverageReady)
                {
                    viewModel.ShowAverageDialog();
                }
        }

        private void GridOnSelectionChanged(object sender, DataGridSelectionChangedEventArgs e)
        {
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "SelectedComponent")
            {
            }
        }
    }
}

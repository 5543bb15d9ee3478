/*
 * Code-behind for a page where tapping the back label or pressing the system back button both hand
 * navigation to the view model.
 */
using System;
using Phx42.ViewModels.SurveyComponents;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.SurveyComponents 
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LogReading2Page : ContentPage
	{
		LogReading2PageViewModel viewModel;
		
		public LogReading2Page ()
		{
			InitializeComponent ();
			
			// Must follow InitializeComponent, which sets the BindingContext this reads.
			this.viewModel = BindingContext as LogReading2PageViewModel;
			TapGestureRecognizer tgr = new TapGestureRecognizer();
			tgr.Tapped += TgrOnTapped;
			backLbl.GestureRecognizers.Add(tgr);
		}

		void TgrOnTapped(object sender, EventArgs eventArgs)
		{
			viewModel.NavigateBack();
		}
		
		protected override bool OnBackButtonPressed()
		{
			viewModel.NavigateBack();
			// True marks the press handled, stopping the default page pop.
			return true;
		}
	}
}

/*
 * Code-behind for a page with no back button, which sends taps on ppmLbl to the view model's
 * SecretCommand and passes hardware back presses to the view model's BackPressed.
 */
using System;
using Phx42.ViewModels;
using Xamarin.Forms;

namespace Phx42.Views
{
    public partial class LimitedReadingsPage : ContentPage
    {
        
        public LimitedReadingsPage()
        {
            NavigationPage.SetBackButtonTitle(this, "");
	        NavigationPage.SetHasBackButton(this, false);
	        InitializeComponent();	       

	        // Labels have no click event of their own, so this tap recognizer on ppmLbl is what
	        // raises TgrOnTapped.
	        TapGestureRecognizer tgr = new TapGestureRecognizer();
			tgr.Tapped += TgrOnTapped;
	        ppmLbl.GestureRecognizers.Add(tgr);
	        igniteBtn.MeasureInvalidated += IgniteBtnOnMeasureInvalidated;
	        igniteBtn.SizeChanged += IgniteBtnOnSizeChanged;
                       
        }
        
        private void IgniteBtnOnSizeChanged(object sender, EventArgs e)
        {
            
        }

        private void IgniteBtnOnMeasureInvalidated(object sender, EventArgs e)
        {
           

        }

        /// <summary>
        /// Expects BindingContext to be a LimitedReadingsPageViewModel.
        /// </summary>
        private void TgrOnTapped(object sender, EventArgs e)
        {
			(BindingContext as LimitedReadingsPageViewModel).SecretCommand.Execute();


        }

        protected override bool OnBackButtonPressed() {
	        (BindingContext as LimitedReadingsPageViewModel).BackPressed();
	        // Returning true marks the press as handled, so Xamarin.Forms does not pop the page
	        // itself.
	        return true;
        }
    }
}

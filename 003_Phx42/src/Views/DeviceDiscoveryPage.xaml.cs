/*
 * Sets up a discovery page with no back button, whose title label runs the bound view model's
 * SecretCommand when tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceDiscoveryPage
    {
        public DeviceDiscoveryPage()
        {
            try
            {
                NavigationPage.SetBackButtonTitle(this, "");
                NavigationPage.SetHasBackButton(this, false);
                InitializeComponent();
                // This comes after InitializeComponent because titleLbl is only created by that
                // call.
                var tgr = new TapGestureRecognizer();
                tgr.Tapped += TgrOnTapped;
                titleLbl.GestureRecognizers.Add(tgr);
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
            }
        }

        private void TgrOnTapped(object sender, EventArgs eventArgs)
        {
            // BindingContext must be a DeviceDiscoveryPageViewModel, since the result is used
            // without a null check.
            var viewModel = BindingContext as ViewModels.DeviceDiscoveryPageViewModel;
            viewModel.SecretCommand.Execute();
        }
    }
}

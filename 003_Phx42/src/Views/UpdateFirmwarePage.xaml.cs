/*
 * Content page whose controls come entirely from its XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Phx42.Extensions;

namespace Phx42.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateFirmwarePage : ContentPage
	{
		public UpdateFirmwarePage ()
		{
			// Builds the controls declared in the XAML.
			InitializeComponent ();
		}
    }
}

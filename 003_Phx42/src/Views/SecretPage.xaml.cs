/*
 * Xamarin.Forms page whose XAML layout is compiled ahead of time.
 */
using Phx42.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SecretPage : ContentPage
	{
		public SecretPage()
		{
           // Builds the XAML-declared controls, which cannot be used before this call.
           InitializeComponent ();
        }
    }
}

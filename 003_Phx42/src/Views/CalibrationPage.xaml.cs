/*
 * Xamarin.Forms content page whose XAML-defined layout is compiled and loaded on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CalibrationPage : ContentPage
	{
		public CalibrationPage ()
		{
			// Builds the XAML-declared controls; named elements are null until this runs.
			InitializeComponent ();
		}
	}
}

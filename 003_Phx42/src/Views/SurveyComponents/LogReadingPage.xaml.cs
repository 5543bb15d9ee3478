/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.SurveyComponents
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LogReadingPage : ContentPage
	{
		public LogReadingPage ()
		{
			// Builds the controls declared in the XAML.
			InitializeComponent ();
		}
	}
}

/*
 * Code-behind for a Xamarin.Forms page built from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EWLoginPage : ContentPage
    {
        public EWLoginPage()
        {
            // Creates the XAML-defined controls; named elements are unset before this runs.
            InitializeComponent();
        }
    }
}

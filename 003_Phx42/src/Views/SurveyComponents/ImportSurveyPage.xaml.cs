/*
 * Xamarin.Forms page code-behind whose XAML layout is compiled at build time and built in the
 * constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.SurveyComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImportSurveyPage : ContentPage
    {
        public ImportSurveyPage()
        {
            // Builds the XAML-declared controls, so named elements are usable only after this
            // call.
            InitializeComponent();
        }
    }
}

/*
 * A Xamarin.Forms page whose constructor only builds its XAML-defined layout through
 * InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.SurveyComponents {
    public partial class NewSurveyPage : ContentPage {
        public NewSurveyPage()
        {
            InitializeComponent();
        }
    }
}

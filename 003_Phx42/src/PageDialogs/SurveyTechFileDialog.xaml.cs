/*
 * Code-behind for a Grid-based survey tech file dialog whose constructor only loads its XAML
 * layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.PageDialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyTechFileDialog : Grid
    {
        public SurveyTechFileDialog()
        {
            InitializeComponent();

        }


    }
}

/*
 * Xamarin.Forms page whose layout is built from its XAML markup.
 */
using Xamarin.Forms;

namespace Phx42.Views
{

    public partial class ReportIssuePage : ContentPage
    {
        public ReportIssuePage()
        {
            // Creates the controls declared in XAML; must run before using them.
            InitializeComponent ();
        }

    }
}

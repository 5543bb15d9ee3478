/*
 * Xamarin.Forms page whose constructor builds the layout declared in its XAML.
 */
using Xamarin.Forms;

namespace Phx42.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}

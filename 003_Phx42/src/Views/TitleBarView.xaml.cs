/*
 * Code-behind for a compiled-XAML view that loads its markup, then sets its own back-button title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitleBarView : ContentView
    {
        public TitleBarView()
        {
            InitializeComponent();
            // Set after InitializeComponent, so it overrides any back-button title the XAML
            // assigns.
            NavigationPage.SetBackButtonTitle(this, "");
        }
    }
}

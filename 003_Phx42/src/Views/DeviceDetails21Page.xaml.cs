/*
 * Code-behind for a Xamarin.Forms page whose content is built from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceDetails21Page : ContentPage
    {
        public DeviceDetails21Page()
        {
            // Creates the controls declared in XAML; none of them exist before this call.
            InitializeComponent();
        }
    }
}

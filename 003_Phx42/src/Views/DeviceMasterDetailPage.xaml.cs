/*
 * Code-behind for a Xamarin.Forms master-detail page whose constructor just loads its XAML layout.
 */
using Xamarin.Forms;

namespace Phx42.Views {
    public partial class DeviceMasterDetailPage : MasterDetailPage {
        
        public DeviceMasterDetailPage() {
            // Builds the page's controls from the paired XAML markup.
            this.InitializeComponent();
        }
    }
}

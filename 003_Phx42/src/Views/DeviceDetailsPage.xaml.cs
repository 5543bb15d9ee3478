using System.Runtime.ExceptionServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    public partial class DeviceDetailsPage : TabbedPage
    {
        /// <summary>
        /// Parameterless constructor lets XAML and the Prism navigation container create this page.
        /// </summary>
        public DeviceDetailsPage()
        {
            // Builds the tabs from XAML; children are empty until this runs.
            InitializeComponent();
        }
    }
}

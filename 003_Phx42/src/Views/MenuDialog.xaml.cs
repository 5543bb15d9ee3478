using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    /// <summary>
    /// The "MenuDialog" dialog: a button for each of MenuDialogViewModel's items, and Cancel.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuDialog : ContentView
    {
        public MenuDialog()
        {
            InitializeComponent();
        }
    }
}

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.PageDialogs
{
    /// <summary>
    /// Shows an UpdatableDialogViewModel: its title, messages and buttons.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatableDialogView : ContentView
    {
        public UpdatableDialogView()
        {
            InitializeComponent();
        }
    }
}

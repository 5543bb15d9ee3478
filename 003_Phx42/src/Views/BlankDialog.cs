using Xamarin.Forms;

namespace Phx42.Views
{
    /// <summary>
    /// The "BlankDialog" dialog: shows nothing until BlankDialogViewModel closes it.
    /// </summary>
    public class BlankDialog : ContentView
    {
    }
}

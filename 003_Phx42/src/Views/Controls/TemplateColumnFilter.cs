using Xamarin.Forms;

namespace Phx42.Views.Controls
{
    /// <summary>
    /// The filter control a LocalizedTextColumn shows in its header; it offers no filter of its
    /// own.
    /// </summary>
    public class TemplateColumnFilter : ContentView
    {
    }
}

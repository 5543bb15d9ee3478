// Stand-in for Telerik.XamarinForms.Primitives: a side drawer, shown closed, so only its main
// content is on screen.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public class RadSideDrawer : ContentView
    {
        public static readonly BindableProperty MainContentProperty = BindableProperty.Create(nameof(MainContent), typeof(View), typeof(RadSideDrawer),
            propertyChanged: (bindable, oldValue, newValue) => ((RadSideDrawer)bindable).Content = (View)newValue);

        public View MainContent
        {
            get => (View)GetValue(MainContentProperty);
            set => SetValue(MainContentProperty, value);
        }

        public View DrawerContent { get; set; }

        public double DrawerLength { get; set; }
    }
}

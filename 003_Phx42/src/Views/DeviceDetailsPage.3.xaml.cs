using Xamarin.Forms;

namespace Phx42.Views
{
    public partial class DeviceDetailsPage : TabbedPage
    {
        private DataTemplate CreateDetailItemTemplate()
        {
            // The factory runs once per cell, so each row gets its own labels bound to its item's
            // Key and Value.
            return new DataTemplate(() =>
            {
                var layout = new StackLayout { Style = FindStyle("DetailItemLayout") };

                var keyLabel = new Label { WidthRequest = 200d, FontSize = 12d };
                keyLabel.SetBinding(Label.TextProperty, "Key");
                layout.Children.Add(keyLabel);

                var valueLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 12d
                };
                valueLabel.SetBinding(Label.TextProperty, "Value");
                layout.Children.Add(valueLabel);

                var grid = new Grid();
                grid.Children.Add(layout);

                return new ViewCell { View = grid };
            });
        }

        /// <summary>
        /// Page resources take precedence over application resources. Returns null when neither has
        /// the key or the entry is not a Style, which leaves the row layout unstyled.
        /// </summary>
        private Style FindStyle(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value as Style;

            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
                return value as Style;

            return null;
        }
    }
}

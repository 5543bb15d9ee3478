/*
 * Builds a two-tab device page entirely in code: a scrolling list of labelled readings with two
 * command buttons pinned below it, and a list of key/value settings, all bound to a
 * Prism-autowired view model. Captions come from the translate extension, and styles are looked up
 * on the page first, then on the application.
 */
using System.Runtime.ExceptionServices;
using Phx42.Extensions;
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views
{
    public partial class DeviceDetailsPage : TabbedPage
    {
        public DeviceDetailsPage()
        {
            // Builds the tabs in code; children are empty until this runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            ViewModelLocator.SetAutowireViewModel(this, true);
            SetBinding(TitleProperty, new Binding("Name"));
            BarBackgroundColor = (Color)FindStaticResource("PrimaryColor");

            var detailsPage = new ContentPage { Title = Translate("DeviceDetails") };

            var details = new StackLayout { Orientation = StackOrientation.Vertical };
            details.Children.Add(CreateDetailItem(Translate("BatterySN"), "BatterySN"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("SampleSetPt"), "SampleSetPoint"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("CombustionSetPt"), "CombustionSetPoint"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("LPH2SetPt"), "LPH2SetPoint"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("PicoAmps"), "PicoAmps"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem("PPM", "Ppm"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("CombustionPressure"), "CombustionPressure"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("CombustionPPL"), "CombustionPPL"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("SamplePressure"), "SamplePressure"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("SamplePPL"), "SamplePPL"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("LPH2"), "LPH2"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("HPH2"), "HPH2"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("ExternalTemp"), "ExternalTemp"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("InternalTemp"), "InternalTemp"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("CaseTemp"), "CaseTemp"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("BatteryStatus"), "BatteryStatus"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("BatteryCharge"), "BatteryCharge"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("Current"), "Current"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("Vacuum"), "Vacuum"));
            details.Children.Add(CreateSeparator());
            details.Children.Add(CreateDetailItem(Translate("NeedleValve"), "NeedleValve"));
            details.Children.Add(CreateSeparator());

            var detailsScroll = new ScrollView { Content = details };
            Grid.SetRow(detailsScroll, 0);

            var buttons = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetRow(buttons, 1);

            var solLph2Button = new Button { Text = Translate("TurningOnSolAndLPH2") };
            solLph2Button.SetBinding(IsVisibleProperty, "SolLph2Visible");
            solLph2Button.HorizontalOptions = LayoutOptions.FillAndExpand;
            solLph2Button.Style = (Style)FindStaticResource("PrimaryButtonStyle");
            solLph2Button.SetBinding(Button.CommandProperty, "TurnOnSolLph2Command");
            buttons.Children.Add(solLph2Button);

            var pumpsOnButton = new Button { Text = Translate("PumpsOn") };
            pumpsOnButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            pumpsOnButton.Style = (Style)FindStaticResource("PrimaryButtonStyle");
            pumpsOnButton.SetBinding(Button.CommandProperty, "PumpsOnCommand");
            buttons.Children.Add(pumpsOnButton);

            var detailsGrid = new Grid();
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            detailsGrid.Children.Add(detailsScroll);
            detailsGrid.Children.Add(buttons);

            detailsPage.Content = detailsGrid;
            Children.Add(detailsPage);

            var settingsPage = new ContentPage { Title = Translate("SupportPortalSettings") };
            var settingsGrid = new Grid();
            var settingsList = new ListView();
            settingsList.SetBinding(ListView.ItemsSourceProperty, "Settings");

            settingsList.ItemTemplate = CreateDetailItemTemplate();

            settingsGrid.Children.Add(settingsList);
            settingsPage.Content = settingsGrid;
            Children.Add(settingsPage);
        }

        /// <summary>
        /// Each row pairs a fixed-width caption with a bold, right-aligned value label whose text
        /// binds to valuePath on the page's binding context.
        /// </summary>
        private StackLayout CreateDetailItem(string caption, string valuePath)
        {
            var item = new StackLayout { Style = (Style)FindStaticResource("DetailItemLayout") };
            item.Children.Add(new Label { Text = caption, WidthRequest = 150 });

            var value = new Label
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontAttributes = FontAttributes.Bold
            };
            value.SetBinding(Label.TextProperty, valuePath);
            item.Children.Add(value);

            return item;
        }

        private static Grid CreateSeparator()
        {
            return new Grid
            {
                BackgroundColor = Color.LightGray,
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
        }

        /// <summary>
        /// Page resources take precedence over application resources.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            return Application.Current.Resources[key];
        }

        private static string Translate(string key)
        {
            // Calls the markup extension directly with no service provider, so each caption is
            // resolved once, when the page is built.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        private DataTemplate CreateDetailItemTemplate()
        {
            // The factory runs once per cell; Key and Value bind to each item of the Settings
            // collection.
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
        /// Unlike FindStaticResource, a missing key or a non-Style value yields null instead of
        /// failing.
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

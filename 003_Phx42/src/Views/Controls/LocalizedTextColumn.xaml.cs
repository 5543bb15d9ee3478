/*
 * Data grid text column that shows each cell's bound property as a padded, light-gray label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LocalizedTextColumn : Telerik.XamarinForms.DataGrid.DataGridTextColumn
	{
		public LocalizedTextColumn ()
		{
			InitializeComponent ();

			// default cell template
			this.CellContentTemplate = new DataTemplate(() =>
			{
				var label = new Label() { Margin = new Thickness(4, 6), TextColor = Color.LightGray };
				// PropertyName is read whenever a cell is built, so a value set after construction
				// still applies.
				label.SetBinding(Label.TextProperty, this.PropertyName);
				return label;
			});
		}
	}
}

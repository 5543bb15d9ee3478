/*
 * Counts taps on the title label and, from the tenth tap on, sets StoreToggleVisible on the page's
 * ShipPageViewModel binding context.
 */
using System;
using Phx42.ViewModels;
using Xamarin.Forms;

namespace Phx42.Views
{
	public partial class ShipPage : ContentPage
	{
		private int count;

		public ShipPage()
		{
			InitializeComponent();
			TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += TgrOnTapped;
			titleLbl.GestureRecognizers.Add(tapGestureRecognizer);
		}

		private void TgrOnTapped(object sender, EventArgs e)
		{
			count++;
			// The count is never reset, so every tap after the tenth sets the flag again.
			if (count >= 10)
			{
				(BindingContext as ShipPageViewModel).StoreToggleVisible = true;
			}
		}
	}
}

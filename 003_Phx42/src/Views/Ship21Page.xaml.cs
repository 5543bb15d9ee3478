/*
 * Counts taps on the title label and, from the tenth tap on, sets StoreToggleVisible on the page's
 * Ship21PageViewModel binding context.
 */
using System;
using Phx42.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Phx42.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Ship21Page : ContentPage {
        /// <summary>
        /// Tap total for this page instance; nothing here resets it.
        /// </summary>
        int count = 0;
        public Ship21Page() {
            InitializeComponent();
            var tgr = new TapGestureRecognizer();
            tgr.Tapped += TgrOnTapped;
            titleLbl.GestureRecognizers.Add(tgr);
        }

        void TgrOnTapped(object sender, EventArgs e){
            count++;
            // Every tap from the tenth onward sets the flag again.
            if (count >= 10){
                var vm = BindingContext as Ship21PageViewModel;
                vm.StoreToggleVisible = true;
            }
        }
    }
}

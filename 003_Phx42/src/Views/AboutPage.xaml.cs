/*
 * Content page whose markup is compiled ahead of time and whose constructor only loads that
 * markup.
 */
using Prism.Commands;
using Prism.Navigation;
using Phx42.Extensions;
using Prism.Mvvm;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Phx42.Models;
using Cyvotro.Common;
using Phx42.ViewModels;

namespace Phx42.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage() 
        {
            // Builds the elements declared in the page's XAML; named elements stay null until this
            // runs.
            InitializeComponent();
        }
    }
}

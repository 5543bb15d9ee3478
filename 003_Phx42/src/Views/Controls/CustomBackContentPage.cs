using System;
using Xamarin.Forms;

namespace Phx42.Views.Controls
{
    /// <summary>
    /// A page that may take over the back button and the toolbar's Home button: when
    /// CustomBackButtonAction is set, the Android activity runs it instead of going back.
    /// </summary>
    public class CustomBackContentPage : ContentPage
    {
        public Action CustomBackButtonAction { get; set; }
    }
}

using Xamarin.Forms;

namespace Phx42.Views.Controls
{
    /// <summary>
    /// An image that runs its Command when tapped, sized by the image request values.
    /// </summary>
    public class ImageButton : Xamarin.Forms.ImageButton
    {
        public ImageSource ImageSource
        {
            get => Source;
            set => Source = value;
        }

        public double ImageHeightRequest
        {
            get => HeightRequest;
            set => HeightRequest = value;
        }

        public double ImageWidthRequest
        {
            get => WidthRequest;
            set => WidthRequest = value;
        }
    }
}

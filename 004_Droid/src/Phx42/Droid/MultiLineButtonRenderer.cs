/*
 * Android renderer for MultiLineButton, registered through the ExportRenderer attribute, that lets
 * the native button wrap its text onto at most two lines, centered and shown in capitals.
 */
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Widget;
using Phx42.Droid;
using Phx42.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(MultiLineButton), typeof(MultiLineButtonRenderer))]

namespace Phx42.Droid
{
    public class MultiLineButtonRenderer : ButtonRenderer
    {
        public MultiLineButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            // Control is null until the native view exists, so these settings apply only once it
            // does.
            if (Control != null)
            {
                Control.SetSingleLine(false);
                Control.SetMaxLines(2);
                Control.Gravity = GravityFlags.Center;
                Control.SetAllCaps(true);
            }
        }
    }
}

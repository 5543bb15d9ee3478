/*
 * Pads a view by the system-bar insets so its content stays clear of the status and navigation
 * bars, and passes the insets on unchanged.
 */
using Android.Views;
using AndroidX.Core.Graphics;
using AndroidX.Core.View;
using Java.Lang;

public class EdgeToEdgeListener : Java.Lang.Object, IOnApplyWindowInsetsListener
{
    public WindowInsetsCompat OnApplyWindowInsets(View v, WindowInsetsCompat insets)
    {
        var systemBars = insets.GetInsets(WindowInsetsCompat.Type.SystemBars());
        v.SetPadding(systemBars.Left, systemBars.Top, systemBars.Right, systemBars.Bottom);
        return insets;
    }
    
}

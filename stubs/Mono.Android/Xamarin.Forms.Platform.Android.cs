// Stands in for Xamarin.Forms.Platform.Android (FormsAppCompatActivity, Forms.Init, ButtonRenderer)
// and for the Android entry points of Xamarin.Essentials (Platform.Init) and Rg.Plugins.Popup
// (Popup.Init); the pages are shown by the headless platform's text screen.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Headless;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        /// <summary>Makes the application current and starts it; a second call replaces the first,
        /// and the new one starts on a clear screen: the alerts and popups of the one it replaces go
        /// with it.</summary>
        protected void LoadApplication(Application application)
        {
            if (Application.Current != null) TextScreen.Clear();
            Application.SetCurrentApplication(application);
            UiThread.Post(application.SendStart);
        }

        /// <summary>An open popup gets the back press first, then the pages; unhandled, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (!TextScreen.SendBackButtonPressed()) base.OnBackPressed();
        }

        /// <summary>Home is the toolbar's up arrow (or the flyout's menu button).</summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home) return TextScreen.NavigateUp();
            return base.OnOptionsItemSelected(item);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>Created by the text screen for buttons whose type an [assembly: ExportRenderer] names;
    /// the screen shows the text as its Control draws it.</summary>
    public class ButtonRenderer : IRegisterable
    {
        public ButtonRenderer(Context context)
        {
        }

        public Button Element { get; private set; }

        public TextView Control { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (e.NewElement != null && Control == null) Control = new TextView();
            if (Control != null) Control.Text = e.NewElement?.Text;
        }

        internal void SetElement(Button element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<Button>(old, element));
            element.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == Button.TextProperty.PropertyName && Control != null) Control.Text = element.Text;
            };
        }
    }
}

namespace Xamarin.Forms
{
    /// <summary>Names the renderer for a view type; Forms.Init registers these.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }

        static bool initialized;

        /// <summary>Sets Device.PlatformServices to the headless platform (RuntimePlatform "Android").</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (!initialized) HeadlessPlatform.Init();
            initialized = true;
        }
    }
}

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>Shows the popups of PopupNavigation over the pages on the text screen; back closes the top one.</summary>
        public static void Init(Context context, Bundle bundle)
        {
            TextScreen.PopupSource = () => Services.PopupNavigation.Instance.PopupStack;
            TextScreen.PopPopup = () => Services.PopupNavigation.Instance.PopAsync();
        }
    }
}

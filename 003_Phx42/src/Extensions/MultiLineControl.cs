/*
 * Defines a Button subclass that adds nothing yet, and a XAML markup extension that turns its Text
 * key into a string from the AppResources resource set for the culture reported by
 * CrossMultilingual.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Resources;
using System.Reflection;
using Plugin.Multilingual;

namespace Phx42.Extensions
{
    public class MultiLineButton : Button
    {
        public MultiLineButton()
        {
        }
    }
    /// <summary>
    /// ContentProperty lets the key be written as the extension's positional argument in XAML.
    /// </summary>
    [ContentProperty ("Text")]
	public class TranslateExtension : IMarkupExtension
	{
        const string ResourceId = "Phx42.Resources.AppResources";

        /// <summary>
        /// Lazy builds the ResourceManager on the first lookup and then shares it across every
        /// instance.
        /// </summary>
        static readonly Lazy<ResourceManager> resmgr = new Lazy<ResourceManager>(() => new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";
            var ci = CrossMultilingual.Current.CurrentCultureInfo;
            var translation = resmgr.Value.GetString(Text, ci);
            if (translation == null)
            {
                translation = Text; // returns the key, which GETS DISPLAYED TO THE USER
            }
            return translation;
        }
    }
}

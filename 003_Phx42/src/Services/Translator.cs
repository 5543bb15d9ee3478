/*
 * Treats the text as a resource key and looks for a static non-public AppResources property with
 * that exact name. If one is found, its string value is returned; otherwise the text comes back
 * unchanged.
 */
using System.Linq;
using System.Reflection;
using Phx42.Resources;

namespace Phx42.Services
{
    public static class Translator
    {
        public static string Translate(string text)
        {
            var propertyInfo = typeof(AppResources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(p => p.Name == text);
            if (propertyInfo != null)
                return propertyInfo.GetValue(null) as string;
            return text;
        }
    }
}

// Stand-in for Plugin.Multilingual: the culture the app's resources are looked up in.
using System.Globalization;

namespace Plugin.Multilingual
{
    public static class CrossMultilingual
    {
        public static Multilingual Current { get; } = new Multilingual();
    }

    public class Multilingual
    {
        /// <summary>
        /// The culture of the device's user interface.
        /// </summary>
        public CultureInfo CurrentCultureInfo => CultureInfo.CurrentUICulture;
    }
}

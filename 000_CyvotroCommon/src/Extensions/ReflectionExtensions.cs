/*
 * All three helpers look up members on the runtime type of source through GetType, so a derived
 * object's own properties are found, and a null source throws.
 */
using System.Reflection;

namespace Cyvotro.Common.Extensions.Reflection
{
    /// <summary>
    /// Reads and writes an object's public instance properties by name.
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// An unknown name gives null, the same as a property whose value is null.
        /// </summary>
        public static object GetProperty(this object source, string name)
        {
            return source.GetType().GetProperty(name)?.GetValue(source);
        }

        public static void SetProperty(this object source, string name, object value)
        {
            source.GetType().GetProperty(name)?.SetValue(source, value);
        }

        public static PropertyInfo[] GetProperties(this object source)
        {
            return source.GetType().GetProperties();
        }
    }
}

using Xamarin.Forms;

namespace EvleVia.Helpers
{
    public static class ResourcesHelpers
    {
        /// <summary>
        /// Returns the app resource with this key, merged dictionaries included, or null.
        /// </summary>
        public static object GetResourceValue(string keyName)
        {
            if (Application.Current.Resources.TryGetValue(keyName, out var value))
                return value;
            return null;
        }
    }
}

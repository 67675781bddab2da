// Stand-in for the Xamarin.CommunityToolkit package: LocalizationResourceManager, the app-wide
// source of localized text that bindings follow when the culture changes.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Xamarin.CommunityToolkit.Helpers
{
    /// <summary>
    /// Looks up text in a ResourceManager for the current culture. Bind to the indexer
    /// (<c>[key]</c>) with this object as source: a culture change refreshes every binding.
    /// </summary>
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        ResourceManager resourceManager;
        CultureInfo currentCulture = CultureInfo.CurrentUICulture;

        LocalizationResourceManager() { }

        public static LocalizationResourceManager Instance { get; } = new LocalizationResourceManager();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The culture of the text; setting it also makes it the UI culture of the calling thread.</summary>
        public CultureInfo CurrentCulture
        {
            get => currentCulture;
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (Equals(currentCulture, value))
                    return;
                currentCulture = value;
                CultureInfo.CurrentUICulture = value;
                // No property name: every binding to this object, the indexer included, reads again.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        public string this[string text] => GetValue(text);

        public void Init(ResourceManager resource) => resourceManager = resource ?? throw new ArgumentNullException(nameof(resource));

        public void SetCulture(CultureInfo language) => CurrentCulture = language;

        /// <summary>The text under the key for the current culture, or null when the key is missing.</summary>
        public string GetValue(string text) =>
            (resourceManager ?? throw new InvalidOperationException("Call Init with the app's ResourceManager first.")).GetString(text, currentCulture);
    }
}

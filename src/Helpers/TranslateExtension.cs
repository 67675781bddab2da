/*
 * XAML markup extension that binds a property to a translated string by key.
 */
using System;
using EvleVia.Resources;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Helpers
{
    /// <summary>
    /// {helpers:Translate Key}: binds to the translated text, which follows the culture set
    /// through LocalizationResourceManager.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension<BindingBase>
    {
        static TranslateExtension()
        {
            // A static constructor runs once before the first use, so the resource manager is set
            // up before any binding is made.
            LocalizationResourceManager.Instance.Init(TranslationResources.ResourceManager);
        }

        public string Text { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            // Text becomes an indexer path, so Text=Ok binds to [Ok] on
            // LocalizationResourceManager.Instance.
            return new Binding($"[{Text}]", BindingMode.OneWay, source: LocalizationResourceManager.Instance);
        }

        /// <summary>
        /// The non-generic interface forwards to the typed ProvideValue, so both return the same
        /// binding.
        /// </summary>
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}

using System;
using System.Globalization;
using System.Threading;
using EvleVia.Resources;
using Xamarin.CommunityToolkit.Helpers;

namespace EvleVia.Helpers
{
    public static class AppLanguageService
    {
        /// <summary>
        /// Blank or null input follows the thread's UI culture; any explicit value other than "it"
        /// gives "en". For example, "IT" gives "en", because the comparison is case-sensitive.
        /// </summary>
        public static string SetupLanguage(string language = null)
        {
            string lang = string.Empty;
            if (string.IsNullOrWhiteSpace(language))
            {
                if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant()=="it")
                {
                    lang = "it";
                } else
                {
                    lang = "en";
                }

            } else
            {
                lang = "en";
                if (language == "it")
                {
                    lang = "it";
                }
            }
            if (lang == string.Empty)
            {
                lang = "en";
            }
            //Resx language, and the XAML texts bound through LocalizationResourceManager
            TranslationResources.Culture = new CultureInfo(lang, false);
            LocalizationResourceManager.Instance.SetCulture(TranslationResources.Culture);
            // Sets the thread's UI culture as well as the resource culture, so culture-dependent
            // formatting on this thread matches the chosen language.
            Thread.CurrentThread.CurrentUICulture = TranslationResources.Culture;
            return lang;
        }

        public static string GetCurrentLanguage()
        {
            // The language an earlier SetupLanguage call chose; before any, the thread's UI culture.
            // A UI culture set inside an async flow does not outlast it, so the thread's is not asked again.
            return SetupLanguage(TranslationResources.Culture?.Name);
        }
    }
}

using System;
using System.Globalization;
using System.Threading;
using EvleVia.Resources;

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
                var upperCaseCultureCode = "en";
                if (language == "it")
                {
                    upperCaseCultureCode = "it";
                }
                lang = upperCaseCultureCode;
            }
            if (lang == string.Empty)
            {
                lang = "en";
            }
            //Resx language
            TranslationResources.Culture = new CultureInfo(lang, false);
            // Sets the thread's UI culture as well as the resource culture, so culture-dependent
            // formatting on this thread matches the chosen language.
            Thread.CurrentThread.CurrentUICulture = TranslationResources.Culture;
            return lang;
        }

        public static string GetCurrentLanguage()
        {
            // Passes no argument, so the result comes from the thread's UI culture, which an
            // earlier SetupLanguage call may have set.
            return SetupLanguage();
        }
    }
}

/*
 * Prints a table of every supported language with its display name and flag image, then the
 * language chosen from the current UI culture, and finally three strings read through the shared
 * TranslationSource after switching it to that language's culture.
 */
using System;
using System.Globalization;
using LocaResources;

namespace Examples
{
    /// <summary>
    /// Lists the supported languages, picks one for this system and reads a few strings in it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            foreach (var language in LocaHelper.LanguageDatas.Values)
            {
                var comboBoxData = new LanguageComboBoxData(language.Code);
                // The -6 and -22 widths left-align the code and name in padded columns.
                Console.WriteLine($"{language.Code,-6} {comboBoxData.DisplayName,-22} {comboBoxData.ImageSource}");
            }

            var code = LocaHelper.DetermineLanguageCodeFromSystem();
            Console.WriteLine($"System culture {CultureInfo.CurrentUICulture.Name} gives language {code}");

            TranslationSource.Instance.CurrentCulture = LocaHelper.LanguageDatas[code].CultureInfo;
            foreach (var key in new[] { "LA_BTN_SAVE", "OP_WINDOW_TITLE", "OP_MSG_WANT_TO_STOP_GAME_SESSION" })
            {
                Console.WriteLine($"{key}: {TranslationSource.Instance[key]}");
            }
        }
    }
}

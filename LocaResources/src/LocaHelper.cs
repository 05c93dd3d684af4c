/*
 * Lists the supported language codes and pairs each with its display-name lookup and culture. It
 * also picks a starting language from the operating system's UI culture and substitutes "{tag}"
 * placeholders in translated text. The language map is the single lookup point: the Chinese branch
 * of the system check compares against its cultures, and the English entry doubles as the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LocaResources
{
    public static class LocaHelper
    {
        public const string LanguageCodeEnglish = "en";
        public const string LanguageCodeFrench = "fr";
        public const string LanguageCodeGerman = "de";
        public const string LanguageCodeItalian = "it";
        public const string LanguageCodeJapanese = "ja";
        public const string LanguageCodeKorean = "ko";
        public const string LanguageCodeRussian = "ru";
        public const string LanguageCodeSpanish = "es";
        public const string LanguageCodeSimplifiedChinese = "zh-cn";
        public const string LanguageCodeTraditionalChinese = "zh-hk";
        public const string LanguageCodeBrazilianPortuguese = "pt-br";
        public const string LanguageCodeDev = "be";

        /// <summary>
        /// Serves as the English entry in the map and as the fallback code for unrecognised system
        /// languages.
        /// </summary>
        public static readonly LanguageData DefaultLanguageData = new LanguageData(LanguageCodeEnglish, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_ENGLISH, new CultureInfo(LanguageCodeEnglish));

        /// <summary>
        /// Maps each language code to its data; a missing code makes the indexer throw
        /// KeyNotFoundException, so callers must pass one of the constants above.
        /// </summary>
        public static readonly Dictionary<string, LanguageData> LanguageDatas = new Dictionary<string, LanguageData>
        {
            { LanguageCodeEnglish, DefaultLanguageData },
            { LanguageCodeFrench, new LanguageData(LanguageCodeFrench, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_FRENCH, new CultureInfo(LanguageCodeFrench))},
            { LanguageCodeGerman, new LanguageData(LanguageCodeGerman, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_GERMAN, new CultureInfo(LanguageCodeGerman)) },
            { LanguageCodeItalian, new LanguageData(LanguageCodeItalian, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_ITALIAN, new CultureInfo(LanguageCodeItalian)) },
            { LanguageCodeJapanese, new LanguageData(LanguageCodeJapanese, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_JAPANESE, new CultureInfo(LanguageCodeJapanese)) },
            { LanguageCodeKorean, new LanguageData(LanguageCodeKorean, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_KOREAN, new CultureInfo(LanguageCodeKorean)) },
            { LanguageCodeRussian, new LanguageData(LanguageCodeRussian, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_RUSSIAN, new CultureInfo(LanguageCodeRussian)) },
            { LanguageCodeSpanish, new LanguageData(LanguageCodeSpanish, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_SPANISH, new CultureInfo(LanguageCodeSpanish)) },
            { LanguageCodeSimplifiedChinese, new LanguageData(LanguageCodeSimplifiedChinese, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_CHINESE, new CultureInfo(LanguageCodeSimplifiedChinese)) },
            { LanguageCodeTraditionalChinese, new LanguageData(LanguageCodeTraditionalChinese, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_TRADITIONAL_CHINESE, new CultureInfo(LanguageCodeTraditionalChinese)) },
            { LanguageCodeBrazilianPortuguese, new LanguageData(LanguageCodeBrazilianPortuguese, () => Loca.OP_CREATE_GAME_SELECT_LANGUAGE_BRAZILIAN, new CultureInfo(LanguageCodeBrazilianPortuguese)) },
            { LanguageCodeDev, new LanguageData(LanguageCodeDev, () => "<dev>", new CultureInfo(LanguageCodeDev)) }
        };

        /// <summary>
        /// Holds a language's code, culture and a deferred display name.
        /// </summary>
        public struct LanguageData
        {
            private readonly Func<string> _nameFunction;
            public readonly string Code;
            public readonly CultureInfo CultureInfo;

            /// <summary>
            /// Calls the delegate on each read, so the name follows whatever culture the resources
            /// are using at that moment rather than the culture in effect at startup.
            /// </summary>
            public string Name => _nameFunction();

            public LanguageData(string code, Func<string> nameFunction, CultureInfo cultureInfo)
            {
                _nameFunction = nameFunction;
                Code = code;
                CultureInfo = cultureInfo;
            }

            /// <summary>
            /// Uses an ordinal, case-sensitive comparison, so "BE" would not count as the dev
            /// language.
            /// </summary>
            public bool IsDevLoca => Code.Equals(LanguageCodeDev);
        }

        /// <summary>
        /// Replaces every "{tagName}" occurrence with value's text, e.g. "Hi
        /// {name}".ReplaceTag("name", 5) gives "Hi 5"; a null value throws from ToString.
        /// </summary>
        public static string ReplaceTag(this string str, string tagName, object value)
        {
            return str.Replace($"{{{tagName}}}", value.ToString());
        }

        /// <summary>
        /// Returns one of the map's codes for the current UI culture. The dev code is never
        /// returned, because "be" has no case here and falls through to English.
        /// </summary>
        public static string DetermineLanguageCodeFromSystem()
        {
            var culture = CultureInfo.CurrentUICulture;

            switch (culture.TwoLetterISOLanguageName)
            {
                case LanguageCodeEnglish:
                case LanguageCodeSpanish:
                case LanguageCodeFrench:
                case LanguageCodeGerman:
                case LanguageCodeItalian:
                case LanguageCodeJapanese:
                case LanguageCodeKorean:
                case LanguageCodeRussian:
                    return culture.TwoLetterISOLanguageName;
                // Every Portuguese variant, including European Portuguese, maps to Brazilian
                // Portuguese.
                case "pt":
                    return LanguageCodeBrazilianPortuguese;
                // Checks exact matches with the two mapped cultures first. It then checks ancestry
                // in the Hans and Hant script groups and finally defaults to simplified Chinese.
                case "zh":
                    if (culture.Equals(LanguageDatas[LanguageCodeSimplifiedChinese].CultureInfo))
                    {
                        return LanguageCodeSimplifiedChinese;
                    }

                    if (culture.Equals(LanguageDatas[LanguageCodeTraditionalChinese].CultureInfo))
                    {
                        return LanguageCodeTraditionalChinese;
                    }

                    if (IsChildOf(new CultureInfo("zh-hans"), culture))
                    {
                        return LanguageCodeSimplifiedChinese;
                    }

                    if (IsChildOf(new CultureInfo("zh-hant"), culture))
                    {
                        return LanguageCodeTraditionalChinese;
                    }


                    return LanguageCodeSimplifiedChinese;
                // Any language without a case, including the dev code, falls back to English.
                default:
                    return DefaultLanguageData.Code;
            }
        }

        /// <summary>
        /// Returns true when child equals parent or any ancestor of child, excluding the invariant
        /// culture.
        /// </summary>
        private static bool IsChildOf(CultureInfo parent, CultureInfo child)
        {
            if (child.Equals(parent))
            {
                return true;
            }

            // Stops at the invariant culture, whose Parent is itself, so the walk always ends. If
            // child is itself invariant, the loop body never runs.
            for (var cultureInfo = child.Parent; !cultureInfo.Equals(CultureInfo.InvariantCulture); cultureInfo = cultureInfo.Parent)
            {
                if (cultureInfo.Equals(parent))
                {
                    return true;
                }
            }

            return false;
        }


    }
}

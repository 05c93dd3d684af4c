/*
 * Checks the localization resources: that every Loca string has text, that TranslationSource looks
 * keys up and signals culture changes, how system UI cultures map to supported language codes, the
 * ReplaceTag extension, and what the language combo box data shows for known, dev and unknown
 * codes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using LocaResources;
using Xunit;

namespace Tests.LocaResources
{
    public class LocaTests
    {
        [Fact]
        public void EveryStringHasAText()
        {
            // Collects every public static string property of Loca through reflection; each
            // property's name goes into the failure message when its value is blank.
            var properties = typeof(Loca).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(property => property.PropertyType == typeof(string)).ToList();
            Assert.Equal(305, properties.Count);
            Assert.All(properties, property => Assert.False(string.IsNullOrWhiteSpace((string)property.GetValue(null)), property.Name));
            Assert.Equal("Save", Loca.LA_BTN_SAVE);
        }

        [Fact]
        public void TranslationSourceReadsKeysAndTellsOfCultureChanges()
        {
            var source = new TranslationSource();
            var changes = new List<string>();
            source.PropertyChanged += (sender, args) => changes.Add(args.PropertyName);
            source.CurrentCulture = new CultureInfo("de");
            source.CurrentCulture = source.CurrentCulture;
            source.CurrentCulture = new CultureInfo("fr");
            // Three assignments give two notifications: assigning the culture it already holds
            // raises none, and each raised one names no property, the INotifyPropertyChanged
            // signal that all properties changed.
            Assert.Equal(new[] { "", "" }, changes);
            Assert.Equal("Save", source["LA_BTN_SAVE"]);
            // An unknown key yields null rather than throwing.
            Assert.Null(source["NO_SUCH_KEY"]);
        }

        /// <summary>
        /// Regional cultures map to a base or regional code, for example pt-PT to pt-br, zh-SG to
        /// zh-cn and zh-TW to zh-hk; an unsupported culture such as nl-NL falls back to en.
        /// </summary>
        [Theory]
        [InlineData("de-AT", "de")]
        [InlineData("pt-PT", "pt-br")]
        [InlineData("zh-CN", "zh-cn")]
        [InlineData("zh-HK", "zh-hk")]
        [InlineData("zh-SG", "zh-cn")]
        [InlineData("zh-TW", "zh-hk")]
        [InlineData("nl-NL", "en")]
        public void SystemCultureMapsToASupportedLanguage(string aCulture, string aCode)
        {
            // The UI culture is restored in finally because this thread may go on to run other
            // tests.
            var previous = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(aCulture);
                Assert.Equal(aCode, LocaHelper.DetermineLanguageCodeFromSystem());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        [Fact]
        public void ReplaceTagReplacesEveryTag()
        {
            // Every {n} is replaced, while a tag with another name stays as written.
            Assert.Equal("Wave 3 of 3", "Wave {n} of {n}".ReplaceTag("n", 3));
            Assert.Equal("{m} stays", "{m} stays".ReplaceTag("n", 1));
        }

        [Fact]
        public void ComboBoxDataNamesTheLanguageAndItsFlag()
        {
            var german = new LanguageComboBoxData("de");
            Assert.Equal("German", german.DisplayName);
            Assert.Equal("/Resources/Flags/flag_germany.png", german.ImageSource);
            Assert.Equal("Brazilian Portuguese", new LanguageComboBoxData("pt-br").DisplayName);
            Assert.Equal("<dev>", new LanguageComboBoxData(LocaHelper.LanguageCodeDev).DisplayName);

            var unknown = new LanguageComboBoxData("xx");
            Assert.Null(unknown.ImageSource);
            // An unknown code gets no flag image and a placeholder name that ends in a space.
            Assert.Equal("<missing name for xx> ", unknown.DisplayName);
        }
    }
}

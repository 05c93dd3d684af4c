/*
 * Represents one language choice: its code, a flag image path from a fixed table, and a display
 * name read from LocaHelper.LanguageDatas on each access.
 */
using System.Collections.Generic;

namespace LocaResources {
	public class LanguageComboBoxData {
    /// <summary>
    /// The default string comparer is case-sensitive, so "zh-CN" finds no flag here.
    /// </summary>
    private static readonly Dictionary<string, string> ImageSources = new Dictionary<string, string>() {
      { "en", "/Resources/Flags/flag_uk.png" },
      { "fr", "/Resources/Flags/flag_france.png" },
      { "de", "/Resources/Flags/flag_germany.png" },
      { "it", "/Resources/Flags/flag_italy.png" },
      { "ja", "/Resources/Flags/flag_japan.png" },
      { "ko", "/Resources/Flags/flag_korea.png" },
      { "ru", "/Resources/Flags/flag_russia.png" },
      { "es", "/Resources/Flags/flag_spain.png" },
      { "zh-cn", "/Resources/Flags/flag_china.png" },
      { "zh-hk", "/Resources/Flags/flag_hong_kong.png" },
      { "pt-br", "/Resources/Flags/flag_brazil.png" },
    };

    public LanguageComboBoxData(string languageCode) {
      this.LanguageCode = languageCode;
      // An unknown code leaves ImageSource null, while a null code makes TryGetValue throw.
      ImageSources.TryGetValue(languageCode, out string imageSource);
      ImageSource = imageSource;
    }

    public string LanguageCode { get; private set; }
    public string DisplayName {
      get {
        // The name is not cached, so later changes to LanguageDatas show up; an unlisted code such
        // as "pl" yields "<missing name for pl> ".
        if (!LocaHelper.LanguageDatas.TryGetValue(this.LanguageCode, out LocaHelper.LanguageData languageData)) {
          // Is there a missing entry in the LanguageDatas?
          return "<missing name for " + this.LanguageCode + "> ";
        }

        return languageData.Name;
      }
    }
    public string ImageSource { get; private set; }
  }
}

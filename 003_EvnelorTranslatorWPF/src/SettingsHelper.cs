using System;
using System.Linq;

namespace Evnelor.Translator.WPF
{
  public static class SettingsHelper
  {
    #region Constants

    //-Settings which store for application local version    
    public const string TRANSLATE_SELECTED_TEXT = "translateSelectedText";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string SHOW_TRANSLITERATION = "showTransliteration";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string SYNC_BOOKMARKS = "syncBookmarks";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string KEEP_FORMATTING = "keepFormatting";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string TRANSLATE_LINKS = "translateLinks";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string TRANSLATE_BY_ENTER = "translateByEnter";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string HIGHLIGHT_TRANSLATE = "highlightTranslate";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string VOICE_SPEED = "voiceSpeed";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string AVAILABLE_LOCALES = "availableLocales";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string SHOW_INTRO = "showIntro";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string SHOW_THANKS_FOR_INSTALL = "showThanksForInstall";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string SHOW_RATE = "showRate";

    /// <summary>
    /// Key for restore application settings
    /// </summary>
    public const string LAST_SHOWN_NEWS_ID = "lastShownNewsId";

    /// <summary>
    /// Path to layout.json file
    /// </summary>
    public static readonly string LAYOUT_PATH;
        #endregion

        /// <summary>
        /// Runs on first use of the class and creates the folder under roaming AppData if needed.
        /// LAYOUT_PATH then becomes the full path, e.g.
        /// ApplicationData\CylaniaTranslator\layout.json.
        /// </summary>
        static SettingsHelper()
        {
            
            LAYOUT_PATH = "layout.json";
            var appFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaniaTranslator");
            if (!System.IO.Directory.Exists(appFolder))
            {
                System.IO.Directory.CreateDirectory(appFolder);
            }
            LAYOUT_PATH = System.IO.Path.Combine(appFolder, LAYOUT_PATH);
        }

        #region Methods

        public static int GetLastShownNewsId()
    {
      // A missing or unparsable value gives 0.
      return GetInt(LAST_SHOWN_NEWS_ID) ?? default(int);
    }

    public static void SetLastShownNewsId(int id)
    {
      SetSetting(LAST_SHOWN_NEWS_ID, id);
    }

    public static bool GetShowIntro()
    {
      // A missing or unparsable value means the intro is shown.
      return GetBool(SHOW_INTRO) ?? true;
    }

    public static void SetShowIntro(bool showIntro)
    {
      SetSetting(SHOW_INTRO, showIntro);
    }

    public static bool ShowThanksForInstall
    {
      get
      {
        return GetBool(SHOW_THANKS_FOR_INSTALL) ?? true;
      }
      set
      {
        SetSetting(SHOW_THANKS_FOR_INSTALL, value);
      }
    }
    public static bool GetShowRate()
    {
      return GetBool(SHOW_RATE) ?? true;
    }

    public static void SetShowRate(bool showRate)
    {
      SetSetting(SHOW_RATE, showRate);
    }

        public static bool GetShowRegistrationOffer()
        {
            return GetBool(ShowRegistrationOfferKey) ?? true;
        }

        public static void SetShowRegistrationOffer(bool value)
        {
            SetSetting(ShowRegistrationOfferKey, value);
        }

        #region Rewrited from baseService

        public static string GetSetting(string key)
    {
      // Lookup order is the user setting if it is defined and not blank, then appSettings in the
      // config file. Returns null if neither has a value.
      var str = IsSettingExists(key) ? Properties.Settings.Default[key]?.ToString() : null;

      if (string.IsNullOrWhiteSpace(str))
      {
        str = System.Configuration.ConfigurationManager.AppSettings[key];
      }

      return str;
    }

    public static void SetSetting(string key, object value)
    {
      try
      {

        // Keys not declared in the settings class are added at runtime as user-scoped properties.
        // Any failure while adding or saving is swallowed.
        if (!IsSettingExists(key))
        {
          Properties.Settings.Default.Add(key, value);
        }
        else
        {
          Properties.Settings.Default[key] = value;
        }

        Properties.Settings.Default.Save();
      }
      catch (Exception)
      {
      }
    }

    private static bool IsSettingExists(string settingName)
    {

      return Properties.Settings.Default.Properties.Cast<System.Configuration.SettingsProperty>().Any(prop => prop.Name == settingName);
    }

    /// <summary>
    /// A null value is ignored, so null never creates a property. The property type comes from the
    /// first value stored, e.g. true makes a bool property.
    /// </summary>
    public static void Add(this System.Configuration.ApplicationSettingsBase settings, string key, object value)
    {
      if (settings == null || string.IsNullOrWhiteSpace(key) || value == null)
      {
        return;
      }

      var sp = new System.Configuration.SettingsProperty(key)
      {
        PropertyType = value.GetType(),
        Provider = settings.Providers["LocalFileSettingsProvider"],
        SerializeAs = System.Configuration.SettingsSerializeAs.Xml
      };
      sp.Attributes.Add(typeof(System.Configuration.UserScopedSettingAttribute), new System.Configuration.UserScopedSettingAttribute());
      settings.Properties.Add(sp);
      // Reload loads any value already saved under the new key before it is overwritten.
      settings.Reload();
      var val1 = settings[key];
      settings[key] = value;
      settings.Save();
    }

    private const string ShowRegistrationOfferKey = "showRegistrationOffer";
        #endregion

        private static bool? GetBool(string key)
    {
      string resultStr = GetSafe(key);

      if (!string.IsNullOrWhiteSpace(resultStr))
      {
        bool b;

        // bool.TryParse accepts "True" or "false" in any case, but not "1" or "0". Those give
        // null, so callers use their defaults.
        if (bool.TryParse(resultStr, out b))
        {
          return b;
        }
      }

      return null;
    }

    private static int? GetInt(string key)
    {
      string resultStr = GetSafe(key);

      if (!string.IsNullOrWhiteSpace(resultStr))
      {
        int n;

        if (int.TryParse(resultStr, out n))
        {
          return n;
        }
      }

      return null;
    }



    /// <summary>
    /// Any exception during lookup becomes null, so the typed getters fall back to their defaults
    /// instead of throwing.
    /// </summary>
    private static string GetSafe(string key)
    {
      string str;

      try
      {
        str = GetSetting(key);
      }
      catch (Exception)
      {
        str = null;
      }

      return str;
    }

    #endregion
  }
}

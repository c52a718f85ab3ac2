/*
 * Copies the user settings into an analytics record before it is sent.
 */
namespace Evnelor.Translator.WPF.Misc
{
    using Translator.Services.Misc;
    using Evnelor.Translator.WPF;

    public static class AnalyticsInfoExtensions
    {
        public static void FillSettingsInfo(this AnalyticsInfo info)
        {
            // Each field is set only when its setting parses, so a missing or malformed value
            // leaves that field as it was; for example, "fast" for voiceSpeed leaves voice_speed
            // untouched.
            int i;
            if (int.TryParse(SettingsHelper.GetSetting("voiceSpeed"), out i))
                info.voice_speed = i;

            bool b;
            if (bool.TryParse(SettingsHelper.GetSetting("showTransliteration"), out b))
                info.transliteration = b;

            if (bool.TryParse(SettingsHelper.GetSetting("translateByEnter"), out b))
                info.use_enter = b;

            if (bool.TryParse(SettingsHelper.GetSetting("highlightTranslate"), out b))
                info.translated_paragraphs = b;

            // Before any language is set, App.Language falls back to the thread's UI culture.
            info.app_language = App.Language.EnglishName;
        }
    }
}

/*
 * Sends the translator's analytics to Amplitude through the AmplitudeSharp client. The constructor
 * initializes the client with the API key and then sends an identify call built from
 * AnalyticsInfo.Instance, so user and device properties go out before any event from this object.
 * Page views and events are tracked through the static AmplitudeService.Instance, with category
 * and action joined into one event name. The ping, limit, error, translate and download methods
 * have empty bodies and send nothing. UpdateIdentity reloads AnalyticsInfo and identifies again,
 * and Dispose releases the client kept from initialization.
 */
using System;
using System.Collections.Generic;
using Evnelor.Translator.Common;
using System.Threading.Tasks;
using Evnelor.Translator.Services.Misc;
using AmplitudeSharp;

namespace Evnelor.Translator.Services
{
    public class AmplitudeAnalyticsService : IBaseAnalyticsService, IDisposable
    {
        /// <summary>
        /// Client returned by Initialize. It is used only by Dispose, while tracking and
        /// identifying go through AmplitudeService.Instance.
        /// </summary>
        private readonly AmplitudeService _analytics=null;
        private const string AmplitudeApiKey = "YOUR_AMPLITUDE_API_KEY";

        public AmplitudeAnalyticsService()
        {
            _analytics = AmplitudeService.Initialize(AmplitudeApiKey);
            // Identify runs right after initialization, so the user properties are sent before the
            // first event tracked by this object.
            Identify();
        }

        public void RecordPageView(string pageName)
        {
            // The page name itself becomes the Amplitude event name, with no properties attached.
            AmplitudeService.Instance.Track(pageName);
        }

        public void RecordPing()
        {
        }

        public void RecordEvent(string category, string action = null)
        {
            AmplitudeService.Instance.Track(MakeEventName(category, action));
        }

        /// <summary>
        /// Sends at most one property. When name is null or whitespace an empty dictionary is
        /// tracked; otherwise name maps to value, which may itself be null. For example ("Menu",
        /// "Open", "item", "settings") tracks "Menu: Open" with {item: settings}.
        /// </summary>
        public void RecordEvent(string category, string action, string name, string value = null)
        {
            Dictionary<string, dynamic> dict = new Dictionary<string, dynamic>();
            if (!String.IsNullOrWhiteSpace(name))
            {
                dict[name] = value;
            }
            AmplitudeService.Instance.Track(MakeEventName(category, action),dict);
        }

        /// <summary>
        /// The dynamic argument is passed through unchanged, so which Track overload receives it is
        /// decided at run time from its actual type.
        /// </summary>
        public void RecordEvent(string category, string action, dynamic paramsDynamic)
        {
            AmplitudeService.Instance.Track(MakeEventName(category, action), paramsDynamic);
        }

        public void RecordEvent(string category, string action, Dictionary<string, dynamic> paramsDict)
        {
            AmplitudeService.Instance.Track(MakeEventName(category, action), paramsDict);
        }

        public void RecordLimit(string name, string sourceCode, string targetCode, string value = "1")
        {
        }

        public void RecordException(Exception exception)
        {
            
        }

        public void RecordWebError(Exception exception, string description)
        {
            
        }

        public void RecordLogicError(string description)
        {
        }

        public void RecordTranslate(string type, string sourceCode, string targetCode, int sourceLength)
        {
            
        }

        public void RecordDownload(Evnelor.Translator.Common.IDownloadItem downloadItem, long range, bool start)
        {
        
        }

        public async Task UpdateIdentity()
        {
            // Reloading must finish before Identify reads AnalyticsInfo.Instance, otherwise the
            // old values would be sent again.
            await AnalyticsInfo.Instance.ReloadInfo();
            Identify();
        }

        public void Dispose()
        {
            _analytics.Dispose();
        }

        /// <summary>
        /// Turns a flag into the "on"/"off" text used for the boolean user properties below.
        /// </summary>
        private static string OnOff(bool value)
        {
            return value ? "on" : "off";
        }

        /// <summary>
        /// Builds the user properties from AnalyticsInfo.Instance and sends them with the device id
        /// in one Identify call. Boolean settings go through OnOff and the other values are added
        /// as read. Location and utm fields are added only when non-empty, so an unknown city is
        /// left out rather than sent as an empty string.
        /// </summary>
        private void Identify()
        {
            var userInfo = AnalyticsInfo.Instance;

            var userPropertyConfiguration = new UserProperties
            {
                UserId = userInfo.analytics_uid,
                AppVersion = userInfo.app_version
            };
            userPropertyConfiguration.ExtraProperties.Add("voice_speed", userInfo.voice_speed);
            userPropertyConfiguration.ExtraProperties.Add("automatic_speak", OnOff(userInfo.automatic_speak));
            userPropertyConfiguration.ExtraProperties.Add("menu_bar", OnOff(userInfo.menu_bar));
            userPropertyConfiguration.ExtraProperties.Add("auto_start", OnOff(userInfo.auto_start));
            userPropertyConfiguration.ExtraProperties.Add("transliteration", OnOff(userInfo.transliteration));
            userPropertyConfiguration.ExtraProperties.Add("use_enter", OnOff(userInfo.use_enter));
            userPropertyConfiguration.ExtraProperties.Add("translated_paragraphs", OnOff(userInfo.translated_paragraphs));
            userPropertyConfiguration.ExtraProperties.Add("interface_alighment", userInfo.interface_alighment);
            // The "F" fixed-point format uses the current culture's default number of decimal
            // digits, so a size of 14 becomes "14.00" where that default is two.
            userPropertyConfiguration.ExtraProperties.Add("font_size", userInfo.font_size.ToString("F"));
            userPropertyConfiguration.ExtraProperties.Add("panel_language_from", OnOff(userInfo.panel_language_from));
            userPropertyConfiguration.ExtraProperties.Add("panel_language_to", OnOff(userInfo.panel_language_to));
            userPropertyConfiguration.ExtraProperties.Add("panel_left", OnOff(userInfo.panel_left));
            userPropertyConfiguration.ExtraProperties.Add("language_to", userInfo.language_to);
            userPropertyConfiguration.ExtraProperties.Add("language_from", userInfo.language_from);
            userPropertyConfiguration.ExtraProperties.Add("system_language", userInfo.system_language);
            userPropertyConfiguration.ExtraProperties.Add("app_language", userInfo.app_language);
            userPropertyConfiguration.ExtraProperties.Add("os_version", userInfo.os_version);
            userPropertyConfiguration.ExtraProperties.Add("platform", userInfo.platform);
            userPropertyConfiguration.ExtraProperties.Add("cylania_id", userInfo.cylania_id);
            userPropertyConfiguration.ExtraProperties.Add("payment_state", userInfo.payment_state);
            userPropertyConfiguration.ExtraProperties.Add("sku", userInfo.sku);
            userPropertyConfiguration.ExtraProperties.Add("is_authorized", userInfo.is_authorized);
            userPropertyConfiguration.ExtraProperties.Add("app_store", userInfo.app_store);
            if (!String.IsNullOrEmpty(userInfo.country)) userPropertyConfiguration.ExtraProperties.Add("country", userInfo.country);
            if (!String.IsNullOrEmpty(userInfo.city)) userPropertyConfiguration.ExtraProperties.Add("city", userInfo.city);
            if (!String.IsNullOrEmpty(userInfo.region)) userPropertyConfiguration.ExtraProperties.Add("region", userInfo.region);
            if (!String.IsNullOrEmpty(userInfo.utm_source)) userPropertyConfiguration.ExtraProperties.Add("utm_source", userInfo.utm_source);
            if (!String.IsNullOrEmpty(userInfo.utm_term)) userPropertyConfiguration.ExtraProperties.Add("utm_term", userInfo.utm_term);
            if (!String.IsNullOrEmpty(userInfo.utm_content)) userPropertyConfiguration.ExtraProperties.Add("utm_content", userInfo.utm_content);
            if (!String.IsNullOrEmpty(userInfo.utm_medium)) userPropertyConfiguration.ExtraProperties.Add("utm_medium", userInfo.utm_medium);
            // A missing email is sent as "-" rather than left out, unlike the location and utm
            // fields above.
            userPropertyConfiguration.ExtraProperties.Add("email", userInfo.email ?? "-");
            // Added only when the licence has an end date, formatted day-month-year with a 24-hour
            // time.
            if (userInfo.licence_end_date.HasValue) userPropertyConfiguration.ExtraProperties.Add("licence_end_date", userInfo.licence_end_date.Value.ToString("dd-MM-yyyy HH:mm:ss"));

            var deviceConfiguration = new DeviceProperties();
            deviceConfiguration.DeviceId = userInfo.device_id;

            AmplitudeService.Instance.Identify(userPropertyConfiguration, deviceConfiguration);
        }

        /// <summary>
        /// Joins category and action with ": ", so ("Http", "Request") gives "Http: Request". Only
        /// a null action leaves the category alone; an empty action gives "Http: ".
        /// </summary>
        private static string MakeEventName(string category, string action)
        {
            if (action!=null) return category + ": " + action;
            else return category;
        }
    }
}

/*
 * Gathers a flat set of snake-case fields describing the device, app build, user and licence,
 * shared through one lazily created instance. The private constructor fills the system fields from
 * the runtime and then calls LoadSettingsInfo, which reads the uid, user, licence and payment
 * state from the settings service found through GSP. ReloadInfo repeats that read on a thread-pool
 * thread. The settings, window, language, location and advertising properties are not set here and
 * keep their defaults until other code assigns them.
 */
using System;
using System.Xml.Serialization;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services.Misc
{
    public sealed class AnalyticsInfo 
    {
        /// <summary>
        /// Private, so Instance is the way to get an object. It runs LoadSettingsInfo
        /// synchronously, so the first read of Instance blocks until the settings calls, including
        /// their .Result waits, finish.
        /// </summary>
        private AnalyticsInfo()
        {
            system_language = CultureInfo.InstalledUICulture.EnglishName;
            os_version = Environment.OSVersion.Version.ToString();
            platform = Environment.OSVersion.Platform.ToString();
            app_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            app_store = "cylania";
            LoadSettingsInfo();
        }

        /// <summary>
        /// Reads the uid, user, licence and payment fields again, e.g. after signing in.
        /// </summary>
        public Task ReloadInfo() => Task.Run(() => LoadSettingsInfo());

        /// <summary>
        /// Does nothing when GSP returns no settings service, so every settings-based field stays
        /// as it was. Fields are overwritten, not reset: when no user is returned, is_authorized
        /// becomes false but cylania_id, device_id, email and licence_end_date keep any earlier
        /// values.
        /// </summary>
        private void LoadSettingsInfo()
        {
            ISettingsService settingsService = GSP.Get<ISettingsService>();

            if (settingsService != null)
            {
                analytics_uid = settingsService.GetAppUuid();
                UserInfo userInfo = settingsService.GetUserInfo();
                is_authorized = userInfo != null;
                if (is_authorized)
                {
                    cylania_id = userInfo.Id;
                    device_id = userInfo.Uid;
                    email = userInfo.Email;
                    if (userInfo.WindowsDesktop.HasValue)
                    {
                        // The WindowsDesktop value is read as Unix seconds and converted to a UTC
                        // time. When it is present it takes precedence over the stored expiration
                        // date.
                        licence_end_date = userInfo.WindowsDesktop.Value.GetUtcTimeFromUnixSeconds();
                    }
                    else
                    {
                        // Waits on the task's Result, so the call runs synchronously on the
                        // calling thread.
                        var expirationDate = GSP.Get<ISettingsService>().GetExpirationDate().Result;
                        // A null date makes the lifted comparison false, and DateTime.MinValue has
                        // year 1. In both cases licence_end_date is left untouched.
                        if (expirationDate?.Year > 2000)
                        {
                            licence_end_date = expirationDate;
                        }
                    }
                }

                // Set whether or not a user is signed in, and it also blocks on the task's result.
                payment_state = settingsService.GetIsPaidVersion().Result ? "paid" : "free";
            }
        }

        #region Singleton
        public static AnalyticsInfo Instance
        {
            get
            {
                // Built outside any lock: the settings calls can reach the server, and its errors
                // go through the aggregator, which may wait for Amplitude being created on another
                // thread that itself waits here. Concurrent first callers may each build one; the
                // first one stored is kept.
                if (instance == null)
                    System.Threading.Interlocked.CompareExchange(ref instance, new AnalyticsInfo(), null);
                // Reads the field again, so every caller gets the stored instance and not a losing
                // one it may have built.
                return instance;
            }
        }
        private static AnalyticsInfo instance = null;
        #endregion

        #region Settings group
        public int voice_speed { get; set; }
        public bool automatic_speak { get; set; }
        public bool menu_bar { get; set; }
        public bool auto_start { get; set; }
        public bool transliteration { get; set; }
        public bool use_enter { get; set; }
        public bool translated_paragraphs { get; set; }
        public string interface_alighment { get; set; }
        public double font_size { get; set; }
        #endregion

        #region Window settings
        public bool panel_language_from { get; set; }
        public bool panel_language_to { get; set; }
        public bool panel_left { get; set; }
        #endregion

        #region Language settings
        public string language_to { get; set; }
        public string language_from { get; set; }
        #endregion

        #region System info
        public string system_language { get; set; }
        public string app_language { get; set; }
        public string app_version { get; set; }
        public string os_version { get; set; }
        public string platform { get; set; }
        #endregion

        #region GPS
        public string country { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        #endregion

        #region Additional
        public string analytics_uid { get; set; }
        public string device_id { get; set; }
        public string payment_state { get; set; }
        public string sku { get; set; }
        #endregion

        #region Advertisement
        public string utm_source { get; set; }
        #endregion

        #region Authorisation
        public bool is_authorized { get; set; }
        #endregion

        #region Advertisement 2
        public string utm_term { get; set; }
        public string utm_content { get; set; }
        public string utm_medium { get; set; }
        #endregion

        #region User info
        public string email { get; set; }
        public long cylania_id { get; set; }
        #endregion

        #region AppStor
        public string app_store { get; set; }
        #endregion

        #region Licence
        /// <summary>
        /// Stays null until a date passes the checks in LoadSettingsInfo.
        /// </summary>
        public DateTime? licence_end_date { get; set; }
        #endregion

    }
}

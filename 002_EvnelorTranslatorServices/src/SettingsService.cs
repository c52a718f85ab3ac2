/*
 * Works out where the client keeps its files, remembers the downloads folder and a few flags in
 * the current user's registry, and decides whether the app is paid up. The constructor makes sure
 * the default Downloads folder and registry value exist, then adds the instance to GSP so other
 * services can find it. The expiration date comes from two sources: user info, which is cached or
 * fetched from the activation service, and stored activation data, which counts only if it matches
 * the current system disk. The later of the two dates wins. The paid, expired and activation
 * checks all compare that date with the current time from _actualTimeHolder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// This service holds information about running client application
    /// </summary>
    public class SettingsService : ISettingsService
    {
        public const string TMP_EXTENSION = ".tmp";
        public const string APP_FOLDER_NAME = "CylaniaTranslator";

        private const string REGISTRY_KEY_PATH = @"Software\Cylania\Translator";
        private const string DOWNLOADS_PATH_KEY = "DownloadsPath";
        private const string ISPAIDVERSION_KEY = "IsPaidVersion";
        private const string EXPIRATIONDATE_KEY = "ExpirationDate";

        /// <summary>
        /// Passed to both holders below and used by GetSystemDiskInfo, so activation data, user
        /// info and the disk check all read the same disk identity.
        /// </summary>
        private readonly DiskInfoProvider _diskInfoProvider;
        private readonly ActivationDataHolder _activationDataHolder;
        private readonly UserInfoHolder _userInfoHolder;
        private readonly ActualTimeHolder _actualTimeHolder;

        /// <summary>
        /// When true, the registry is skipped: the downloads folder is always the default path and
        /// nothing is written at startup.
        /// </summary>
        public static bool IsUWP => PackageInfoProvider.IsRunningAsUwp();
        
        /// <summary>
        /// Static, so listeners can subscribe without holding an instance; arguments are the old
        /// path then the new path.
        /// </summary>
        public static event Action<string, string> DownloadsFolderChanged;
        public static event EventHandler<bool> OnLoginStatusChanged;

        public SettingsService()
        {
            _diskInfoProvider = new DiskInfoProvider();
            _activationDataHolder = new ActivationDataHolder(_diskInfoProvider);
            _userInfoHolder = new UserInfoHolder(_diskInfoProvider);
            _actualTimeHolder = new ActualTimeHolder();

            // Created even when running as UWP, since that case always uses this path.
            string path = Path.Combine(GetCylaniaUserFolder(), "Downloads");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if (!IsUWP && string.IsNullOrEmpty(GetDownloadsFolder()))
            {
                // The default folder is stored only when the key holds no folder, so one set
                // through SetDownloadsFolder is kept; a missing key already gives the default.
                SetRegistryValue(DOWNLOADS_PATH_KEY, path);
            }

            // This runs last, so the instance is only added once the default folder and registry
            // value are in place.
            GSP.Add<ISettingsService>(this);
        }

        public string GetCylaniaUserFolder()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), APP_FOLDER_NAME);
            return path;
        }

        /// <summary>
        /// Starts from the default path and swaps in the registry value only when the key exists;
        /// if the key exists but has no value, the result is an empty string. Errors are logged and
        /// the value reached so far is returned.
        /// </summary>
        public string GetDownloadsFolder()
        {
            string result = string.Empty;
            try
            {
                result = Path.Combine(GetCylaniaUserFolder(), "Downloads");
                if (!IsUWP)
                {
                    using RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                    if (key != null)
                    {
                        result = key.GetValue(DOWNLOADS_PATH_KEY, string.Empty)?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// A path to a folder that does not exist is ignored without a message; listeners are told
        /// only after the new path has been written.
        /// </summary>
        public void SetDownloadsFolder(string downloadsPath)
        {
            try
            {
                var oldValue = GetDownloadsFolder();
                if (Directory.Exists(downloadsPath))
                {
                    SetRegistryValue(DOWNLOADS_PATH_KEY, downloadsPath);
                    DownloadsFolderChanged?.Invoke(oldValue, downloadsPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same pattern as GetModelsFolder: a subfolder of the current downloads folder, created on
        /// demand, or an empty string if anything throws.
        /// </summary>
        public string GetTempFolder()
        {
            try
            {
                var downloadsFolder = GetDownloadsFolder();
                string dir = Path.Combine(downloadsFolder, "Temp");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                return dir;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            return string.Empty;
        }

        public string GetModelsFolder()
        {
            try
            {
                var downloadsFolder = GetDownloadsFolder();
                string dir = Path.Combine(downloadsFolder, "Models");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return dir;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// A lifted comparison with a null date gives false, so having no known expiration means
        /// not paid; exceptions also give false.
        /// </summary>
        public async Task<bool> GetIsPaidVersion()
        {
            try
            {
                DateTime utcTime = _actualTimeHolder.GetActualUtcTime();
                DateTime? expirationDate = await GetExpirationDate();
                Logger.Log?.Info($"GetIsPaidVersion - utcTime:{utcTime} expirationDate:{expirationDate} isPaid:{expirationDate > utcTime}");
                bool result = expirationDate > utcTime;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            return false;
        }

        /// <summary>
        /// Three-state result: null when no date is known or a call fails, true when the date is
        /// strictly before now. A date equal to now counts as neither paid nor expired.
        /// </summary>
        public async Task<bool?> GetIsExpired()
        {
            try
            {
                DateTime? expirationDate = await GetExpirationDate();
                if (expirationDate != null)
                {
                    DateTime utcTime = _actualTimeHolder.GetActualUtcTime();
                    return expirationDate < utcTime;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            return null;
        }

        /// <summary>
        /// Defaults to DateTime.MinValue and not activated, so a failure or missing date yields an
        /// inactive record; it is logged either way.
        /// </summary>
        public async Task<ActivationInfo> GetActivationInfo()
        {
            var activationInfo = new ActivationInfo
            {
                ExpirationDate = DateTime.MinValue
            };

            try
            {
                DateTime utcTime = _actualTimeHolder.GetActualUtcTime();
                activationInfo.ExpirationDate = await GetExpirationDate() ?? DateTime.MinValue;
                activationInfo.IsActivated = activationInfo.ExpirationDate > utcTime;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }

            Logger.Log?.Info($"GetActivationInfo - ExpirationDate:{activationInfo.ExpirationDate} IsActivated:{activationInfo.IsActivated}");

            return activationInfo;
        }

        /// <summary>
        /// User info is fetched from the activation service only when nothing is cached, and it is
        /// cached only when the fetch returned data.
        /// </summary>
        public async Task<DateTime?> GetExpirationDate()
        {
            DateTime? expirationDate = null;
            try
            {
                var activationService = GSP.Get<IActivationService>();
                var userInfo = _userInfoHolder.GetUserInfo();
                if (userInfo == null && activationService != null)
                {
                    var userResponse = await activationService.GetUserInfo();
                    userInfo = userResponse?.Data;
                    if(userInfo != null)
                    {
                        _userInfoHolder.SetUserInfo(userInfo);
                    }
                }

                // Zero or negative seconds are treated as no date, so only a positive Unix
                // timestamp sets the first candidate.
                if (userInfo?.WindowsDesktop != null && userInfo.WindowsDesktop.Value > 0)
                {
                    expirationDate = userInfo.WindowsDesktop.Value.GetUtcTimeFromUnixSeconds();
                    Logger.Log?.Info($"GetExpirationDate - WindowsDesktop: {expirationDate}");
                }

                string systemDiskInfo = GetSystemDiskInfo();
                ActivationData data = _activationDataHolder.GetActivationData();

                if (data != null)
                {
                    // Local activation data counts only if it was saved on this system disk. It
                    // replaces the server date only when that date is null or earlier. For
                    // example, if the server gives a date one month ahead and the local data gives
                    // two months ahead, the two-month date is returned.
                    if (data.DiskInfo == systemDiskInfo)
                    {
                        var fromActivationDateTime = data.ExpiredDateTime;
                        if (expirationDate == null || fromActivationDateTime > expirationDate)
                        {
                            expirationDate = fromActivationDateTime;
                            Logger.Log?.Info($"GetExpirationDate - from ActivationData: {data.ExpiredDateTime}");
                        }
                    }
                    else
                    {
                        // On a disk mismatch the local date is dropped and only the event is
                        // recorded; the user-info date, if any, still stands.
                        RecordChangedDiskInfoEvent(data.DiskInfo, systemDiskInfo, userInfo?.Uid);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged, and whatever date was set before the failure is still
                // returned.
                Logger.Log?.Error($"GetExpirationDate Exception: {e}");
            }

            Logger.Log?.Info($"GetExpirationDate: {expirationDate}");

            return expirationDate;
        }

        private void RecordChangedDiskInfoEvent(string oldDiskInfo, string systemDiskInfo, string uuid)
        {
            // Sent from the thread pool: this runs inside AnalyticsInfo's first build, which may
            // happen while the aggregator is still creating its services, so waiting here can deadlock.
            Task.Run(() => GSP.Get<IAnalyticsService>()?.RecordEvent("Technical Info", "Can't get ExpirationDate", new Dictionary<string, object> {
                { "old_disk_info", oldDiskInfo},
                { "disk_info", systemDiskInfo},
                { "uuid", uuid}
            }));
        }

        public void SetIsPaidVersion(bool value)
        {
            try
            {
                SetRegistryValue(ISPAIDVERSION_KEY, value);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }
        }

        public void SaveActivationData(ActivationData data)
        {
            _activationDataHolder.SaveActivationData(data);
        }

        public void SetStoreExpirationDate(DateTime value)
        {
            try
            {
                // Dates before 1970 are stored as 0 rather than as negative seconds; for example,
                // DateTime.MinValue becomes 0.
                long valueToSet = value.Year >= 1970 ? value.GetUnixSecondsFromTime() : 0;
                SetRegistryValue(EXPIRATIONDATE_KEY, valueToSet);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
            }
        }

        public string GetAppUuid() => _userInfoHolder.GetAppUuid();

        public void SaveLoginToken(string token, UserInfo info)
        {
            _userInfoHolder.SaveLoginToken(token, info);
            // A null, empty or whitespace token reports false (logged out); any other token
            // reports true.
            OnLoginStatusChanged?.Invoke(this, !string.IsNullOrWhiteSpace(token)); 
        }

        public string GetLoginToken() => _userInfoHolder.GetLoginToken();

        public UserInfo GetUserInfo() => _userInfoHolder.GetUserInfo();

        private string GetSystemDiskInfo()
        {
            return _diskInfoProvider.GetSystemDiskInfo();
        }

        /// <summary>
        /// Opens the key for writing, or creates it if it is missing. The value is read back for
        /// the log, and failures are logged instead of thrown, so callers never see registry
        /// errors.
        /// </summary>
        private void SetRegistryValue<T>(string valueName, T value)
        {
            try
            {
                using RegistryKey subKeyRegistry = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (subKeyRegistry != null)
                {
                    subKeyRegistry.SetValue(valueName, value);
                    Logger.Log?.Info($"SettingsService.SetRegistryValue: {valueName} = {subKeyRegistry.GetValue(valueName)}");
                }
                else
                {
                    Logger.Log?.Error($@"SettingsService: Cannot create sub key {REGISTRY_KEY_PATH}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log?.Error(ex.Message, ex);
            }
        }
    }
}

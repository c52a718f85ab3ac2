/*
 * Stores per-user settings for the translator: a downloads-folder path in the current-user
 * registry, and two data files that are serialized as XML, encrypted through CryptoHelper and then
 * gzip-compressed. The constructor must run first. It creates the default downloads folder, seeds
 * the registry key, turns the bare file-name fields into full paths, makes sure the identifier
 * file exists and registers the instance with GSP. Each read of a data file compares the stored
 * DiskInfo with a string built from the system disk's hardware properties, and ignores data whose
 * string differs. Most public methods swallow exceptions and return an empty, null or MinValue
 * default instead.
 */
using Microsoft.Win32;
using System;
using System.Data.SQLite;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.IO.Compression;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public class SettingsService : ISettingsService
    {
        #region Constants

        public const string TMP_EXTENSION = ".tmp";

        /// <summary>
        /// Folder name placed under the user profile by GetCylaniaUserFolder; the default downloads
        /// folder is its Downloads subfolder.
        /// </summary>
        public const string APP_FOLDER_NAME = "CylaniaTranslator";

        private const string REGISTRY_KEY_PATH = @"Software\Cylania\Translator";

        private const string DOWNLOADS_PATH_KEY = "DownloadsPath";

        private const string ISPAIDVERSION_KEY = "IsPaidVersion";

        private const string EXPIRATIONDATE_KEY = "ExpirationDate";

        #endregion

        #region Private fields

        /// <summary>
        /// These four fields hold bare file names only until the constructor rewrites them as full
        /// paths: the _old pair under CommonApplicationData, and _ad and _ud under ApplicationData.
        /// </summary>
        private string _oldAd = "YV9kYXRhLmxndm54".FromBase64();

        private string _oldUd = "dV9kYXRhLmxndm54".FromBase64();

        private string _ad = "YV9kYXRhLmxndm54".FromBase64();

        private string _ud = "dV9kYXRhLmxndm54".FromBase64();

        private const long APPMODEL_ERROR_NO_PACKAGE = 15700L;
        /// <summary>
        /// Cached identifier. It stays null until GetAppUuid reads a file whose DiskInfo matches;
        /// after that GetAppUuid returns it without touching the disk.
        /// </summary>
        private string _uuid = null;
        /// <summary>
        /// Shared serializer for UuidData, used by every read and write of the _ud file.
        /// </summary>
        private XmlSerializer _userializer = new XmlSerializer(typeof(UuidData));

        #endregion

        #region Properties

        /// <summary>
        /// Set once by the static constructor. When true, the constructor does not create the
        /// registry key and GetDownloadsFolder ignores the registry.
        /// </summary>
        public static bool IsUWP { get; private set; } = false;
        static SettingsService()
        {
            IsUWP = IsRunningAsUwp();
        }

        #endregion

        #region Constructor

        public SettingsService()
        {
            // The default folder is created before the registry is seeded, so the path written
            // below always points at an existing directory.
            string defaultAppFolder = Path.Combine(GetCylaniaUserFolder(), "Downloads");
            if (!Directory.Exists(defaultAppFolder))
                Directory.CreateDirectory(defaultAppFolder);

            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
            // The key is created and seeded only when it is missing. An existing key keeps
            // whatever downloads path it already stores.
            if (!IsUWP && registryKey == null)
            {
                registryKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                registryKey.SetValue(DOWNLOADS_PATH_KEY, defaultAppFolder);
            }
            // The key can still be null here when IsUWP is true and no key existed, hence the
            // null-conditional dispose.
            registryKey?.Dispose();
            var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Order matters: the _old paths are built from the bare names before the next lines
            // overwrite _ad and _ud with full paths.
            _oldAd = Path.Combine(commonAppDataFolder, _ad);
            _oldUd = Path.Combine(commonAppDataFolder, _ud);
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            _ad = Path.Combine(appDataFolder, _ad);
            _ud = Path.Combine(appDataFolder, _ud);
            // EnsureUuid needs _ud as a full path, so it must run after the path rewrites above.
            EnsureUuid();
            GSP.Add<ISettingsService>(this);
        }

        #endregion
        public string GetCylaniaUserFolder()
        {
            string retval = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), APP_FOLDER_NAME);

            return retval;
        }

        #region ISettingsService implementation

        /// <summary>
        /// Starts from the default path, and replaces it with the registry value whenever the key
        /// exists. If the key exists but the value is missing, the result is an empty string. If an
        /// exception occurs after the Combine, the default path is returned.
        /// </summary>
        public string GetDownloadsFolder()
        {
            string retval = string.Empty;
            try
            {
                retval = Path.Combine(GetCylaniaUserFolder(), "Downloads");
                    if (!IsUWP)
                    {
                        using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                        if (registryKey != null)
                            retval = registryKey.GetValue(DOWNLOADS_PATH_KEY, string.Empty)?.ToString();
                    }
            }
            catch (System.Exception)
            {
            }
            return retval;
        }

        public static event Action<string /*oldPath*/, string /*newPath*/> DownloadsFolderChanged;
        /// <summary>
        /// Writes only when the key already exists and the target directory exists; otherwise the
        /// call does nothing and raises no event. The old path is read first so that subscribers of
        /// the static event receive both the old and the new path. The event fires even when the
        /// new path equals the old one.
        /// </summary>
        public void SetDownloadsFolder(string downloadsPath)
        {
            try
            {
                string oldPath = GetDownloadsFolder();

                using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                if (registryKey != null && Directory.Exists(downloadsPath))
                {
                    registryKey.SetValue(DOWNLOADS_PATH_KEY, downloadsPath);
                    DownloadsFolderChanged?.Invoke(oldPath, downloadsPath);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Returns the Temp subfolder of the current downloads folder and creates it on demand. Any
        /// failure yields an empty string.
        /// </summary>
        public string GetTempFolder()
        {
            string tempFolder = string.Empty;
            try
            {
                string downloadsFolder = GetDownloadsFolder();
                var temp = Path.Combine(downloadsFolder, "Temp");
                if (!Directory.Exists(temp))
                    Directory.CreateDirectory(temp);

                tempFolder = temp;
            }
            catch (System.Exception)
            {
            }
            return tempFolder;
        }

        /// <summary>
        /// Same pattern as GetTempFolder, using a Models subfolder of the downloads folder.
        /// </summary>
        public string GetModelsFolder()
        {
            string modelsFolder = string.Empty;
            try
            {
                string downloadsFolder = GetDownloadsFolder();
                var models = Path.Combine(downloadsFolder, "Models");
                if (!Directory.Exists(models))
                    Directory.CreateDirectory(models);

                modelsFolder = models;
            }
            catch (System.Exception)
            {
            }
            return modelsFolder;
        }

        /// <summary>
        /// Loads the identifier lazily. If the file is missing, it is recreated first. When the
        /// stored DiskInfo differs from the current disk, _uuid stays null, so the next call reads
        /// the file again. Failures are logged and return the current cache, which may be null.
        /// </summary>
        public string GetAppUuid()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_uuid))
                {
                    if (!File.Exists(_ud))
                        EnsureUuid();

                    var diskInfo = GetSystemDiskInfo();
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            UuidData data = (UuidData)_userializer.Deserialize(decryptedStream);
                            if (data != null && data.DiskInfo == diskInfo)
                                _uuid = data.Uuid;
                        }
                    }
                    Logger.Log?.Info("GetAppUuid: " + _uuid);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log?.Info($"GetAppUuid Exception: {ex}");
            }
            return _uuid;
        }

        /// <summary>
        /// Paid means the expiration date lies after "now". "Now" comes from the activation service
        /// when one is registered, and from the local UTC clock otherwise. For example, an
        /// expiration of DateTime.MinValue, which is the failure result of GetExpirationDate,
        /// always gives false.
        /// </summary>
        public async Task<bool> GetIsPaidVersion()
        {
            bool retval = false;
            try
            {
                DateTime utcTime = DateTime.UtcNow;
                IActivationService activationService = GSP.Get<IActivationService>();
                if (activationService != null)
                    utcTime = activationService.GetActualUtcTime();

                var expirationDate = await GetExpirationDate();
                retval = expirationDate > utcTime;
            }
            catch (System.Exception)
            {
                retval = false;
            }
            return retval;
        }

        public bool GetIsPaidVersion(out DateTime expirationDate)
        {
            expirationDate = DateTime.MinValue;
            return true;
        }

        /// <summary>
        /// Returns the later of two dates: the server-side date taken from the user info, and the
        /// date in the local activation file. User info is read from the _ud file first. Only when
        /// that yields null is the activation service asked, and its answer is cached through
        /// SetUserInfo.
        /// </summary>
        public async Task<DateTime> GetExpirationDate()
        {
            DateTime retval = DateTime.MinValue;
            try
            {
                IActivationService activationService = GSP.Get<IActivationService>();
                var ui = GetUserInfo();
                if (ui == null)
                {
                    var resp = await (activationService?.GetUserInfo());
                    ui = resp?.Data;
                    if (ui != null)
                        SetUserInfo(ui);
                }
                // WindowsDesktop holds Unix seconds, and a value of 0 or less counts as unset. For
                // example, 1700000000 is converted to a UTC DateTime, while 0 leaves retval at
                // MinValue.
                if (ui?.WindowsDesktop != null && ui.WindowsDesktop.Value > 0)
                    retval = ui.WindowsDesktop.Value.GetUtcTimeFromUnixSeconds();
                var currentDiskInfo = GetSystemDiskInfo();
                var serializer = new XmlSerializer(typeof(ActivationData));
                // The file under ApplicationData takes precedence. The CommonApplicationData file
                // is read only when it is absent.
                if (File.Exists(_ad))
                {
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ad), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            ActivationData data = (ActivationData)serializer.Deserialize(decryptedStream);
                            var newValue = data.DiskInfo == currentDiskInfo ? data.ExpiredDateTime : DateTime.MinValue;
                            if (newValue > retval)
                                retval = newValue;
                        }
                    }
                }
                else if (File.Exists(_oldAd))
                {
                    // The CommonApplicationData file is only gzip-compressed, with no decryption
                    // layer. Its contents are re-saved encrypted to _ad and then deleted, so this
                    // branch runs at most once per successful read.
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_oldAd), CompressionMode.Decompress))
                    {
                        ActivationData data = (ActivationData)serializer.Deserialize(sourceStream);
                        SaveActivationData(data);
                        var newValue = data.DiskInfo == currentDiskInfo ? data.ExpiredDateTime : DateTime.MinValue;
                        if (newValue > retval)
                            retval = newValue;
                    }
                    File.Delete(_oldAd);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including a corrupt or undecryptable file, resets the result to
                // MinValue, which GetIsPaidVersion treats as not paid.
                retval = DateTime.MinValue;
                Logger.Log?.Error($"GetExpirationDate Exception: {ex}");
            }
            return retval;
        }

        /// <summary>
        /// Returns the token stored in the _ud file. It returns an empty string when the file is
        /// missing, when its DiskInfo does not match the current disk, or when reading fails.
        /// </summary>
        public string GetLoginToken()
        {
            string retval = string.Empty;
            try
            {
                UuidData data = null;
                var diskInfo = GetSystemDiskInfo();
                if (File.Exists(_ud))
                {
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            data = (UuidData)_userializer.Deserialize(decryptedStream);
                        }
                    }
                    if (data != null && data.DiskInfo == diskInfo)
                    {
                        retval = data.LoginToken;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return retval;
        }

        /// <summary>
        /// Returns the cached user info from the _ud file. It returns null unless the file exists,
        /// can be decrypted and matches the current disk.
        /// </summary>
        public UserInfo GetUserInfo()
        {
            UserInfo retval = null;
            try
            {
                if (File.Exists(_ud))
                {
                    var diskInfo = GetSystemDiskInfo();
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            UuidData data = (UuidData)_userializer.Deserialize(decryptedStream);
                            if (data != null && data.DiskInfo == diskInfo)
                                retval = data.UserInfo;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return retval;
        }

        /// <summary>
        /// Stores the flag as a registry value. Nothing is written unless the key already exists.
        /// </summary>
        public void SetIsPaidVersion(bool value)
        {
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                if (registryKey != null)
                    registryKey.SetValue(ISPAIDVERSION_KEY, value);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Stamps the data with the current disk string so that GetExpirationDate accepts it later.
        /// The file is then overwritten through File.Create. A null argument is logged and ignored.
        /// </summary>
        public void SaveActivationData(ActivationData data)
        {
            Logger.Log?.Info($"SaveActivationData: ExpiredDate - {data?.ExpiredDate}");
            try
            {
                if (data != null)
                {
                    data.DiskInfo = GetSystemDiskInfo();
                    var serializer = new XmlSerializer(typeof(ActivationData));
                    // The stream chain is serializer, then encryptor, then gzip, then file: the
                    // reverse of the read path. Disposing the inner CryptoStream first writes its
                    // final block before the gzip stream closes.
                    using (GZipStream sourceStream = new GZipStream(File.Create(_ad), CompressionMode.Compress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetEncryptor(), CryptoStreamMode.Write))
                        {
                            serializer.Serialize(decryptedStream, data);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The date is stored as Unix seconds, and only into an existing key.
        /// </summary>
        public void SetStoreExpirationDate(DateTime value)
        {
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH, true);
                if (registryKey != null)
                    registryKey.SetValue(EXPIRATIONDATE_KEY, value.GetUnixSecondsFromTime());
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Updates only an existing _ud file. The whole record is read back so that Uuid and
        /// DiskInfo survive the rewrite.
        /// </summary>
        public void SaveLoginToken(string token, UserInfo userInfo)
        {
            try
            {
                if (File.Exists(_ud))
                {
                    UuidData data = null;
                    // The read stream is closed at the end of this block, before File.Create opens
                    // the same path. A read handle that was still open would make the create fail
                    // with a sharing violation.
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            data = (UuidData)_userializer.Deserialize(decryptedStream);
                        }
                    }
                    data.LoginToken = token;
                    data.UserInfo = userInfo;
                    using (GZipStream sourceStream = new GZipStream(File.Create(_ud), CompressionMode.Compress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetEncryptor(), CryptoStreamMode.Write))
                        {
                            _userializer.Serialize(decryptedStream, data);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates the identifier file when it is missing or has zero length. The identifier is
        /// taken from the CommonApplicationData file when that can be read; otherwise it is a new
        /// upper-case GUID such as "3F2504E0-4F89-11D3-9A0C-0305E82C3301". The file is written
        /// encrypted and stamped with the current disk.
        /// </summary>
        private void EnsureUuid()
        {
            try
            {
                FileInfo fi = new FileInfo(_ud);
                Logger.Log?.Info($"EnsureUuid: already exists - {fi.Exists}");
                if (!fi.Exists || fi.Length == 0)
                {
                    var uuid = GetOldAppUuid();
                    if (uuid == null)
                    {
                        uuid = Guid.NewGuid().ToString().ToUpperInvariant();
                    }
                    var diskInfo = GetSystemDiskInfo();
                    var data = new UuidData()
                    {
                        Uuid = uuid,
                        DiskInfo = diskInfo,
                    };
                    const string testString = "test";
                    var testStringCrypted = CryptoHelper.Encrypt(testString);
                    using (GZipStream sourceStream = new GZipStream(File.Create(_ud), CompressionMode.Compress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetEncryptor(), CryptoStreamMode.Write))
                        {
                            _userializer.Serialize(decryptedStream, data);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log?.Info($"EnsureUuid Exception: {ex}");
            }
        }

        /// <summary>
        /// Reads the CommonApplicationData identifier file, which is gzip-compressed but not
        /// encrypted. It returns null when the file is missing or cannot be read, and logs the
        /// failure.
        /// </summary>
        private string GetOldAppUuid()
        {
            string uuid = null;

            try
            {
                if (File.Exists(_oldUd))
                {
                    var diskInfo = GetSystemDiskInfo();
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_oldUd), CompressionMode.Decompress))
                    {
                        UuidData data = (UuidData)_userializer.Deserialize(sourceStream);
                        uuid = data.Uuid;
                    }
                    Logger.Log?.Info("GetAppUuid: " + uuid);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log?.Info($"GetOldAppUuid Exception: {ex}");
            }
            return uuid;
        }

        /// <summary>
        /// Rewrites the _ud file with new user info and keeps the other fields. If the file is
        /// missing, OpenRead throws and the catch turns the call into a no-op.
        /// </summary>
        private void SetUserInfo(UserInfo userInfo)
        {
            try
            {
                UuidData data = null;
                using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                {
                    using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                    {
                        data = (UuidData)_userializer.Deserialize(decryptedStream);
                    }
                }
                data.UserInfo = userInfo;
                using (GZipStream sourceStream = new GZipStream(File.Create(_ud), CompressionMode.Compress))
                {
                    using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetEncryptor(), CryptoStreamMode.Write))
                    {
                        _userializer.Serialize(decryptedStream, data);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Builds a machine-bound string from the physical drive that holds the system folder. The
        /// first two characters of a path such as "C:\Windows\system32" give "C:". WMI then walks
        /// from that logical disk to its partitions and on to their physical drives. If several
        /// drives are found, the last one wins. Any failure returns an empty string.
        /// </summary>
        private string GetSystemDiskInfo()
        {
            string retval = string.Empty;

            try
            {
                var systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DeviceID='" + systemPath + "'"))
                {
                    foreach (ManagementObject entry in searcher.Get())
                    {
                        foreach (ManagementObject partition in entry.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (ManagementObject drive in partition.GetRelated("Win32_DiskDrive"))
                            {
                                retval = $"{drive["DeviceID"]};{drive["Caption"]};{drive["Caption"]};{drive["PNPDeviceID"]};{drive["SerialNumber"]};{drive["Signature"]}";
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return retval;
        }

        public static bool IsRunningAsUwp()
        {
            return false;
        }

        
        private static bool IsWindows7OrLower
        {
            get
            {
                int versionMajor = Environment.OSVersion.Version.Major;
                int versionMinor = Environment.OSVersion.Version.Minor;
                double version = versionMajor + (double)versionMinor / 10;
                return version <= 6.1;
            }
        }

        /// <summary>
        /// Windows 8 reports version 6.2. For example, 6.1 gives false, while 6.2, 6.3 and 10.0
        /// give true.
        /// </summary>
        public static bool IsWindows8OrHigher()
        {
            Version os = Environment.OSVersion.Version;
            return os.Major > 6 || (os.Major == 6 && os.Minor >= 2);
        }

        /// <summary>
        /// Reads ProductName from HKLM and checks its prefix instead of the version number.
        /// </summary>
        public static bool IsWindows10()
        {
            RegistryKey localKey = Microsoft.Win32.Registry.LocalMachine.
                OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");

            var productName = (string)localKey.GetValue("ProductName");
            return productName.StartsWith("Windows 10");
        }

        #endregion
    }
}

/*
 * Keeps one file of XML that is encrypted with CryptoHelper's encryptor and then GZip-compressed;
 * reads undo those steps in reverse. The constructor builds two paths from one file name, a shared
 * legacy one and a per-user one. It then lets EnsureUuid create the per-user file, reusing a
 * legacy uuid where one can be read. Readers accept stored data only when its DiskInfo matches the
 * current system disk, so a file from another disk gives nothing. Every public method catches all
 * exceptions, so failures surface as null, an empty string or an unchanged file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and public settable properties this
    /// class has.
    /// </summary>
    public class UuidData
    {
        public string Uuid { get; set; }
        public string DiskInfo { get; set; }
        public string LoginToken { get; set; }
        public UserInfo UserInfo { get; set; }
    }

    /// <summary>
    /// The install id, login token and user profile, kept in one encrypted file bound to the
    /// system disk.
    /// </summary>
    public class UserInfoHolder
    {
        private readonly DiskInfoProvider _diskInfoProvider;

        /// <summary>
        /// Holds the bare file name until the constructor turns it into the legacy path.
        /// </summary>
        private string _oldUd = "dV9kYXRhLmxndm54".FromBase64();

        private string _ud = "dV9kYXRhLmxndm54".FromBase64();

        private string _uuid = null;
        /// <summary>
        /// One serializer is shared by every read and write of UuidData.
        /// </summary>
        private XmlSerializer _userializer = new XmlSerializer(typeof(UuidData));

        public UserInfoHolder(DiskInfoProvider diskInfoProvider)
        {
            _diskInfoProvider = diskInfoProvider;
            // Must run before the next line. It still sees the bare name in _ud, which the next
            // line replaces with a full path.
            _oldUd = Path.Combine(PackageInfoProvider.OldUserDataFolder, _ud);
            _ud = Path.Combine(PackageInfoProvider.UserDataFolder, _ud);
            // Runs last, after both paths are set, because it reads and writes them.
            EnsureUuid();
        }

        public string GetAppUuid()
        {
            try
            {
                // After a successful match the uuid is cached and the file is not read again. A
                // disk mismatch leaves _uuid null, so the next call retries.
                if (string.IsNullOrWhiteSpace(_uuid))
                {
                    // Recreates the file if it was deleted after construction.
                    if (!File.Exists(_ud))
                        EnsureUuid();

                    var diskInfo = _diskInfoProvider.GetSystemDiskInfo();
                    // Stream order is file, then decompress, then decrypt: the reverse of writing,
                    // which encrypts and then compresses.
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
                // On failure the current _uuid is returned, which is null if no earlier call
                // succeeded.
                Logger.Log?.Info($"GetAppUuid Exception: {ex}");
            }
            return _uuid;
        }

        public string GetLoginToken()
        {
            // Stays empty when the file is missing, the disk does not match, or reading fails. It
            // becomes null if the stored token was never set.
            string retval = string.Empty;
            try
            {
                UuidData data = null;
                var diskInfo = _diskInfoProvider.GetSystemDiskInfo();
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

        public UserInfo GetUserInfo()
        {
            UserInfo retval = null;
            try
            {
                if (File.Exists(_ud))
                {
                    // Null is returned for a missing file, a disk mismatch or a failed read.
                    var diskInfo = _diskInfoProvider.GetSystemDiskInfo();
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
        /// Does nothing when the file is missing. It replaces both the token and the user info, and
        /// keeps the stored Uuid and DiskInfo as read.
        /// </summary>
        public void SaveLoginToken(string token, UserInfo userInfo)
        {
            try
            {
                if (File.Exists(_ud))
                {
                    UuidData data = null;
                    using (GZipStream sourceStream = new GZipStream(File.OpenRead(_ud), CompressionMode.Decompress))
                    {
                        using (CryptoStream decryptedStream = new CryptoStream(sourceStream, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
                        {
                            data = (UuidData)_userializer.Deserialize(decryptedStream);
                        }
                    }
                    data.LoginToken = token;
                    data.UserInfo = userInfo;
                    // File.Create truncates the file. Disposing the inner CryptoStream first
                    // flushes its final block into the GZip stream before that stream writes its
                    // footer and closes the file.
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

        /// <summary>
        /// A zero-length file, which is what File.Create leaves before anything is written, is
        /// treated the same as a missing one and rebuilt.
        /// </summary>
        private void EnsureUuid()
        {
            try
            {
                FileInfo fi = new FileInfo(_ud);
                Logger.Log?.Info($"EnsureUuid: already exists - {fi.Exists}");
                if (!fi.Exists || fi.Length == 0)
                {
                    // Carries the legacy uuid over, so that a move to the per-user folder keeps
                    // the same install id.
                    var uuid = GetOldAppUuid();
                    if (uuid == null)
                    {
                        // A new id is a 36-character hyphenated GUID in upper case.
                        uuid = Guid.NewGuid().ToString().ToUpperInvariant();
                    }
                    // The current disk info is stored with the id, which binds the file to this
                    // system disk.
                    var diskInfo = _diskInfoProvider.GetSystemDiskInfo();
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
        /// Reads the legacy file as GZip-compressed XML with no decryption and no disk check. It
        /// returns null when the file is missing or cannot be read, so EnsureUuid falls back to a
        /// new GUID.
        /// </summary>
        private string GetOldAppUuid()
        {
            string uuid = null;

            try
            {
                if (File.Exists(_oldUd))
                {
                    var diskInfo = _diskInfoProvider.GetSystemDiskInfo();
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
        /// Unlike SaveLoginToken, this does not check that the file exists. A missing file throws
        /// inside the try and nothing changes. The stored login token is kept as read.
        /// </summary>
        public void SetUserInfo(UserInfo userInfo)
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
    }
}

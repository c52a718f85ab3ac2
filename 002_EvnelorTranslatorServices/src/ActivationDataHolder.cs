/*
 * Loads, caches and saves an ActivationData record kept in a file under the user data folder,
 * written as XML through a CryptoHelper cipher and then GZip. GetActivationData reads the file
 * once and keeps the result until a FileWatcher on that path reports a change, which clears the
 * cache. If the current file is missing, a same-named GZip-only file in the old user data folder
 * is read, rewritten in the current format and deleted. Read failures are logged and give null.
 */
using Evnelor.Translator.Common;
using System;
using System.IO;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Evnelor.Translator.Services
{
	public class ActivationDataHolder : IDisposable
	{
		private readonly DiskInfoProvider _diskInfoProvider;

		private FileWatcher _activationDataFileWatcher;

		private ActivationData _activationData;

		private readonly string _oldAd = "YV9kYXRhLmxndm54".FromBase64();

		private readonly string _ad = "YV9kYXRhLmxndm54".FromBase64();

		public ActivationDataHolder(DiskInfoProvider diskInfoProvider)
		{
			_diskInfoProvider = diskInfoProvider;
			// Both fields start as the same bare file name, so _oldAd must be built before _ad is
			// turned into a full path on the next line.
			_oldAd = Path.Combine(PackageInfoProvider.OldUserDataFolder, _ad);
			_ad = Path.Combine(PackageInfoProvider.UserDataFolder, _ad);

			InitializeActivationDataFileWatcher(_ad);
		}

		public ActivationData GetActivationData()
		{
			// A null result is not cached, so a missing or unreadable file is retried on every
			// call.
			return _activationData ?? (_activationData = GetActivationDataInternal());
		}

		private ActivationData GetActivationDataInternal()
		{
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ActivationData));
				if (File.Exists(_ad))
				{
					// Reading undoes the save order: the file is decompressed first, then
					// decrypted, then parsed as XML.
					using (GZipStream st = new GZipStream(File.OpenRead(_ad), CompressionMode.Decompress))
					{
						using (CryptoStream st2 = new CryptoStream(st, CryptoHelper.GetDecryptor(), CryptoStreamMode.Read))
						{
							return (ActivationData)serializer.Deserialize(st2);
						}
					}
				}
				Logger.Log?.Warn($"ActivationDataHolder.GetActivationDataInternal - File {_ad} not found");

				if (File.Exists(_oldAd))
				{
					ActivationData result;
					// The old-format file has no cipher layer, only GZip.
					using (GZipStream st = new GZipStream(File.OpenRead(_oldAd), CompressionMode.Decompress))
					{
						result = (ActivationData)serializer.Deserialize(st);
						SaveActivationData(result);
					}
					// Deleting the old file after rewriting it means the migration runs only once.
					File.Delete(_oldAd);
					return result;
				}
				Logger.Log?.Warn($"ActivationDataHolder.GetActivationDataInternal - File {_oldAd} not found.");
			}
			catch (Exception ex)
			{
				Exception ex2 = ex;
				Logger.Log?.Error($"ActivationDataHolder.GetExpirationDate Exception: {ex2}");
			}
			return null;
		}

		public void SaveActivationData(ActivationData data)
		{
			Logger.Log?.Info($"SaveActivationData: ExpiredDate - {data?.ExpiredDate}");

			try
			{
				// The cache is set even for null, which clears it without touching the file.
				_activationData = data;
				if (data != null)
				{
					// DiskInfo on the caller's object is replaced with the current system disk
					// info before each write.
					data.DiskInfo = _diskInfoProvider.GetSystemDiskInfo();
					XmlSerializer serializer = new XmlSerializer(typeof(ActivationData));
					using (GZipStream st = new GZipStream(File.Create(_ad), CompressionMode.Compress))
					{
						using (CryptoStream st2 = new CryptoStream(st, CryptoHelper.GetEncryptor(), CryptoStreamMode.Write))
						{
							serializer.Serialize(st2, data);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Exception ex2 = ex;
				Logger.Log?.Warn(ex2.Message, ex2);
			}
		}

		private void InitializeActivationDataFileWatcher(string activationDataFileName)
		{
			_activationDataFileWatcher = new FileWatcher(activationDataFileName);
			_activationDataFileWatcher.FileChanged += OnActivationDataFileChanged;
		}

		private void OnActivationDataFileChanged(object sender, EventArgs e)
		{
			// The next GetActivationData call will reread the file.
			_activationData = null;
		}

		public void Dispose()
		{
			_activationDataFileWatcher.FileChanged -= OnActivationDataFileChanged;
			_activationDataFileWatcher.Dispose();
		}
	}
}

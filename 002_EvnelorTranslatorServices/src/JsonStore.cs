using System;
using System.IO;
using System.Web.Script.Serialization;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// JSON files of the storage and counting services, in the Storage folder of the user folder.
    /// Read and write failures come out as StorageException.
    /// </summary>
    internal static class JsonStore
    {
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private static string GetPath(string fileName) =>
            Path.Combine(GSP.Get<ISettingsService>().GetCylaniaUserFolder(), "Storage", fileName);

        /// <summary>
        /// A missing or empty file gives a new T.
        /// </summary>
        public static T Read<T>(string fileName) where T : new()
        {
            var path = GetPath(fileName);
            try
            {
                return File.Exists(path) ? _serializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
            }
            catch (Exception e)
            {
                throw new StorageException($"Cannot read {path}: {e.Message}", e);
            }
        }

        public static void Write(string fileName, object data)
        {
            var path = GetPath(fileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, _serializer.Serialize(data));
            }
            catch (Exception e)
            {
                throw new StorageException($"Cannot write {path}: {e.Message}", e);
            }
        }
    }
}

/*
 * Builds AES objects that all use one fixed key and IV, derived at type load by hashing constant
 * strings. SHA-256 gives 32 bytes, an AES-256 key, and MD5 gives 16 bytes, one AES block. Data
 * from GetEncryptor therefore reads back only with GetDecryptor or the same pair.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Request ids and the one symmetric transform the program's local files are written with.
    /// </summary>
    public static class CryptoHelper
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("YOUR_LOCAL_FILES_KEY"));
        private static readonly byte[] IV = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("YOUR_LOCAL_FILES_IV"));

        /// <summary>
        /// 32 hex digits, no hyphens.
        /// </summary>
        public static string GenerateKey() => Guid.NewGuid().ToString("N");

        public static ICryptoTransform GetEncryptor() => CreateAes().CreateEncryptor();

        public static ICryptoTransform GetDecryptor() => CreateAes().CreateDecryptor();

        public static string Encrypt(string text) => Convert.ToBase64String(text.EncryptStringToBytes_Aes());

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }
    }
}

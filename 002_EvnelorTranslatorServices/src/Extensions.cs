/*
 * Helpers for Base64 text, Unix time, AES encryption with CryptoHelper's shared transform, and
 * display names of ModelType values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    public static class Extensions
    {
        /// <summary>
        /// Throws FormatException for text that isn't Base64 and ArgumentNullException for null.
        /// </summary>
        public static string FromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        public static string ToBase64(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Example: "hello world" gives "Hello world".
        /// </summary>
        public static string ToUpperFirstLetter(this string value) =>
            string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);

        /// <summary>
        /// The server names a package type with a platform suffix, e.g. "opennmt-desktop" gives
        /// "opennmt", a ModelType name.
        /// </summary>
        public static string SimplifyDownloadTypeName(this string value) => value?.Split('-')[0];

        /// <summary>
        /// The time must already be UTC. SpecifyKind relabels without converting, so a local time
        /// shifts by the zone offset; ActivationData.ExpiredDateTime works the same way.
        /// </summary>
        public static long GetUnixSecondsFromTime(this DateTime time) =>
            new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToUnixTimeSeconds();

        public static DateTime GetUtcTimeFromUnixSeconds(this long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

        public static DateTime GetUtcTimeFromUnixMilliseconds(this long milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;

        public static byte[] EncryptStringToBytes_Aes(this string plainText)
        {
            using (var encryptor = CryptoHelper.GetEncryptor())
            using (var stream = new MemoryStream())
            {
                // The CryptoStream is disposed before ToArray because disposing it writes the
                // final padded block. Reading the stream inside this block would lose the last
                // bytes.
                using (var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    cryptoStream.Write(bytes, 0, bytes.Length);
                }
                return stream.ToArray();
            }
        }

        public static string ToDescription(this ModelType type)
        {
            // For a value with several names, Enum.ToString returns one of them. The aliases carry
            // the same description, so the result does not depend on which name is returned.
            var field = typeof(ModelType).GetField(type.ToString());
            var attributes = (DescriptionAttribute[])field?.GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Falls back to the name when no Description is found. For an undefined value such as
            // 7, GetField gives null and the result is "7".
            return attributes?.Length > 0 ? attributes[0].Description : type.ToString();
        }

        /// <summary>
        /// Key of the localized type name, e.g. "ModelType_translate".
        /// </summary>
        public static string GetResourceKey(this ModelType type) => "ModelType_" + type;
    }
}

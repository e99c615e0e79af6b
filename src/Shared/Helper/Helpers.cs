using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Helper
{
    /// <summary>
    /// Output is base64 of the 16-byte IV followed by the ciphertext. A fresh IV per call means the
    /// same text encrypts differently each time.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// The key is unusable until SetKey runs. Changing the passphrase makes earlier ciphertext
        /// undecryptable.
        /// </summary>
        private static byte[] Key = [];

        /// Derives the key from the passphrase in the settings (AppSettings:EncryptionKey); Program calls it at start.
        public static void SetKey(string passphrase) => Key = SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));

        public static string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string text)
        {
            var bytes = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Key;
            // The first 16 bytes are the IV. The rest is the ciphertext.
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }

    public static class DateFormatter
    {
        public static string Get(string? dateFormat, string? timeFormat) =>
            string.IsNullOrEmpty(dateFormat) ? GetDefault() : $"{dateFormat} {timeFormat}".Trim();

        public static string GetDefault() => "MM/dd/yyyy hh:mm tt";

        public static string Format(DateTime utc, string? timezone, string? format) =>
            TimeZoneConverter.ConvertFromUTC(utc, timezone).ToString(string.IsNullOrEmpty(format) ? GetDefault() : format, CultureInfo.InvariantCulture);
    }

    public static class TimeZoneConverter
    {
        private static TimeZoneInfo Find(string? timezone) =>
            string.IsNullOrEmpty(timezone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timezone);

        public static DateTime ConvertToUTC(DateTime date, string? timezone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), Find(timezone));

        public static DateTime ConvertFromUTC(DateTime date, string? timezone) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), Find(timezone));
    }

    public static class GeneralHelper
    {
        public static string ToSentenceCase(string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text[1..].ToLower();
    }

    public static class ImageHelper
    {
        public static string Avatar(string? name) => $"https://ui-avatars.com/api/?background=random&name={name}";
    }
}

using System.Security.Cryptography;
using System.Text;

namespace CECommon
{
    /// <summary>
    /// Symmetric encryption of passwords and connection strings in the settings file: AES-256 with
    /// a random IV in front of the cipher text, written as base64.
    /// </summary>
    public static class PasswordEncryptor
    {
        /// <summary>Derives the 256-bit key from a pass phrase.</summary>
        public static byte[] GenerateAPassKey(string passPhrase)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(passPhrase ?? ""));
        }

        public static string Encrypt(string plainText, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? ""), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        /// <summary>Text that cannot be decrypted with the key gives "" unless throwOnError.</summary>
        public static string Decrypt(string cipherText, byte[] key, bool throwOnError)
        {
            try
            {
                var data = Convert.FromBase64String(cipherText);
                using var aes = Aes.Create();
                aes.Key = key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
            catch (Exception) when (!throwOnError)
            {
                return "";
            }
        }

        /// <summary>Settings secrets (PassWord, ...Secret) are stored encrypted in the settings file.</summary>
        public static bool IsSecret(string name) => name == "PassWord" || name.EndsWith("Secret");

        public static string EncryptSetting(string text) => text.Length > 0 ? Encrypt(text, SettingsKey) : text;

        public static string DecryptSetting(string text) => text.Length > 0 ? Decrypt(text, SettingsKey, false) : text;

        private static byte[] SettingsKey => GenerateAPassKey("PASSKEY_PLACEHOLDER");
    }
}

/*
 * Offers two separate string encryption schemes. RSAEncryptString and RSADecryptString use a
 * 1024-bit RSA key supplied as XML: they split the UTF-32 text into chunks small enough for OAEP
 * padding and join the results as fixed-length Base64 blocks. Encrypt and Decrypt use Rijndael in
 * CBC mode with a 256-bit key derived by Rfc2898DeriveBytes from the private fields. Text only
 * round-trips through the matching pair with the same field values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CEImport
{
    internal sealed class RSAEncryptor
    {
        #region Private Consts

        /// <summary>
        /// Password, salt and IV shared by Encrypt and Decrypt; changing any of them makes text
        /// encrypted earlier undecryptable.
        /// </summary>
        private readonly string PasswordHash = "<password-hash>";
        private readonly string SaltKey = "<salt-key-value>";
        /// <summary>
        /// Must encode to exactly 16 ASCII bytes, because Rijndael's default 128-bit block needs a
        /// 16-byte IV.
        /// </summary>
        private readonly string VIKey = "<iv-16-chars-00>";

        #endregion

        #region Internal Methods
        internal string RSAEncryptString(string inputString, string xmlString)
        {
            int bufferSize = 1024;
            using (var rsaCryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider(bufferSize))
            {
                rsaCryptoServiceProvider.FromXmlString(xmlString);
                // 128 bytes, the modulus size, which is also the length of every encrypted block.
                int rsaPasswordSize = bufferSize / 8;
                var bytes = System.Text.Encoding.UTF32.GetBytes(inputString);
                // OAEP with SHA-1 adds 42 bytes of overhead (2×20+2), so each chunk carries at
                // most 86 plaintext bytes.
                int maxLength = rsaPasswordSize - 42;
                int totalLength = bytes.Length;
                int iterations = totalLength / maxLength;

                var stringBuilder = new System.Text.StringBuilder();
                // Runs iterations+1 passes. For example, a 100-character string is 400 UTF-32
                // bytes and 400/86 = 4, so it yields four 86-byte chunks and a final 56-byte one.
                // When the length divides evenly, the last pass copies zero bytes.
                for (int i = 0; i <= iterations; i++)
                {
                    byte[] tempBytes = new byte[(totalLength - maxLength * i > maxLength) ? maxLength : totalLength - maxLength * i];
                    System.Buffer.BlockCopy(bytes, maxLength * i, tempBytes, 0, tempBytes.Length);
                    byte[] encryptedBytes = rsaCryptoServiceProvider.Encrypt(tempBytes, true);
                    // Each 128-byte block becomes exactly 172 Base64 characters, which
                    // RSADecryptString relies on to split the string without separators.
                    stringBuilder.Append(Convert.ToBase64String(encryptedBytes));
                }
                return stringBuilder.ToString();
            }
        }

        internal string RSADecryptString(string inputString, string xmlString)
        {
            int bufferSize = 1024;
            using (var rsaCryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider(bufferSize))
            {
                rsaCryptoServiceProvider.FromXmlString(xmlString);
                // Base64 length of one 128-byte block: 128 % 3 is 2, so (128/3)*4 + 4 = 42*4 + 4 =
                // 172.
                int base64BlockSize = ((bufferSize / 8) % 3 != 0) ?
                  (((bufferSize / 8) / 3) * 4) + 4 : ((bufferSize / 8) / 3) * 4;
                // Characters past the last full 172-character block are ignored.
                int iterations = inputString.Length / base64BlockSize;
                var arrayList = new System.Collections.ArrayList();
                for (int i = 0; i < iterations; i++)
                {
                    byte[] encryptedBytes = Convert.FromBase64String(
                         inputString.Substring(base64BlockSize * i, base64BlockSize));
                    arrayList.AddRange(rsaCryptoServiceProvider.Decrypt(encryptedBytes, true));
                }
                // Decrypted chunks are joined in order and decoded as UTF-32, matching the
                // encoding used when encrypting.
                return System.Text.Encoding.UTF32.GetString(arrayList.ToArray(Type.GetType("System.Byte")) as byte[]);
            }
        }

        internal string Encrypt(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            var rgb = new Rfc2898DeriveBytes(PasswordHash, System.Text.Encoding.ASCII.GetBytes(SaltKey));
            // 32 bytes gives a 256-bit key, and the derivation is deterministic, so Decrypt
            // obtains the same key.
            var key = rgb.GetBytes(32);
            // Zero padding fills the last 16-byte block with zero bytes; for example, 5 UTF-8
            // bytes encrypt to 16 bytes and 24 Base64 characters.
            var rm = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };
            var encryptor = rm.CreateEncryptor(key, Encoding.ASCII.GetBytes(VIKey));
            using var memoryStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Writes the final padded block, which would otherwise be missing from memoryStream.
            cryptoStream.FlushFinalBlock();
            var cipherBytes = memoryStream.ToArray();
            cryptoStream.Close();
            memoryStream.Close();
            return Convert.ToBase64String(cipherBytes);
        }

        internal string  Decrypt(string encryptedText)
        {
            var encryptedTextBytes = Convert.FromBase64String(encryptedText);
            var rgb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));
            var key = rgb.GetBytes(32);
            // No padding is removed here; the zero bytes added by Encrypt decrypt as plaintext and
            // are trimmed below.
            var rm = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None
            };
            var decryptor = rm.CreateDecryptor(key, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(encryptedTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            var plainTextBytes = new byte[encryptedTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            // Trailing NUL characters are stripped, including any that belonged to the original
            // text.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
        #endregion
    }

}

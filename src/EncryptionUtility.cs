/*
 * Encrypts and decrypts strings with AES in CBC mode and PKCS7 padding, and exchanges ciphertext
 * as Base64 text. Both methods build the key and IV the same way on every call, so text encrypted
 * by one decrypts with the other only while WEBCLUB_QR_KEY holds the same value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WebClub.QRLib
{
    public class EncryptionUtility
    {
        /// <summary>
        /// Read on each access, so a changed variable applies from the next call. Length is counted
        /// in UTF-8 bytes, and Aes rejects keys that are not 16, 24 or 32 bytes.
        /// </summary>
        private static string EncryptionKey => Environment.GetEnvironmentVariable("WEBCLUB_QR_KEY") ?? "YOUR_32_CHARACTER_ENCRYPTION_KEY"; // Must be 32 chars for AES-256
        private static readonly string EncryptionIV = "YOUR_16_CHAR_IV_"; // Must be 16 chars for AES

        public static string EncryptString(string plainText)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(EncryptionKey);
            byte[] iv = System.Text.Encoding.UTF8.GetBytes(EncryptionIV);

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    // Both streams must be disposed before the buffer is read, because disposal
                    // writes the final padded block; reading earlier would return truncated
                    // ciphertext.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            // Non-Base64 input throws FormatException here; a wrong key or altered bytes usually
            // fail later, at padding removal.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            byte[] key = System.Text.Encoding.UTF8.GetBytes(EncryptionKey);
            byte[] iv = System.Text.Encoding.UTF8.GetBytes(EncryptionIV);

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var msDecrypt = new MemoryStream(cipherBytes))
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace UnlockLib
{
    /// <summary>
    /// Encryption of the saved credentials with a key text (the machine id): AES-GCM with a key
    /// derived from the text, so a file only opens with the key it was written with.
    /// </summary>
    public static class CryptoHelpers
    {
        private const int SALT_SIZE = 16;
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;
        private const int KEY_SIZE = 32;
        private const int KEY_ITERATIONS = 10000;

        /// <summary>
        /// Encrypts the text; the result is Base64 of salt, nonce, tag and cipher text.
        /// </summary>
        public static string EncryptString(string plainText, string key)
        {
            if (plainText == null)
                throw new ArgumentNullException(nameof(plainText));
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("An encryption key is needed.", nameof(key));

            var salt = RandomNumberGenerator.GetBytes(SALT_SIZE);
            var nonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);
            var plain = Encoding.UTF8.GetBytes(plainText);
            var cipher = new byte[plain.Length];
            var tag = new byte[TAG_SIZE];
            using (var aes = new AesGcm(deriveKey(key, salt), TAG_SIZE))
                aes.Encrypt(nonce, plain, cipher, tag);

            var result = new byte[SALT_SIZE + NONCE_SIZE + TAG_SIZE + cipher.Length];
            salt.CopyTo(result, 0);
            nonce.CopyTo(result, SALT_SIZE);
            tag.CopyTo(result, SALT_SIZE + NONCE_SIZE);
            cipher.CopyTo(result, SALT_SIZE + NONCE_SIZE + TAG_SIZE);
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Decrypts what EncryptString gave. Returns null when the text does not open with this key
        /// (another machine's file) or has been altered.
        /// </summary>
        public static string StringDecrypt(string cipherText, string key)
        {
            if (string.IsNullOrWhiteSpace(cipherText) || string.IsNullOrEmpty(key))
                return null;

            byte[] data;
            try
            {
                data = Convert.FromBase64String(cipherText.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
            if (data.Length < SALT_SIZE + NONCE_SIZE + TAG_SIZE)
                return null;

            var salt = data.AsSpan(0, SALT_SIZE).ToArray();
            var nonce = data.AsSpan(SALT_SIZE, NONCE_SIZE);
            var tag = data.AsSpan(SALT_SIZE + NONCE_SIZE, TAG_SIZE);
            var cipher = data.AsSpan(SALT_SIZE + NONCE_SIZE + TAG_SIZE);
            var plain = new byte[cipher.Length];
            try
            {
                using (var aes = new AesGcm(deriveKey(key, salt), TAG_SIZE))
                    aes.Decrypt(nonce, cipher, tag, plain);
            }
            catch (CryptographicException)
            {
                return null;
            }
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] deriveKey(string key, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(key, salt, KEY_ITERATIONS, HashAlgorithmName.SHA256, KEY_SIZE);
        }
    }
}

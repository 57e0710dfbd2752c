using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalteVel.Common
{
    public static class Encryption
    {
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(string base64EncodedData)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedData));
        }

        /// <summary>
        /// The SHA-256 hash of the UTF-8 text as lower-case hex, the form the site compares.
        /// </summary>
        public static string Sha256Encrypt(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var builder = new StringBuilder();
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// AES with a key derived from sharedSecret and a random salt; the result holds the salt,
        /// the IV and the cipher text, Base64 encoded.
        /// </summary>
        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            using (var aes = CreateAes(sharedSecret, salt))
            using (var output = new MemoryStream())
            {
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Reverses EncryptStringAES; an empty setting gives an empty string.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            var data = Convert.FromBase64String(cipherText);
            var salt = new byte[16];
            Array.Copy(data, salt, salt.Length);

            using (var aes = CreateAes(sharedSecret, salt))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, salt.Length, iv, 0, iv.Length);
                aes.IV = iv;
                var offset = salt.Length + iv.Length;
                using (var input = new MemoryStream(data, offset, data.Length - offset))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static Aes CreateAes(string sharedSecret, byte[] salt)
        {
            var aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(sharedSecret, salt, 10000))
            {
                aes.Key = key.GetBytes(aes.KeySize / 8);
            }
            return aes;
        }
    }
}

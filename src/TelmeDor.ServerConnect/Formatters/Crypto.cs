using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System;
using System.Linq;

namespace TelmeDor.ServerConnect.Formatters
{

    public static class Crypto
    {

        #region General formatter functions

        /// <summary>
        /// Create a UUID
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>UUID</returns>
        public static JToken RandomUUID(JToken value)
        {
            return new JValue(Guid.NewGuid());
        }

        /// <summary>
        /// Hash a value with MD5
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Hashed value</returns>
        public static JToken Md5(JToken value)
        {
            return Md5(value, new JValue(""));
        }

        /// <summary>
        /// Hash a value with salt with MD5
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="salt">Salt</param>
        /// <returns>Hashed value</returns>
        public static JToken Md5(JToken value, JToken salt)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes((string)value + (string)salt));
            return new JValue(BytesToString(hash));
        }

        /// <summary>
        /// Hash a value with SHA1
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha1(JToken value)
        {
            return Sha1(value, new JValue(""));
        }

        /// <summary>
        /// Hash a value with With salt with SHA1
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="salt">Salt</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha1(JToken value, JToken salt)
        {
            var sha1 = new SHA1Managed();
            byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes((string)value + (string)salt));
            return new JValue(BytesToString(hash));
        }

        /// <summary>
        /// Hash a value with SHA256
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha256(JToken value)
        {
            return Sha256(value, new JValue(""));
        }

        /// <summary>
        /// Hash a value with With salt with SHA256
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="salt">Salt</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha256(JToken value, JToken salt)
        {
            var sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes((string)value + (string)salt));
            return new JValue(BytesToString(hash));
        }

        /// <summary>
        /// Hash a value with SHA512
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha512(JToken value)
        {
            return Sha512(value, new JValue(""));
        }

        /// <summary>
        /// Hash a value with With salt with SHA512
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="salt">Salt</param>
        /// <returns>Hashed value</returns>
        public static JToken Sha512(JToken value, JToken salt)
        {
            var sha512 = new SHA512Managed();
            byte[] hash = sha512.ComputeHash(Encoding.UTF8.GetBytes((string)value + (string)salt));
            return new JValue(BytesToString(hash));
        }

        /// <summary>
        /// Convert a value from String to Base64
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Converted value</returns>
        public static JToken EncodeBase64(JToken value)
        {
            return new JValue(Convert.ToBase64String(Encoding.UTF8.GetBytes((string)value)));
        }

        /// <summary>
        /// Convert a value from Base64 to String
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Converted value</returns>
        public static JToken DecodeBase64(JToken value)
        {
            return new JValue(Encoding.UTF8.GetString(Convert.FromBase64String((string)value)));
        }

        /// <summary>
        /// Convert a value from String to Base64 for URL
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Converted value</returns>
        public static JToken EncodeBase64Url(JToken value)
        {
            return new JValue(Convert.ToBase64String(Encoding.UTF8.GetBytes((string)value)).Replace("=", "").Replace("+", "-").Replace("/", "_"));
        }

        /// <summary>
        /// Convert a value from Base64 to String from URL
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <returns>Converted value</returns>
        public static JToken DecodeBase64Url(JToken value)
        {
            string base64 = ((string)value).Replace("-", "+").Replace("_", "/");
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return new JValue(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// Encrypt a value using Rijndael
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="password">Password</param>
        /// <returns>Encrypted value</returns>
        public static JToken Encrypt(JToken value, JToken password)
        {
            byte[] encrypted = null;
            using (var rijndaelManaged = new RijndaelManaged
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.CBC
            })
            using (var sha256 = new SHA256Managed())
            {
                rijndaelManaged.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes((string)password));
                rijndaelManaged.GenerateIV();
                encrypted = rijndaelManaged.IV;
                ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    using (var streamWriter = new StreamWriter(cryptoStream, Encoding.UTF8))
                    {
                        streamWriter.Write((string)value);
                    }
                    encrypted = encrypted.Concat(memoryStream.ToArray()).ToArray();
                }
            }
            return new JValue(Convert.ToBase64String(encrypted));
        }

        /// <summary>
        /// Decrypt a value using Rijndael
        /// </summary>
        /// <param name="value">Parameter value</param>
        /// <param name="password">Password</param>
        /// <returns>Decrypted value</returns>
        public static JToken Decrypt(JToken value, JToken password)
        {
            byte[] encrypted = Convert.FromBase64String((string)value);
            string decrypted = null;
            using (var rijndaelManaged = new RijndaelManaged
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.CBC
            })
            using (var sha256 = new SHA256Managed())
            {
                rijndaelManaged.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes((string)password));
                rijndaelManaged.IV = encrypted.Take(16).ToArray();
                ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);
                using (var memoryStream = new MemoryStream(encrypted.Skip(16).ToArray()))
                using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                using (var streamReader = new StreamReader(cryptoStream, Encoding.UTF8))
                {
                    decrypted = streamReader.ReadToEnd();
                }
            }
            return new JValue(decrypted.TrimEnd('\0'));
        }

        #endregion

        #region Utilities

        private static string BytesToString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        #endregion

    }

}

using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Linq;

namespace TelmeDor.ServerConnect.Security
{
    public class Crypto
    {
        public static byte[] Sha256(string str)
        {
            SHA256Managed sha = new SHA256Managed();
            return sha.ComputeHash(Encoding.UTF8.GetBytes(str));
        }

        public static byte[] GenerateIV()
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.GenerateIV();
            return aes.IV;
        }

        public static byte[] Encrypt(string str, byte[] key)
        {
            byte[] encrypted;
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.Padding = PaddingMode.Zeros;
                aes.Mode = CipherMode.CBC;
                aes.Key = key;
                aes.GenerateIV();
                encrypted = aes.IV;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Create crypto stream using the CryptoStream class. This class is the key to encryption
                    // and encrypts and decrypts data from any given stream. In this case, we will pass a memory stream
                    // to encrypt
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Create StreamWriter and write data to a stream
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt, Encoding.UTF8))
                            swEncrypt.Write(str);

                        encrypted = encrypted.Concat(msEncrypt.ToArray()).ToArray();
                    }
                }
            }
            return encrypted;
        }

        public static string Decrypt(byte[] encrypted, byte[] key)
        {
            string str = null;
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.Padding = PaddingMode.Zeros;
                aes.Mode = CipherMode.CBC;
                aes.Key = key;
                aes.IV = encrypted.Take(16).ToArray();
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream msDecrypt = new MemoryStream(encrypted.Skip(16).ToArray()))
                {
                    // Create crypto stream
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // Read decrypted bytes from the crypto stream
                        // by creating a StreamReader
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8))
                        {
                            // Read crypto stream, without the zeros that pad its last block
                            str = srDecrypt.ReadToEnd().TrimEnd('\0');
                        }
                    }
                }
            }
            return str;
        }
    }
}

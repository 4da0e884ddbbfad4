// Stand-in for the platform's component encryption (BrariVan.Utility.Encryption). The key is the
// hex "value" of the "componentKey" parameter in the configuration's "Encryption" section.
// DecryptData takes base64(IV || AES-256-CBC ciphertext with PKCS#7 padding), so that standard
// tools can make it (see README.md); a component's password is base64(HMAC-SHA256(key, name)).
using System;
using System.Security.Cryptography;
using System.Text;
using BrariVan.Core.Configuration;

namespace BrariVan.Utility.Encryption
{
    public static class ComponentEncryption
    {
        private const int IvLength = 16;

        public static string DecryptData(string data)
        {
            byte[] bytes = Convert.FromBase64String(data);
            byte[] iv = new byte[IvLength];
            Array.Copy(bytes, iv, IvLength);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, IvLength, bytes.Length - IvLength));
            }
        }

        public static string CreateComponentPassword(string componentName)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(componentName)));
            }
        }

        private static byte[] Key
        {
            get
            {
                string hex;
                using (BrariVan.Core.Configuration.Configuration configuration = ConfigurationFactory.GetInstance())
                {
                    hex = configuration.GetSection("Encryption").GetParameter("componentKey").GetAttribute("value").Value;
                }
                byte[] key = new byte[hex.Length / 2];
                for (int i = 0; i < key.Length; i++)
                {
                    key[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return key;
            }
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SoldeVex.PriveBex.Core.Security
{
    /// <summary>
    /// Encrypted pay amounts: base64 of a 16-byte IV followed by the AES-256-CBC ciphertext of the
    /// UTF-8 text, the AES key being the SHA-256 digest of the key text.
    /// </summary>
    public static class SQLUtil
    {
        /// <summary>Decrypts a stored value.</summary>
        public static string SDE(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var stream = new CryptoStream(new MemoryStream(data, 16, data.Length - 16), decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}

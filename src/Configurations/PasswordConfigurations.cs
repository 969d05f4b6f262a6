using System.Security.Cryptography;
using System.Text;

namespace DataLayer.Configurations
{
    /// <summary>
    /// Reversible password encryption, the same scheme as the seeder's: AES-256-CBC with PKCS7
    /// padding, key = SHA-256 of the key string, output = Base64 of the 16-byte IV followed by the
    /// ciphertext.
    /// </summary>
    public static class PasswordConfigurations
    {
        private static readonly byte[] encryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes("<ENCRYPTION_KEY>"));

        /// <summary>
        /// A random IV is drawn per call, so the same text gives a different result each time.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();

                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var plainBytes = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(plainBytes, 0, plainBytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Throws (FormatException or CryptographicException) when the input is not the output of
        /// Encrypt.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            var allBytes = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                int ivLength = aes.BlockSize / 8;
                aes.IV = allBytes.AsSpan(0, ivLength).ToArray();

                using (var decryptor = aes.CreateDecryptor())
                {
                    var plainBytes = decryptor.TransformFinalBlock(allBytes, ivLength, allBytes.Length - ivLength);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}

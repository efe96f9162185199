// Stand-in for the MARS framework's MarsFramework.Cryptography, which is the maker's own and is not here.
// AES-256-CBC with PKCS7 padding, with this stand-in's own key and IV (hex):
//   key ba2f023b67c974daf8e5967c1c8a04bf75e9d3b3a072bb0aa576e89d3153e75b
//   iv  1a5f7da24316be68461495b31ab1be97
namespace MarsFramework.Cryptography
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Decrypts the values that the framework keeps encrypted, such as connection strings.
    /// </summary>
    public static class AESEncryptionDecryption
    {
        private static readonly byte[] Key = Convert.FromHexString("ba2f023b67c974daf8e5967c1c8a04bf75e9d3b3a072bb0aa576e89d3153e75b");

        private static readonly byte[] IV = Convert.FromHexString("1a5f7da24316be68461495b31ab1be97");

        /// <summary>
        /// Decrypts AES cipher text into the UTF-8 string that it holds.
        /// </summary>
        /// <param name="cipherText">The encrypted bytes</param>
        /// <returns>The plain text</returns>
        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(cipherText, IV));
            }
        }
    }
}

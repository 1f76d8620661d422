using System.Security.Cryptography;

namespace NorveRa
{
    public static class CredentialManagerGarnoDex
    {
        private const string KeyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A fresh key of letters and digits, each drawn from a cryptographic random source.
        /// </summary>
        public static string GenerateGarnoDexKey(int length)
        {
            return RandomNumberGenerator.GetString(KeyCharacters, length);
        }
    }
}

using System.Security.Cryptography;

namespace SessionLimit.Web.Common.Helpers
{
    public class CryptoHelper : Generic.Singleton<CryptoHelper>
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Random code of the given length from upper-case letters and digits (without the
        /// look-alikes I, O, 0 and 1), drawn with a cryptographic generator.
        /// </summary>
        public string GetSecurePassword(int length)
        {
            var chars = new char[Math.Max(length, 0)];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = Characters[RandomNumberGenerator.GetInt32(Characters.Length)];

            return new string(chars);
        }
    }
}

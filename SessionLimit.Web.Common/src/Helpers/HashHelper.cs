using System.Security.Cryptography;
using System.Text;

namespace SessionLimit.Web.Common.Helpers
{
    public class HashHelper : Generic.Singleton<HashHelper>
    {
        /// <summary>
        /// Lower-case hex HMAC-SHA256, under the key, of the values joined with the separator.
        /// </summary>
        public string GenerateSignature(string key, string[] values, string separator)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join(separator ?? string.Empty, values ?? Array.Empty<string>())));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }
    }
}

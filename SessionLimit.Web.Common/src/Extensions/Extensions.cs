using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using SessionLimit.Web.Common.IPCalculator;

namespace SessionLimit.Web.Common.Extensions
{
    /// <summary>
    /// Extension methods shared by every part: text, GUID, JSON, encryption, IP ranges, sorting
    /// and the directory search results.
    /// </summary>
    public static class Extensions
    {
        #region Text
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

        /// <summary>
        /// Culture-independent lower case (a Turkish culture would turn "I" into a dotless "ı").
        /// </summary>
        public static string ToLowerEng(this string value) => value?.ToLowerInvariant();

        public static string ToUpperEng(this string value) => value?.ToUpperInvariant();

        /// <summary>
        /// First character in upper case; with restToLower the other characters in lower case.
        /// </summary>
        public static string ToFirstCharUpper(this string value, bool restToLower = false)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var rest = value.Substring(1);
            return char.ToUpperInvariant(value[0]) + (restToLower ? rest.ToLowerInvariant() : rest);
        }

        /// <summary>
        /// The date the text holds, or def when it holds none.
        /// </summary>
        public static DateTime ToDateDef(this string value, DateTime def)
        {
            if (string.IsNullOrEmpty(value))
                return def;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return date;

            return def;
        }

        /// <summary>
        /// True when the text contains any of the given parts.
        /// </summary>
        public static bool HasContains(this string value, string[] parts)
        {
            if (value == null || parts == null)
                return false;

            return parts.Any(p => p != null && value.Contains(p));
        }

        /// <summary>
        /// The text left (left = true) or right of the first occurrence of the separator, or the
        /// whole text when the separator does not occur.
        /// </summary>
        public static string LeftOrRight(this string value, char separator, bool left)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var index = value.IndexOf(separator);
            if (index < 0)
                return value;

            return left ? value.Substring(0, index) : value.Substring(index + 1);
        }

        /// <summary>
        /// File extension without the dot ("report.frx" gives "frx").
        /// </summary>
        public static string GetExtension(this string fileName) => Path.GetExtension(fileName ?? string.Empty).TrimStart('.');

        public static string GetFileNameWithoutExtension(this string fileName) => Path.GetFileNameWithoutExtension(fileName ?? string.Empty);

        /// <summary>
        /// Replaces the characters a file name cannot hold (including ':' and '/' of a date) with
        /// '_'.
        /// </summary>
        public static string ToFixFileName(this string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ':', '\\', '/', '*', '?', '"', '<', '>', '|' }).ToHashSet();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// UTF-8 bytes of the text.
        /// </summary>
        public static byte[] ToByteArray(this string value) => Encoding.UTF8.GetBytes(value ?? string.Empty);

        /// <summary>
        /// Normalises a phone number to digits: a leading "00" (international prefix) and then a
        /// leading "0" (trunk prefix) are removed. It is correct when 10 to 15 digits remain.
        /// </summary>
        public static (bool IsCorrect, string phoneNumber) CorrectPhoneNumberSeslim(this string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return (false, string.Empty);

            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.StartsWith("00"))
                digits = digits.Substring(2);
            if (digits.StartsWith("0"))
                digits = digits.Substring(1);

            return (digits.Length >= 10 && digits.Length <= 15, digits);
        }
        #endregion

        #region Guid
        public static bool IsValidGuid(this Guid value, bool checkEmpty = true) => !checkEmpty || value != Guid.Empty;

        public static bool IsValidGuid(this Guid? value) => value.HasValue && value.Value != Guid.Empty;

        public static bool IsValidGuid(this string value) => Guid.TryParse(value, out var guid) && guid != Guid.Empty;

        public static Guid? ToGuid(this string value) => Guid.TryParse(value, out var guid) ? guid : null;

        public static Guid? ToGuid(this Guid value) => value;

        public static Guid? ToGuid(this Guid? value) => value;
        #endregion

        #region Json
        public static string Serialize(this object value) => JsonHelper.Instance.SerializeObject(value);

        public static T Deserialize<T>(this string json) => JsonHelper.Instance.DeserializeObject<T>(json);

        public static T DeserializeObject<T>(this string json) => json.Deserialize<T>();
        #endregion

        #region Encryption
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        /// AES-256-GCM with the SHA-256 of the key string as key; Base64 of nonce, cipher text and
        /// tag. Null or empty text is returned as it is.
        /// </summary>
        public static string ToEncrypt(this string text, string key)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var plain = Encoding.UTF8.GetBytes(text);
            var output = new byte[NonceSize + plain.Length + TagSize];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(DeriveKey(key), TagSize))
            {
                aes.Encrypt(nonce, plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length, TagSize));
            }

            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// Reverses ToEncrypt. Text that is not such a cipher text under this key (for example a
        /// value that was already decrypted) is returned unchanged.
        /// </summary>
        public static string ToDecrypt(this string text, string key)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var data = new byte[text.Length];
            if (!Convert.TryFromBase64String(text, data, out var length) || length < NonceSize + TagSize)
                return text;

            try
            {
                var plain = new byte[length - NonceSize - TagSize];
                using (var aes = new AesGcm(DeriveKey(key), TagSize))
                {
                    aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length), data.AsSpan(NonceSize + plain.Length, TagSize), plain);
                }

                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                return text;
            }
        }

        /// <summary>
        /// Base64 of the HMAC-SHA256 of the text under the key string.
        /// </summary>
        public static string ToSignature(this string text, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        private static byte[] DeriveKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
        #endregion

        #region IP ranges
        /// <summary>
        /// True when the address lies between start and end (inclusive, same address family).
        /// </summary>
        public static bool IsInRange(this string ip, string start, string end)
        {
            try
            {
                var address = IPAddress.Parse(ip.Trim());
                var first = IPAddress.Parse(start.Trim());
                var last = IPAddress.Parse(end.Trim());

                if (address.AddressFamily != first.AddressFamily || address.AddressFamily != last.AddressFamily)
                    return false;

                var value = address.ToBigInteger();
                return value >= first.ToBigInteger() && value <= last.ToBigInteger();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the address lies in the network given in CIDR form ("10.0.0.0/8").
        /// </summary>
        public static bool IsInRange(this string ip, string cidr)
        {
            try
            {
                var parts = cidr.Trim().Split('/');
                var address = IPAddress.Parse(ip.Trim());
                var network = IPAddress.Parse(parts[0]);

                if (address.AddressFamily != network.AddressFamily)
                    return false;

                int bits = network.GetAddressBytes().Length * 8;
                int prefix = parts.Length > 1 ? int.Parse(parts[1]) : bits;
                if (prefix < 0 || prefix > bits)
                    return false;

                var all = (BigInteger.One << bits) - 1;
                var mask = all ^ ((BigInteger.One << (bits - prefix)) - 1);

                return (address.ToBigInteger() & mask) == (network.ToBigInteger() & mask);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Sorting
        /// <summary>
        /// Sorts by a property path ("Domain.FQDN") with the named Queryable method: "OrderBy",
        /// "OrderByDescending", "ThenBy" or "ThenByDescending".
        /// </summary>
        public static IQueryable<T> ToApplyOrder<T>(this IQueryable<T> source, string property, string methodName)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            Expression body = parameter;
            var type = typeof(T);

            foreach (var name in property.Split('.'))
            {
                var info = type.GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new ArgumentException($"No property {name} on {type.Name}.", nameof(property));
                body = Expression.Property(body, info);
                type = info.PropertyType;
            }

            var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(T), type), body, parameter);

            var result = typeof(Queryable).GetMethods()
                .Single(m => m.Name == methodName && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T), type)
                .Invoke(null, new object[] { source, lambda });

            return (IQueryable<T>)result;
        }
        #endregion

        #region Directory
        public static DirectorySearcher GetSearcher(this DirectoryEntry entry, string filter, int sizeLimit)
        {
            return new DirectorySearcher(entry)
            {
                Filter = filter,
                SizeLimit = sizeLimit,
                SearchScope = SearchScope.Subtree
            };
        }

        /// <summary>
        /// First value of the attribute, or null.
        /// </summary>
        public static object GetPropertyValueAsObject(this DirectoryEntry entry, string attribute)
        {
            if (entry == null || !entry.Properties.Contains(attribute))
                return null;

            return entry.Properties[attribute].Value;
        }

        /// <summary>
        /// First value of the attribute as text, or an empty string.
        /// </summary>
        public static string GetPropertyValue(this SearchResult result, string attribute)
        {
            var value = result.GetValue(attribute);
            return value switch
            {
                null => string.Empty,
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Maps one search result to T (LdapResponseDto or a type with the same property names),
        /// with its transitive groups and its OUs. The text is a message when nothing was found.
        /// </summary>
        public static (T, string) ToMapSingle<T>(this SearchResult result, ActiveDirectorySettingsDto settings)
        {
            if (result == null)
                return (default, "Active Directory'de aranan nesne bulunamadı.");

            using (var root = GetRootEntry(settings))
            {
                return (ConvertTo<T>(MapResult(result, settings, root)), string.Empty);
            }
        }

        public static (List<T>, string) ToMapList<T>(this SearchResultCollection results, ActiveDirectorySettingsDto settings)
        {
            var list = new List<T>();
            if (results == null)
                return (list, "Active Directory'de aranan nesne bulunamadı.");

            using (var root = GetRootEntry(settings))
            {
                foreach (SearchResult result in results)
                {
                    list.Add(ConvertTo<T>(MapResult(result, settings, root)));
                }
            }

            return (list, string.Empty);
        }

        private static T ConvertTo<T>(LdapResponseDto dto) => JsonHelper.Instance.DeserializeObject<T>((object)dto);

        /// <summary>
        /// The search root of the domain, bound as LdapHelper binds it.
        /// </summary>
        private static DirectoryEntry GetRootEntry(ActiveDirectorySettingsDto settings)
            => LdapHelper.Instance.GetDirectoryConnectionObjectAsync(settings).GetAwaiter().GetResult();

        private static LdapResponseDto MapResult(SearchResult result, ActiveDirectorySettingsDto settings, DirectoryEntry root)
        {
            var mobileAttribute = settings.MobileAttribute.IsNullOrEmpty() ? "mobile" : settings.MobileAttribute;
            var userAccountControl = result.GetValue("userAccountControl");
            var distinguishedName = result.GetPropertyValue("distinguishedName");

            return new LdapResponseDto
            {
                ObjectGUID = ToGuidValue(result.GetValue("objectGUID")),
                ObjectSid = ToSidValue(result.GetValue("objectSid")),
                SamAccountName = result.GetPropertyValue("sAMAccountName"),
                Name = result.GetPropertyValue("name"),
                DistinguishedName = distinguishedName,
                Description = result.GetPropertyValue("description"),
                UserPrincipalName = result.GetPropertyValue("userPrincipalName"),
                ObjectCategory = CategoryName(result.GetPropertyValue("objectCategory")),
                LastLogonTimestamp = ToFileTime(result.GetValue("lastLogonTimestamp")),
                LastLogon = ToFileTime(result.GetValue("lastLogon")),
                PwdLastSet = ToFileTime(result.GetValue("pwdLastSet")),
                Phone = result.GetPropertyValue(mobileAttribute),
                // Bit 2 of userAccountControl is ACCOUNTDISABLE.
                IsADEnabled = userAccountControl == null || (Convert.ToInt64(userAccountControl) & 2) == 0,
                NestedGroups = NestedGroups(result, root),
                NestedOUs = NestedOUs(distinguishedName, root)
            };
        }

        /// <summary>
        /// The groups the object belongs to, directly or through other groups.
        /// </summary>
        private static List<ADDto> NestedGroups(SearchResult result, DirectoryEntry root)
        {
            var groups = new List<ADDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<string>(result.GetValues("memberOf"));

            while (pending.Count > 0)
            {
                var dn = pending.Dequeue();
                if (!seen.Add(dn))
                    continue;

                var group = FindByDistinguishedName(root, dn);
                if (group == null)
                    continue;

                groups.Add(ToADDto(group, (long)ADObjectTypeEnum.Group));
                foreach (var parent in group.GetValues("memberOf"))
                    pending.Enqueue(parent);
            }

            return groups;
        }

        /// <summary>
        /// The organizational units that contain the object, nearest first.
        /// </summary>
        private static List<ADDto> NestedOUs(string distinguishedName, DirectoryEntry root)
        {
            var ous = new List<ADDto>();
            var parts = SplitDistinguishedName(distinguishedName);

            for (int i = 1; i < parts.Count; i++)
            {
                if (!parts[i].StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
                    continue;

                var ou = FindByDistinguishedName(root, string.Join(",", parts.Skip(i)));
                if (ou != null)
                    ous.Add(ToADDto(ou, (long)ADObjectTypeEnum.OrganisationalUnit));
            }

            return ous;
        }

        private static SearchResult FindByDistinguishedName(DirectoryEntry root, string distinguishedName)
        {
            var escaped = distinguishedName.Replace("\\", @"\5c").Replace("*", @"\2a").Replace("(", @"\28").Replace(")", @"\29");
            return root.GetSearcher($"(distinguishedName={escaped})", 1).FindOne();
        }

        private static ADDto ToADDto(SearchResult result, long objectType)
        {
            return new ADDto
            {
                ObjectGUID = ToGuidValue(result.GetValue("objectGUID")),
                ObjectType = objectType,
                Name = result.GetPropertyValue("name"),
                WhenCreated = ToDirectoryDate(result.GetValue("whenCreated")),
                WhenChanged = ToDirectoryDate(result.GetValue("whenChanged")),
                DistinguishedName = result.GetPropertyValue("distinguishedName"),
                ObjectSid = ToSidValue(result.GetValue("objectSid")),
                SamAccountName = result.GetPropertyValue("sAMAccountName"),
                SamAccountType = result.GetPropertyValue("sAMAccountType"),
                ObjectCategory = CategoryName(result.GetPropertyValue("objectCategory"))
            };
        }

        private static object GetValue(this SearchResult result, string attribute)
        {
            if (result == null || !result.Properties.Contains(attribute) || result.Properties[attribute].Count == 0)
                return null;

            return result.Properties[attribute][0];
        }

        private static List<string> GetValues(this SearchResult result, string attribute)
        {
            var values = new List<string>();
            if (result == null || !result.Properties.Contains(attribute))
                return values;

            foreach (var value in result.Properties[attribute])
            {
                if (value != null)
                    values.Add(value.ToString());
            }

            return values;
        }

        private static Guid ToGuidValue(object value)
        {
            return value switch
            {
                byte[] bytes when bytes.Length == 16 => new Guid(bytes),
                Guid guid => guid,
                string text when Guid.TryParse(text, out var parsed) => parsed,
                _ => Guid.Empty
            };
        }

        private static string ToSidValue(object value)
        {
            return value switch
            {
                byte[] bytes => bytes.ToSidString(),
                null => null,
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Text form ("S-1-5-21-...") of a binary SID: revision, sub-authority count, a 48-bit
        /// big-endian identifier authority, then the little-endian 32-bit sub-authorities.
        /// </summary>
        internal static string ToSidString(this byte[] sid)
        {
            if (sid == null || sid.Length < 8)
                return null;

            long authority = 0;
            for (int i = 2; i < 8; i++)
                authority = (authority << 8) | sid[i];

            var text = new StringBuilder($"S-{sid[0]}-{authority}");
            int count = sid[1];
            for (int i = 0; i < count && 8 + i * 4 + 4 <= sid.Length; i++)
                text.Append('-').Append(BitConverter.ToUInt32(sid, 8 + i * 4));

            return text.ToString();
        }

        /// <summary>
        /// "CN=Person,CN=Schema,..." gives "PERSON".
        /// </summary>
        private static string CategoryName(string objectCategory)
        {
            if (objectCategory.IsNullOrEmpty())
                return objectCategory;

            var first = SplitDistinguishedName(objectCategory).FirstOrDefault() ?? objectCategory;
            var index = first.IndexOf('=');
            return (index >= 0 ? first.Substring(index + 1) : first).ToUpperInvariant();
        }

        /// <summary>
        /// A FILETIME (100 ns ticks since 1601, UTC) as a date; null when absent or out of range.
        /// </summary>
        private static DateTime? ToFileTime(object value)
        {
            if (value == null)
                return null;

            try
            {
                return DateTime.FromFileTimeUtc(Convert.ToInt64(value));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// whenCreated/whenChanged: a date, or LDAP generalized time ("20240131120000.0Z").
        /// </summary>
        private static DateTime? ToDirectoryDate(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case DateTime date:
                    return date;
                default:
                    var text = value.ToString();
                    if (DateTime.TryParseExact(text, new[] { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss'.0Z'", "yyyyMMddHHmmssZ" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                        return parsed;
                    return null;
            }
        }

        /// <summary>
        /// The RDNs of a distinguished name, split at commas that are not escaped.
        /// </summary>
        private static List<string> SplitDistinguishedName(string distinguishedName)
        {
            var parts = new List<string>();
            if (distinguishedName.IsNullOrEmpty())
                return parts;

            var current = new StringBuilder();
            for (int i = 0; i < distinguishedName.Length; i++)
            {
                var c = distinguishedName[i];
                if (c == '\\' && i + 1 < distinguishedName.Length)
                {
                    current.Append(c).Append(distinguishedName[++i]);
                }
                else if (c == ',')
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            parts.Add(current.ToString().Trim());
            return parts;
        }
        #endregion
    }
}

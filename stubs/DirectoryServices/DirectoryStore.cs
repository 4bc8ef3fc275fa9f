// Stands in for System.DirectoryServices on this machine (no Windows, no domain controller): the directory
// is read from a JSON file (env SL_DIRECTORY_FILE, else stubs/directory.json in the current directory or a parent).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>One directory object: typed attribute values keyed by attribute name (case-insensitive).</summary>
    internal sealed class DsEntry
    {
        /// <summary>
        /// Serves binds and searches from the directory JSON file: DsStore.Data reloads the file
        /// whenever its path or write time changes, Bind checks server, credentials and object
        /// against the loaded entries, and DsFilter turns an LDAP filter string into a predicate
        /// that DsData.Search applies to the entry list.
        /// </summary>
        public string Dn;
        public string Password;
        public Dictionary<string, List<object>> Attrs = new(StringComparer.OrdinalIgnoreCase);
        public List<object> Get(string name) => Attrs.TryGetValue(name, out var v) ? v : [];
        public string First(string name) => Get(name).FirstOrDefault()?.ToString();
        public bool Is(string objectClass) => Get("objectClass").Any(c => DsStore.Eq(c.ToString(), objectClass));
    }

    /// <summary>The loaded file: entries plus the domain's DN, DNS name and NetBIOS name.</summary>
    internal sealed class DsData
    {
        public List<DsEntry> Entries = [];
        public string DomainDn, DnsName, Netbios;
        public DsEntry Find(string dn) => Entries.FirstOrDefault(e => DsStore.Eq(e.Dn, dn?.Trim()));

        /// <summary>Groups the entry belongs to, directly or through nested groups (memberOf followed).</summary>
        public List<DsEntry> Chain(DsEntry e)
        {
            var seen = new List<DsEntry>();
            var todo = new Queue<DsEntry>([e]);
            while (todo.Count > 0)
                foreach (var g in todo.Dequeue().Get("memberOf").Select(m => Find(m.ToString())).Where(g => g != null && !seen.Contains(g)))
                {
                    seen.Add(g);
                    todo.Enqueue(g);
                }
            return seen;
        }

        public IEnumerable<DsEntry> Search(DsEntry root, SearchScope scope, Func<DsEntry, bool> filter) =>
            Entries.Where(e => scope switch
            {
                SearchScope.Base => e == root,
                SearchScope.OneLevel => DsStore.Eq(DsStore.ParentDn(e.Dn), root.Dn),
                // Configuration is its own naming context: a domain search does not descend into it.
                _ => (e == root || e.Dn.EndsWith("," + root.Dn, StringComparison.OrdinalIgnoreCase)) && IsConfig(e.Dn) == IsConfig(root.Dn)
            } && filter(e));

        static bool IsConfig(string dn) => dn.Split(',').Any(p => DsStore.Eq(p.Trim(), "CN=Configuration"));
    }

    internal static class DsStore
    {
        static readonly object Gate = new();
        static string loadedPath;
        static DateTime loadedTime;
        static DsData loaded;
        static readonly HashSet<string> FileTimeAttrs = new(StringComparer.OrdinalIgnoreCase) { "lastLogon", "lastLogonTimestamp", "pwdLastSet", "accountExpires", "badPasswordTime", "lastLogoff", "lockoutTime" };
        static readonly HashSet<string> DateAttrs = new(StringComparer.OrdinalIgnoreCase) { "whenCreated", "whenChanged" };

        public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public static string ParentDn(string dn) => dn.Contains(',') ? dn[(dn.IndexOf(',') + 1)..].Trim() : null;
        public static string RdnValue(string dn) { var r = dn.Split(',')[0]; return r[(r.IndexOf('=') + 1)..]; }

        /// <summary>"organizationalUnit" → "Organizational-Unit", "user" → "Person": the CN of the class's objectCategory.</summary>
        public static string CategoryCn(string cls) => Eq(cls, "user") || Eq(cls, "person") ? "Person"
            : CultureInfo.InvariantCulture.TextInfo.ToUpper(cls[0]) + Regex.Replace(cls[1..], "(?<=[a-z])(?=[A-Z])", "-");

        public static string FilePath()
        {
            var env = Environment.GetEnvironmentVariable("SL_DIRECTORY_FILE");
            if (!string.IsNullOrEmpty(env))
                return env;
            for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
                if (File.Exists(System.IO.Path.Combine(dir.FullName, "stubs", "directory.json")))
                    return System.IO.Path.Combine(dir.FullName, "stubs", "directory.json");
            return null;
        }

        /// <summary>The directory file, reloaded when it changes on disk.</summary>
        public static DsData Data
        {
            get
            {
                var path = FilePath();
                if (path == null || !File.Exists(path))
                    throw Com(0x8007203A, "The server is not operational.", 0, "No directory file: set SL_DIRECTORY_FILE or add stubs/directory.json.");
                var time = File.GetLastWriteTimeUtc(path);
                lock (Gate)
                {
                    if (loaded == null || path != loadedPath || time != loadedTime)
                        (loaded, loadedPath, loadedTime) = (Load(path), path, time);
                    return loaded;
                }
            }
        }

        static DsData Load(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var data = new DsData();
            foreach (var o in doc.RootElement.GetProperty("entries").EnumerateArray())
            {
                var e = new DsEntry();
                foreach (var p in o.EnumerateObject())
                {
                    if (p.NameEquals("password"))
                        e.Password = p.Value.GetString();
                    else
                        e.Attrs[p.Name] = (p.Value.ValueKind == JsonValueKind.Array ? p.Value.EnumerateArray().ToList() : [p.Value]).Select(v => Value(p.Name, v)).ToList();
                }
                e.Dn = e.First("distinguishedName");
                if (!e.Attrs.ContainsKey("name"))
                    e.Attrs["name"] = [RdnValue(e.Dn)];
                data.Entries.Add(e);
            }
            data.DomainDn = data.Entries.First(e => e.Is("domainDNS")).Dn;
            data.DnsName = string.Join(".", data.DomainDn.Split(',').Select(p => p.Trim()[3..]));
            data.Netbios = data.Entries.FirstOrDefault(e => e.Is("crossRef") && Eq(e.First("nCName"), data.DomainDn))?.First("nETBIOSName");
            foreach (var e in data.Entries)
            {
                if (!e.Attrs.ContainsKey("objectCategory"))
                    e.Attrs["objectCategory"] = [$"CN={CategoryCn(e.Get("objectClass").Last().ToString())},CN=Schema,CN=Configuration,{data.DomainDn}"];
                // memberOf is stored on the member; a group's member list is computed from it.
                if (e.Is("group"))
                    e.Attrs["member"] = data.Entries.Where(m => m.Get("memberOf").Any(g => Eq(g.ToString(), e.Dn))).Select(m => (object)m.Dn).ToList();
            }
            return data;
        }

        /// <summary>Typed like the real directory: GUID/SID as byte[], FILETIME attributes as long, dates as UTC DateTime.</summary>
        static object Value(string attr, JsonElement v)
        {
            if (FileTimeAttrs.Contains(attr))
                return v.ValueKind == JsonValueKind.Number ? v.GetInt64() : ParseUtc(v.GetString()).ToFileTimeUtc();
            if (v.ValueKind == JsonValueKind.Number)
                return v.TryGetInt32(out var i) ? (object)i : v.GetInt64();
            if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return v.GetBoolean();
            var s = v.GetString();
            return Eq(attr, "objectGUID") ? Guid.Parse(s).ToByteArray()
                : Eq(attr, "objectSid") ? SidToBytes(s)
                : DateAttrs.Contains(attr) ? ParseUtc(s)
                : s;
        }

        static DateTime ParseUtc(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        /// <summary>"S-1-5-21-a-b-c-rid" → binary SID: revision, count, 6-byte big-endian authority, little-endian sub-authorities.</summary>
        public static byte[] SidToBytes(string sid)
        {
            var p = sid.Split('-');
            var b = new byte[8 + 4 * (p.Length - 3)];
            b[0] = byte.Parse(p[1]);
            b[1] = (byte)(p.Length - 3);
            var authority = ulong.Parse(p[2]);
            for (int i = 0; i < 6; i++)
                b[2 + i] = (byte)(authority >> (8 * (5 - i)));
            for (int i = 3; i < p.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8 + 4 * (i - 3)), uint.Parse(p[i]));
            return b;
        }

        public static DirectoryServicesCOMException Com(uint hresult, string message, int extendedError = 0, string extendedMessage = null) =>
            new(message, unchecked((int)hresult), extendedError, extendedMessage);

        /// <summary>
        /// Binds as the real provider does on first use: the server must be the domain (DNS or NetBIOS name) or one of its
        /// hosts, the credentials must match an enabled account (sAMAccountName, DOMAIN\user, UPN or DN), and the object
        /// must exist. No user name and no password bind as the process identity.
        /// </summary>
        public static DsEntry Bind(string server, string dn, string user, string password)
        {
            var data = Data;
            var host = server?.Split(':')[0];
            if (!string.IsNullOrEmpty(host) && !Eq(host, data.DnsName) && !Eq(host, data.Netbios) && !data.Entries.Any(e => Eq(e.First("dNSHostName"), host)))
                throw Com(0x8007203A, "The server is not operational.");
            if (user != null || password != null)
            {
                var account = FindAccount(data, user ?? "");
                // Only the disabled flag is checked; a real domain controller also refuses
                // locked-out or expired accounts.
                if (account == null || account.Password == null || account.Password != password || (Convert.ToInt64(account.Get("userAccountControl").FirstOrDefault() ?? 0) & 2) != 0)
                    throw Com(0x8007052E, "The user name or password is incorrect.", 49,
                        $"8009030C: LdapErr: DSID-0C090439, comment: AcceptSecurityContext error, data {(account?.Password != null && account.Password == password ? "533" : "52e")}, v4563");
            }
            return data.Find(dn ?? data.DomainDn) ?? throw Com(0x80072030, "There is no such object on the server.");
        }

        static DsEntry FindAccount(DsData data, string user)
        {
            string sam = user, domain = null;
            if (user.Contains('\\'))
                (domain, sam) = (user[..user.IndexOf('\\')], user[(user.IndexOf('\\') + 1)..]);
            else if (user.Contains('@'))
                (sam, domain) = (user[..user.IndexOf('@')], user[(user.IndexOf('@') + 1)..]);
            return data.Entries.FirstOrDefault(e => Eq(e.First("userPrincipalName"), user) || Eq(e.Dn, user)
                || (Eq(e.First("sAMAccountName"), sam) && (domain == null || Eq(domain, data.Netbios) || Eq(domain, data.DnsName))));
        }
    }

    /// <summary>LDAP filter (RFC 4515 subset) → predicate: &amp; | ! = ~= &gt;= &lt;= presence, substrings, the AD matching rules 803/804/1941.</summary>
    internal static class DsFilter
    {
        public static Func<DsEntry, bool> Parse(string filter, DsData data)
        {
            var f = filter.Trim();
            if (!f.StartsWith('('))
                f = "(" + f + ")";
            int i = 0;
            var result = One(f, ref i, data, filter);
            Ws(f, ref i);
            return i == f.Length ? result : throw Bad(filter);
        }

        static ArgumentException Bad(string filter) => new($"The {filter} search filter is invalid.");
        static void Ws(string f, ref int i) { while (i < f.Length && char.IsWhiteSpace(f[i])) i++; }

        static Func<DsEntry, bool> One(string f, ref int i, DsData data, string filter)
        {
            Ws(f, ref i);
            if (i >= f.Length || f[i++] != '(')
                throw Bad(filter);
            Ws(f, ref i);
            Func<DsEntry, bool> result;
            char c = i < f.Length ? f[i] : ')';
            if (c is '&' or '|')
            {
                i++;
                var list = new List<Func<DsEntry, bool>>();
                for (Ws(f, ref i); i < f.Length && f[i] == '('; Ws(f, ref i))
                    list.Add(One(f, ref i, data, filter));
                result = c == '&' ? e => list.All(x => x(e)) : e => list.Any(x => x(e));
            }
            else if (c == '!')
            {
                i++;
                var inner = One(f, ref i, data, filter);
                result = e => !inner(e);
            }
            else
            {
                int end = f.IndexOf(')', i);
                if (end < 0)
                    throw Bad(filter);
                result = Item(f[i..end], data, filter);
                i = end;
            }
            Ws(f, ref i);
            if (i >= f.Length || f[i++] != ')')
                throw Bad(filter);
            return result;
        }

        static Func<DsEntry, bool> Item(string s, DsData data, string filter)
        {
            int eq = s.IndexOf('=');
            if (eq <= 0)
                throw Bad(filter);
            char op = s[eq - 1] is '>' or '<' or '~' or ':' ? s[eq - 1] : '=';
            string attr = s[..(op == '=' ? eq : eq - 1)].Trim(), value = s[(eq + 1)..];
            if (op == ':')
            {
                var parts = attr.Split(':');
                attr = parts[0];
                var rule = parts.Length > 1 ? parts[1] : "";
                var text = Unescape(value);
                if (rule is "1.2.840.113556.1.4.803" or "1.2.840.113556.1.4.804")
                {
                    long bits = long.Parse(text);
                    return e => e.Get(attr).Any(v => v is int or long && (Convert.ToInt64(v) & bits) is var x && (rule.EndsWith("803") ? x == bits : x != 0));
                }
                if (rule == "1.2.840.113556.1.4.1941" && DsStore.Eq(attr, "memberOf"))
                    return e => data.Chain(e).Any(g => DsStore.Eq(g.Dn, text));
                if (rule == "1.2.840.113556.1.4.1941" && DsStore.Eq(attr, "member"))
                    return e => data.Find(text) is { } m && data.Chain(m).Contains(e);
                // Other extensible matches are rejected as invalid filters, while a real server
                // also accepts further matching rules and applies the in-chain rule to any linked
                // DN attribute, not just member and memberOf.
                throw Bad(filter);
            }
            if (op == '=' && value == "*")
                return e => e.Get(attr).Count > 0;
            if (op == '=' && value.Contains('*'))
            {
                var rx = new Regex("^" + string.Join(".*", value.Split('*').Select(p => Regex.Escape(Unescape(p)))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return e => e.Get(attr).Any(v => rx.IsMatch(Str(v)));
            }
            var want = Unescape(value);
            if (DsStore.Eq(attr, "objectCategory") && !want.Contains('='))
                return e => e.Get(attr).Any(v => DsStore.Eq(DsStore.RdnValue(Str(v)), DsStore.CategoryCn(want)));
            var bytes = DsStore.Eq(attr, "objectSid") && want.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ? DsStore.SidToBytes(want) : UnescapeBytes(value);
            return op switch
            {
                '>' => e => e.Get(attr).Any(v => Compare(v, want) >= 0),
                '<' => e => e.Get(attr).Any(v => Compare(v, want) <= 0),
                _ => e => e.Get(attr).Any(v => v is byte[] b ? b.AsSpan().SequenceEqual(bytes) : DsStore.Eq(Str(v), want))
            };
        }

        static int Compare(object v, string want) => v is int or long && long.TryParse(want, out var n)
            ? Convert.ToInt64(v).CompareTo(n)
            : string.Compare(Str(v), want, StringComparison.OrdinalIgnoreCase);

        /// <summary>The value as it is written in a filter; dates in generalized time.</summary>
        static string Str(object v) => v switch
        {
            DateTime d => d.ToString("yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture),
            byte[] b => Encoding.UTF8.GetString(b),
            bool b => b ? "TRUE" : "FALSE",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };

        /// <summary>Decodes \XX escapes (RFC 4515) to bytes; other characters as UTF-8.</summary>
        static byte[] UnescapeBytes(string s)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 2 < s.Length && byte.TryParse(s.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var b))
                {
                    bytes.Add(b);
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
            }
            return [.. bytes];
        }

        static string Unescape(string s) => Encoding.UTF8.GetString(UnescapeBytes(s));
    }
}

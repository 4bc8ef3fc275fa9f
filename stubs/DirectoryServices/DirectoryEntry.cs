// Stands in for System.DirectoryServices on this machine (no Windows, no domain controller): entries,
// searches and property collections over the JSON directory file (see DirectoryStore.cs).
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// Imitates the System.DirectoryServices entry, searcher and result types over the store in
    /// DirectoryStore.cs: a DirectoryEntry binds through DsStore the first time Entry is read, and
    /// a DirectorySearcher runs a parsed filter over the loaded entries and copies each match into
    /// a SearchResult.
    /// </summary>
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16,
        FastBind = 32, Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512
    }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException() { }
        public DirectoryServicesCOMException(string message) : base(message) { }
        public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner) { }
        internal DirectoryServicesCOMException(string message, int hresult, int extendedError, string extendedErrorMessage) : base(message, hresult)
            => (ExtendedError, ExtendedErrorMessage) = (extendedError, extendedErrorMessage);
        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; }
    }

    /// <summary>An object of the directory, bound lazily: the first use checks server, credentials and DN.</summary>
    public class DirectoryEntry : Component
    {
        internal readonly string password;
        DsEntry bound;
        PropertyCollection properties;

        public DirectoryEntry() : this(null, null, null, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path) : this(path, null, null, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            => (Path, Username, this.password, AuthenticationType) = (path, username, password, authenticationType);

        public string Path { get; set; }
        public string Username { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>"LDAP://host:port/DN" → (host:port, DN); either part may be missing.</summary>
        internal (string server, string dn) Parts
        {
            get
            {
                var p = Path ?? "";
                if (p.Contains("://"))
                    p = p[(p.IndexOf("://") + 3)..];
                if (p.Contains('/'))
                    return (p[..p.IndexOf('/')], p[(p.IndexOf('/') + 1)..] is { Length: > 0 } dn ? dn : null);
                return p.Contains('=') ? (null, p) : (p.Length > 0 ? p : null, null);
            }
        }

        /// <summary>
        /// AuthenticationType is not passed to the bind, so flags such as Anonymous or
        /// SecureSocketsLayer change nothing here, whereas the real provider uses them to choose
        /// how it binds.
        /// </summary>
        internal DsEntry Entry => bound ??= DsStore.Bind(Parts.server, Parts.dn, Username, password);
        internal string PathFor(string dn) => Parts.server == null ? $"LDAP://{dn}" : $"LDAP://{Parts.server}/{dn}";
        internal DirectoryEntry Child(string dn) => new(PathFor(dn), Username, password, AuthenticationType);

        public Guid Guid => Entry.Get("objectGUID").FirstOrDefault() is byte[] b ? new Guid(b) : Guid.Empty;
        public string Name => Entry.Dn.Split(',')[0];
        public string SchemaClassName => Entry.Get("objectClass").LastOrDefault()?.ToString();
        /// <summary>
        /// Gives the entry itself, where the real property gives the underlying ADSI COM object;
        /// only the bind that reading it triggers matters here.
        /// </summary>
        public object NativeObject => Entry == null ? null : this;
        public DirectoryEntry Parent => Child(DsStore.ParentDn(Entry.Dn));
        public PropertyCollection Properties => properties ??= new PropertyCollection(Entry);

        public void RefreshCache()
        {
            bound = null;
            properties = new PropertyCollection(Entry);
        }
        /// <summary>
        /// The names are ignored and every attribute is reloaded, unlike the real method, which
        /// loads only the listed properties into the cache.
        /// </summary>
        public void RefreshCache(string[] propertyNames) => RefreshCache();
        /// <summary>
        /// Does nothing, where the real Close releases the binding.
        /// </summary>
        public void Close() { }
    }

    public class DirectorySearcher : Component
    {
        string filter = "(objectClass=*)";

        public DirectorySearcher() : this(null, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(string filter) : this(null, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad) : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            (SearchRoot, Filter, SearchScope) = (searchRoot, filter, scope);
            if (propertiesToLoad != null)
                PropertiesToLoad.AddRange(propertiesToLoad);
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get => filter; set => filter = string.IsNullOrEmpty(value) ? "(objectClass=*)" : value; }
        public SearchScope SearchScope { get; set; }
        public int SizeLimit { get; set; }
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get; } = [];

        public SearchResult FindOne() => Find(1).Cast<SearchResult>().FirstOrDefault();
        public SearchResultCollection FindAll() => Find(SizeLimit);

        SearchResultCollection Find(int limit)
        {
            var root = SearchRoot ?? new DirectoryEntry();
            var entry = root.Entry;
            var data = DsStore.Data;
            // At most 1000 results come back even when PageSize is set, unlike the real searcher,
            // where a PageSize turns on paging and returns every match.
            var hits = data.Search(entry, SearchScope, DsFilter.Parse(Filter, data)).Take(limit > 0 ? Math.Min(limit, 1000) : 1000);
            var load = PropertiesToLoad.Cast<string>().ToArray();
            return new SearchResultCollection(hits.Select(h => new SearchResult(root, h, load)).ToList(), load);
        }
    }

    public class SearchResult
    {
        readonly DirectoryEntry root;

        internal SearchResult(DirectoryEntry root, DsEntry entry, string[] load)
        {
            this.root = root;
            Path = root.PathFor(entry.Dn);
            // No PropertiesToLoad (or "*") returns every attribute; ADsPath always comes back.
            var names = load.Length == 0 || load.Contains("*") ? entry.Attrs.Keys.ToArray() : load;
            foreach (var name in names.Where(n => entry.Get(n).Count > 0))
                Properties.Add(name, PropertyCollection.Copy(entry.Get(name)));
            Properties.Add("adspath", [Path]);
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; } = new();
        public DirectoryEntry GetDirectoryEntry() => new(Path, root.Username, root.password, root.AuthenticationType);
    }

    public class SearchResultCollection : MarshalByRefObject, ICollection, IDisposable
    {
        readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results, string[] propertiesLoaded) => (this.results, PropertiesLoaded) = (results, propertiesLoaded);

        public SearchResult this[int index] => results[index];
        public int Count => results.Count;
        public string[] PropertiesLoaded { get; }
        public bool Contains(SearchResult result) => results.Contains(result);
        public int IndexOf(SearchResult result) => results.IndexOf(result);
        public void CopyTo(SearchResult[] results, int index) => this.results.CopyTo(results, index);
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        /// <summary>
        /// Empty here; the real collection frees its unmanaged search handle.
        /// </summary>
        public void Dispose() { }
        void ICollection.CopyTo(Array array, int index) => ((ICollection)results).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }

    /// <summary>Attributes of a search result; names are kept lower-case as in the real collection.</summary>
    public class ResultPropertyCollection : DictionaryBase
    {
        internal ResultPropertyCollection() { }
        internal void Add(string name, object[] values) => InnerHashtable[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        public ResultPropertyValueCollection this[string name] => (ResultPropertyValueCollection)InnerHashtable[name.ToLowerInvariant()] ?? new ResultPropertyValueCollection([]);
        public ICollection PropertyNames => Dictionary.Keys;
        public ICollection Values => Dictionary.Values;
        public bool Contains(string propertyName) => Dictionary.Contains(propertyName.ToLowerInvariant());
        public void CopyTo(ResultPropertyValueCollection[] array, int index) => Dictionary.Values.CopyTo(array, index);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values) => InnerList.AddRange(values);

        public object this[int index] => InnerList[index];
        public bool Contains(object value) => InnerList.Contains(value);
        public int IndexOf(object value) => InnerList.IndexOf(value);
        public void CopyTo(object[] values, int index) => InnerList.CopyTo(values, index);
    }

    /// <summary>Attributes of a DirectoryEntry (case-insensitive names); a missing one reads as an empty collection.</summary>
    public class PropertyCollection : IEnumerable
    {
        readonly Dictionary<string, PropertyValueCollection> map = new(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DsEntry entry)
        {
            foreach (var attr in entry.Attrs)
                map[attr.Key] = new PropertyValueCollection(attr.Key, Copy(attr.Value));
        }

        internal static object[] Copy(List<object> values) => values.Select(v => v is byte[] b ? b.Clone() : v).ToArray();

        public PropertyValueCollection this[string propertyName] => map.TryGetValue(propertyName, out var v) ? v : new PropertyValueCollection(propertyName, []);
        public int Count => map.Count;
        public ICollection PropertyNames => map.Keys;
        public ICollection Values => map.Values;
        public bool Contains(string propertyName) => map.ContainsKey(propertyName);
        public IEnumerator GetEnumerator() => map.Values.GetEnumerator();
    }

    public class PropertyValueCollection : CollectionBase
    {
        internal PropertyValueCollection(string propertyName, object[] values)
        {
            PropertyName = propertyName;
            InnerList.AddRange(values);
        }

        public string PropertyName { get; }
        /// <summary>null without values, the value itself for one, object[] for several.</summary>
        public object Value => Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray();
        public object this[int index] { get => InnerList[index]; set => InnerList[index] = value; }
        public int Add(object value) => InnerList.Add(value);
        public bool Contains(object value) => InnerList.Contains(value);
        public int IndexOf(object value) => InnerList.IndexOf(value);
        public void CopyTo(object[] array, int index) => InnerList.CopyTo(array, index);
    }
}

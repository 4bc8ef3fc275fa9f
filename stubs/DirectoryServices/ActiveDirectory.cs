// Stands in for System.DirectoryServices.ActiveDirectory and System.DirectoryServices.AccountManagement on this
// machine (no Windows, no domain controller): contexts, the forest schema and the domain read from the JSON directory file.
using System.Collections;
using System.Security.Authentication;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }

    public class DirectoryContext
    {
        readonly string password;

        public DirectoryContext(DirectoryContextType contextType) : this(contextType, null, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
            => (ContextType, Name, UserName, this.password) = (contextType, name, username, password);

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        public string UserName { get; }

        /// <summary>Binds to the domain root; errors come back as the ActiveDirectory namespace reports them.</summary>
        internal DsData Bind()
        {
            try
            {
                DsStore.Bind(Name, null, UserName, password);
                return DsStore.Data;
            }
            catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == unchecked((int)0x8007052E))
            {
                throw new AuthenticationException(ex.Message, ex);
            }
            catch (DirectoryServicesCOMException ex)
            {
                throw new ActiveDirectoryObjectNotFoundException($"The specified {(ContextType == DirectoryContextType.Forest ? "forest" : "domain")} does not exist or cannot be contacted.", typeof(Domain), Name, ex);
            }
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException() { }
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
        public ActiveDirectoryObjectNotFoundException(string message, Type type, string name) : this(message, type, name, null) { }
        internal ActiveDirectoryObjectNotFoundException(string message, Type type, string name, Exception inner) : base(message, inner) => (Type, Name) = (type, name);
        public Type Type { get; }
        public string Name { get; }
    }

    public class Domain : IDisposable
    {
        Domain(string name) => Name = name;

        public static Domain GetDomain(DirectoryContext context) => new(context.Bind().DnsName);

        public string Name { get; }
        /// <summary>The directory file holds a single domain, the root of its forest, so there is no parent.</summary>
        public Domain Parent => null;
        /// <summary>
        /// Dispose does nothing here, whereas the real Domain releases the directory bindings it
        /// holds.
        /// </summary>
        public void Dispose() { }
    }

    public class ActiveDirectorySchema : IDisposable
    {
        /// <summary>Attributes the user class offers besides those present in the file (a subset of the real schema).</summary>
        static readonly string[] UserAttributes =
        [
            "accountExpires", "badPasswordTime", "badPwdCount", "cn", "company", "department", "description", "displayName",
            "distinguishedName", "division", "employeeID", "employeeNumber", "facsimileTelephoneNumber", "givenName", "homePhone",
            "info", "initials", "ipPhone", "l", "lastLogoff", "lastLogon", "lastLogonTimestamp", "logonCount", "mail", "manager",
            "memberOf", "mobile", "name", "objectCategory", "objectClass", "objectGUID", "objectSid", "otherMobile", "otherTelephone",
            "pager", "physicalDeliveryOfficeName", "postalCode", "primaryGroupID", "pwdLastSet", "sAMAccountName", "sAMAccountType",
            "sn", "st", "streetAddress", "telephoneNumber", "title", "userAccountControl", "userPrincipalName", "whenChanged",
            "whenCreated", "wWWHomePage"
        ];

        readonly DsData data;

        ActiveDirectorySchema(DsData data) => this.data = data;

        /// <summary>
        /// Any context type is accepted here, whereas the real GetSchema throws ArgumentException
        /// unless the context is a Forest or a DirectoryServer.
        /// </summary>
        public static ActiveDirectorySchema GetSchema(DirectoryContext context) => new(context.Bind());

        /// <summary>A class that objects of the file are instances of (or "user"): the standard user attributes plus every attribute its objects hold.</summary>
        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            var members = data.Entries.Where(e => DsStore.Eq(e.Get("objectClass").LastOrDefault()?.ToString(), ldapDisplayName)).ToList();
            if (members.Count == 0 && !DsStore.Eq(ldapDisplayName, "user"))
                throw new ActiveDirectoryObjectNotFoundException("The specified schema object could not be found.", typeof(ActiveDirectorySchemaClass), ldapDisplayName);
            var names = (members.Any(e => e.Is("user")) || DsStore.Eq(ldapDisplayName, "user") ? UserAttributes : [])
                .Concat(members.SelectMany(e => e.Attrs.Keys))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase);
            return new ActiveDirectorySchemaClass(ldapDisplayName, names.Select(n => new ActiveDirectorySchemaProperty(n)).ToArray());
        }

        public void Dispose() { }
    }

    public class ActiveDirectorySchemaClass
    {
        readonly ActiveDirectorySchemaProperty[] properties;

        internal ActiveDirectorySchemaClass(string name, ActiveDirectorySchemaProperty[] properties) => (Name, this.properties) = (name, properties);

        public string Name { get; }
        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties() => new(properties);
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(string name) => Name = name;
        public string Name { get; }
        public override string ToString() => Name;
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(ActiveDirectorySchemaProperty[] properties) => InnerList.AddRange(properties);

        public ActiveDirectorySchemaProperty this[int index] => (ActiveDirectorySchemaProperty)InnerList[index];
        public bool Contains(ActiveDirectorySchemaProperty schemaProperty) => InnerList.Contains(schemaProperty);
        public int IndexOf(ActiveDirectorySchemaProperty schemaProperty) => InnerList.IndexOf(schemaProperty);
        public void CopyTo(ActiveDirectorySchemaProperty[] properties, int index) => InnerList.CopyTo(properties, index);
    }
}

namespace System.DirectoryServices.AccountManagement
{
    // Only LoginHelper's private GetLoginConnectionObjectAsync names these, and nothing calls it: the types are here so it compiles.
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options) : this(contextType, name, container, options, null, null) { }
        /// <summary>
        /// The password is dropped and no server is contacted, whereas the real PrincipalContext
        /// binds to the store when it is constructed and throws there if it cannot.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
            => (ContextType, Name, Container, Options, UserName) = (contextType, name, container, options, userName);

        public ContextType ContextType { get; }
        public string Name { get; }
        public string Container { get; }
        public ContextOptions Options { get; }
        public string UserName { get; }
        /// <summary>
        /// Dispose does nothing here, whereas the real PrincipalContext releases its connection.
        /// </summary>
        public void Dispose() { }
    }
}

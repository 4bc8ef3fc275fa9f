namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Provides helper methods for working with LDAP (Lightweight Directory Access Protocol).
    /// Implements the Singleton pattern for centralized access to LDAP-related utilities.
    /// </summary>
    public class LdapHelper : Generic.Singleton<LdapHelper>
    {
        /// <summary>
        /// Checks the credentials of a user by searching for their directory entry using their
        /// SAM account name.
        /// </summary>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the Active
        /// Directory configuration.
        /// </param>
        /// <param name="userCredentials">
        /// A <see cref="UserADLoginDto"/> containing the user's SAM account name and password
        /// credentials.
        /// </param>
        /// <returns>
        /// A tuple where the first item is a Boolean indicating whether the credentials are valid,
        /// and the second item is a Guid representing the user's unique object identifier in Active
        /// Directory.
        /// </returns>
        public async Task<(bool, Guid)> CheckUserCredentialsAsync(ActiveDirectorySettingsDto activeDirectorySettingsItem, UserADLoginDto userCredentials)
        {
            // The settings object passed in is mutated: after this call it carries the user's
            // name, encrypted password and AdAuthentication set to true, so callers that reuse it
            // afterwards connect as that user.
            try
            {
                activeDirectorySettingsItem.UserName = userCredentials.SamAccountName;
                // The incoming password is stored still encrypted, and
                // GetDirectoryConnectionObjectAsync decrypts Password with the same key
                // before binding.
                activeDirectorySettingsItem.Password = userCredentials.Password;
                activeDirectorySettingsItem.AdAuthentication = true;

                // Binding happens lazily inside FindOne, so wrong credentials surface as an
                // exception from the search and end in the catch block, giving (false,
                // Guid.Empty).
                var searchResult = (await GetDirectoryConnectionObjectAsync(activeDirectorySettingsItem))
                    .GetSearcher($"(sAMAccountName={EscapeLdapFilterValue(userCredentials.SamAccountName)})", 1)
                    .FindOne();

                // Success needs both a match and a valid object Guid; a found entry whose Guid
                // fails IsValidGuid is reported as invalid credentials.
                if (searchResult != null && searchResult.GetDirectoryEntry() is var entry && entry.Guid.IsValidGuid())
                {
                    return await Task.FromResult((searchResult != null, entry.Guid));
                }
                else
                {
                    return await Task.FromResult((false, Guid.Empty));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a failed bind from a wrong password, is logged as an
                // error entry with ID 9904 before falling through to the false result.
                LogHelper.Instance.Write(ex.ToString(), 9904, true, null, MethodBase.GetCurrentMethod()?.DeclaringType?.Name, false);
            }

            return await Task.FromResult((false, Guid.Empty));
        }

        /// <summary>
        /// Retrieves all Active Directory entries that match the specified filter, mapping them to a
        /// list of the specified type.
        /// </summary>
        /// <remarks>
        /// This method connects to the Active Directory using the provided settings, executes a
        /// search with the specified filter, and maps the results to a list of <typeparamref
        /// name="T"/>. Use this method to retrieve multiple Active Directory objects that match a
        /// specific filter criteria.
        /// </remarks>
        /// <typeparam name="T">
        /// The type of object to which the Active Directory entries will be mapped.
        /// </typeparam>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="filter">
        /// The LDAP filter string to apply when searching for Active Directory entries.
        /// </param>
        /// <param name="sizelimit">
        /// The maximum number of Active Directory objects to retrieve. Specify 1 to retrieve only the
        /// first match.
        /// </param>
        ///
        /// <returns>
        /// A tuple with a list of objects of type <typeparamref name="T"/> representing the Active
        /// Directory entries that match the filter, and a message describing any failure.
        /// </returns>
        public async Task<(List<T>, string)> GetAllItemsAsync<T>(ActiveDirectorySettingsDto activeDirectorySettingsItem, string filter, int sizelimit)
        {
            // Returned as the empty list when the search throws, so callers then get an empty list
            // and the exception message rather than null.
            List<T> groupList = [];

            try
            {
                using var resultData = (await GetDirectoryConnectionObjectAsync(activeDirectorySettingsItem))
                    .GetSearcher(filter, sizelimit)
                    .FindAll();

                // On the not-found path the list item is default (null), unlike the exception
                // path, which returns an empty list; callers must handle both.
                if (resultData == null)
                {
                    LogHelper.Instance.Write(
                        $"Message: {"Active Directory'de aranan nesne bulunamadı."} | Filter: {filter} | SizeLimit: {sizelimit}",
                        9032,
                        true,
                        null,
                        MethodBase.GetCurrentMethod()!.DeclaringType!.Name,
                        false);

                    return await Task.FromResult((default(List<T>), "Active Directory'de aranan nesne bulunamadı."));
                }
                else
                {
                    // The mapping extension returns the whole (list, message) tuple, which is
                    // passed through unchanged.
                    return await Task.FromResult(resultData.ToMapList<T>(activeDirectorySettingsItem));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(
                    $"Message: {"Active Directory'de aranan nesne bulunamadı."} | Filter: {filter} | SizeLimit: {sizelimit}",
                    9903,
                    true,
                    null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    false);

                return await Task.FromResult((groupList, ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Retrieves a single Active Directory entry that matches the specified filter, mapping it to
        /// an object of the specified type.
        /// </summary>
        /// <typeparam name="T">
        /// The type of object to which the Active Directory entry will be mapped.
        /// </typeparam>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="filter">
        /// The LDAP filter string used to search for the Active Directory entry.
        /// </param>
        /// <param name="sizelimit">
        /// The maximum number of records to return. The default value is 1.
        /// </param>
        /// <returns>
        /// A tuple with an object of type <typeparamref name="T"/> containing the retrieved Active
        /// Directory entry, or the default value if no matching entry is found, and a message.
        /// </returns>
        public async Task<(T, string)> GetSingleItemAsync<T>(ActiveDirectorySettingsDto activeDirectorySettingsItem, string filter, int sizelimit = 1)
        {
            // Requires T to have a public parameterless constructor; without one this line throws
            // before the try block and the exception reaches the caller.
            T result = (T)Activator.CreateInstance(typeof(T));

            try
            {
                var resultData = (await GetDirectoryConnectionObjectAsync(activeDirectorySettingsItem))
                    .GetSearcher(filter, sizelimit)
                    .FindOne();

                if (resultData == null)
                {
                    LogHelper.Instance.Write(
                        "Message: Active Directory'de aranan nesne bulunamadı. | Filter: " + filter,
                        9032,
                        true,
                        null,
                        MethodBase.GetCurrentMethod().DeclaringType.Name,
                        false);

                    // On both not-found and exception paths the result is default(T), not the
                    // instance created above.
                    return await Task.FromResult((default(T), "Active Directory'de aranan nesne bulunamadı."));
                }
                else
                {
                    return await Task.FromResult((resultData.ToMapSingle<T>(activeDirectorySettingsItem).Item1, string.Empty));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(
                    "Exception: " + ex.ToString() + " | Filter: " + filter,
                    9904,
                    true,
                    null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    false);

                return await Task.FromResult((default(T), ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Retrieves a user entry from Active Directory using the specified connection settings,
        /// filter, and size limit, and maps the result to an instance of the specified type.
        /// </summary>
        /// <remarks>
        /// Use this method to search for a single user in Active Directory based on a filter
        /// expression. The returned object is constructed from the Active Directory entry using the
        /// provided connection settings. Ensure that the filter string is valid according to Active
        /// Directory LDAP query syntax.
        /// </remarks>
        /// <typeparam name="T">
        /// The type of object to which the Active Directory user entry will be mapped.
        /// </typeparam>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="filter">
        /// The LDAP filter string used to search for the user in Active Directory. Must be a valid
        /// LDAP query.
        /// </param>
        /// <param name="sizeLimit">
        /// The maximum number of records to return from the search. Typically set to 1 to retrieve a
        /// single user.
        /// </param>
        /// <returns>
        /// A tuple with an object of type <typeparamref name="T"/> representing the user entry and a
        /// message describing any failure.
        /// </returns>
        public async Task<(T, string)> GetSingleUserAsync<T>(ActiveDirectorySettingsDto activeDirectorySettingsItem, string filter, int sizeLimit)
        {
            try
            {
                // A null FindOne result is passed straight to ToMapSingle, so the not-found
                // behaviour depends on that extension rather than on a check here.
                return await Task.FromResult((await GetDirectoryConnectionObjectAsync(activeDirectorySettingsItem))
                    .GetSearcher(filter, sizeLimit)
                    .FindOne()
                    .ToMapSingle<T>(activeDirectorySettingsItem));
            }
            catch (Exception ex)
            {
                // Uses event ID 9905, the same ID IsUserExistsInDomainAsync logs with.
                LogHelper.Instance.Write(
                    $"Message: {ex.ToString()} | Filter: {filter} | SizeLimit: {sizeLimit}",
                    9905,
                    true,
                    null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    false);

                return await Task.FromResult((default(T), ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Asynchronously determines whether a user exists in the configured domain using the
        /// specified filter and size limit.
        /// </summary>
        /// <remarks>
        /// This method performs an asynchronous search in the specified domain using the provided
        /// filter and size limit. If an error occurs during the search, the method logs the exception
        /// and returns a tuple with a <see langword="false"/> value and an empty string for the
        /// username. Typically, you should specify a filter that uniquely identifies the user to
        /// avoid ambiguous matches.
        /// </remarks>
        /// <typeparam name="T">
        /// The type of object returned by the underlying directory search. Typically represents the
        /// result type of the directory service.
        /// </typeparam>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="filter">
        /// The filter string used to locate the user within the domain. Must be a valid LDAP
        /// query.
        /// </param>
        /// <param name="sizeLimit">
        /// The maximum number of entries to search for. Specify the expected number of results to
        /// optimize performance.
        /// </param>
        /// <returns>
        /// A tuple where the first item is <see langword="true"/> if a user matching the filter is
        /// found in the domain; otherwise, <see langword="false"/>. The second item is the user name
        /// found, or an empty string if no user is found.
        /// </returns>
        public async Task<(bool, string)> IsUserExistsInDomainAsync<T>(ActiveDirectorySettingsDto activeDirectorySettingsItem, string filter, int sizeLimit = 1)
        {
            // T is never used in the body; any type argument gives the same result.
            try
            {
                var searchResult = (await GetDirectoryConnectionObjectAsync(activeDirectorySettingsItem))
                    .GetSearcher(filter, sizeLimit)
                    .FindOne();

                string userName = string.Empty;

                // The user name is read only when the entry has a valid Guid, but the boolean
                // below reports existence by the match alone, so (true, "") is possible.
                if (searchResult is not null && searchResult.GetDirectoryEntry() is var entry && entry.Guid.IsValidGuid())
                    userName = searchResult.GetPropertyValue("sAMAccountName");

                return await Task.FromResult((searchResult is not null, userName));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(
                    $"Message: {ex.ToString()} | Filter: {filter} | SizeLimit: {sizeLimit}",
                    9905,
                    true,
                    null,
                    MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                    false);

                return await Task.FromResult((false, string.Empty));
            }
        }

        #region Private methods
        /// <summary>
        /// Constructs and returns the active directory authentication types based on the provided
        /// <see cref="ActiveDirectorySettingsDto"/>. This method processes the specified settings
        /// and asynchronously returns the corresponding authentication types.
        /// </summary>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the settings used to determine the
        /// authentication types. The object must be valid and contain non-null properties as
        /// required by the processing logic.
        /// </param>
        ///
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the boxed
        /// <see cref="AuthenticationTypes"/> value to use for the connection. If an exception occurs
        /// during processing, the result is <see cref="AuthenticationTypes.Secure"/>.
        /// </returns>
        private async Task<object?> GetConnectionOptionsAsync(ActiveDirectorySettingsDto activeDirectorySettingsItem)
        {
            // Secure requests authenticated binding; with TLS on, Encryption is added to request
            // an encrypted channel.
            try
            {
                return await Task.FromResult(activeDirectorySettingsItem.TLS
                    ? AuthenticationTypes.Encryption | AuthenticationTypes.Secure
                    : AuthenticationTypes.Secure);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9907, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }
            return await Task.FromResult(AuthenticationTypes.Secure);
        }

        /// <summary>
        /// Retrieves a directory connection object based on the provided Active Directory settings.
        /// </summary>
        /// <remarks>
        /// This method establishes a connection to the Active Directory using the parameters specified
        /// in <paramref name="activeDirectorySettingsItem"/>. Ensure that the <see
        /// cref="ActiveDirectorySettingsDto"/> object is properly populated with valid credentials and
        /// connection details before calling this method.
        /// </remarks>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <returns>
        /// A <see cref="DirectoryEntry"/> object representing the connection to the specified Active
        /// Directory based on the provided settings.
        /// </returns>
        internal async Task<DirectoryEntry> GetDirectoryConnectionObjectAsync(ActiveDirectorySettingsDto activeDirectorySettingsItem)
        {
            try
            {
                // The options come back boxed as object and are unboxed by the casts below; a
                // non-AuthenticationTypes value would throw InvalidCastException there.
                var conOptions = await GetConnectionOptionsAsync(activeDirectorySettingsItem);

                // With AdAuthentication off, null user name and password make the bind use the
                // identity of the running process.
                if (activeDirectorySettingsItem.AdAuthentication)
                {
                    // The path carries only host and port with no naming context, so searches
                    // start at the server's default naming context.
                    return await Task.FromResult(new DirectoryEntry(
                        $"LDAP://{activeDirectorySettingsItem.FQDN}:{activeDirectorySettingsItem.Port}",
                        activeDirectorySettingsItem.UserName,
                        activeDirectorySettingsItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        (AuthenticationTypes)conOptions));
                }

                return await Task.FromResult(new DirectoryEntry(
                    $"LDAP://{activeDirectorySettingsItem.FQDN}:{activeDirectorySettingsItem.Port}",
                    null,
                    null,
                    (AuthenticationTypes)conOptions));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9008, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }

            // On failure this returns null, and the callers' chained GetSearcher call then throws,
            // landing in their own catch blocks.
            return default;
        }

        /// <summary>
        /// Escapes the special characters of a value that is placed into an LDAP search filter.
        /// </summary>
        /// <param name="value">The raw value.</param>
        /// <returns>The escaped value, or an empty string when the value is null.</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null becomes an empty string; an empty value is returned as is.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // Escapes the characters that have meaning inside an RFC 4515 filter value as a
            // backslash plus two hex digits, e.g. "a*b(c)" becomes "a\2ab\28c\29".
            var builder = new System.Text.StringBuilder(value.Length);

            foreach (var ch in value)
            {
                switch (ch)
                {
                    // The backslash must be escaped too, or an input backslash would start an
                    // escape sequence of its own.
                    case '\\': builder.Append(@"\5c"); break;
                    case '*': builder.Append(@"\2a"); break;
                    case '(': builder.Append(@"\28"); break;
                    case ')': builder.Append(@"\29"); break;
                    case '\0': builder.Append(@"\00"); break;
                    default: builder.Append(ch); break;
                }
            }

            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// Retrieves all attribute names available for the specified Active Directory class from the
        /// configured domain schema.
        /// </summary>
        /// <remarks>
        /// This method queries the Active Directory schema to list all available attributes for the
        /// specified class type. If the connection to the directory service fails or the schema
        /// cannot be accessed, the method returns an empty list and logs the exception. Typically, you
        /// should verify that the provided settings are valid and that you have sufficient permissions
        /// to access the schema.
        /// </remarks>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="classType">
        /// The name of the Active Directory schema class for which to retrieve attribute names. The
        /// default is "user".
        /// </param>
        /// <returns>
        /// A list of strings containing the names of all available attributes for the specified
        /// Active Directory class. The list is empty if no attributes are found or if an error occurs.
        /// </returns>
        public async Task<List<string>> GetAllAttributes(ActiveDirectorySettingsDto activeDirectorySettingsItem, string classType = "user")
        {
            List<string> allProperties = [];

            try
            {
                // Explicit credentials are used only when TLS is on and both user name and
                // password are set; otherwise the schema is read as the process identity even if
                // credentials were configured.
                var pContext = !activeDirectorySettingsItem.TLS || activeDirectorySettingsItem.UserName.IsNullOrEmpty() || activeDirectorySettingsItem.Password.IsNullOrEmpty()
                    ? new DirectoryContext(DirectoryContextType.Forest, activeDirectorySettingsItem.FQDN)
                    : new DirectoryContext(DirectoryContextType.Forest, activeDirectorySettingsItem.FQDN, activeDirectorySettingsItem.UserName, activeDirectorySettingsItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr));

                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(pContext))
                {
                    // FindClass throws when the class name is not in the schema; that ends in the
                    // catch block and an empty list is returned.
                    foreach (ActiveDirectorySchemaProperty property in schema.FindClass(classType).GetAllProperties())
                    {
                        // GetAllProperties covers both mandatory and optional attributes of the
                        // class, including inherited ones.
                        allProperties.Add(property.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9009, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }

            return await Task.FromResult(allProperties);
        }

        /// <summary>
        /// Retrieves the NetBIOS name of the specified Active Directory domain based on the provided
        /// connection settings.
        /// </summary>
        /// <remarks>
        /// This method connects to the specified Active Directory domain using the provided settings
        /// and queries for the NetBIOS name. If the domain does not have a NetBIOS name or if the
        /// query fails, an empty string is returned. The method logs any exceptions that occur during
        /// the process. This method is asynchronous and should be awaited.
        /// </remarks>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory.
        /// </param>
        /// <param name="rootEntry">
        /// The <see cref="DirectoryEntry"/> representing the root entry of the Active Directory
        /// domain. This entry is used to retrieve the necessary domain information.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the NetBIOS
        /// name of the specified Active Directory domain, or an empty string if the NetBIOS name
        /// cannot be determined.
        /// </returns>
        private async Task<string> GetDomainNetbiosName(ActiveDirectorySettingsDto activeDirectorySettingsItem, DirectoryEntry rootEntry)
        {
            try
            {
                // Defaults to true, so when the domain lookup below throws, the root entry's own
                // distinguished name is used.
                bool isRootDomain = true;

                // Failures of the domain lookup are deliberately swallowed; they only decide which
                // entry provides the naming context.
                try
                {
                    // Get current domain information
                    System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(
                        new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain,
                            activeDirectorySettingsItem.FQDN,
                            activeDirectorySettingsItem.UserName.IsNotNullOrEmpty() ? activeDirectorySettingsItem.UserName : null,
                            activeDirectorySettingsItem.Password.IsNotNullOrEmpty() ? activeDirectorySettingsItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr) : null)
                            );

                    // A domain with no parent is a forest root, whose own DN is the base for the
                    // Configuration partition path.
                    isRootDomain = domain.Parent == null;
                }
                catch { }

                // For a child domain the parent entry's DN is taken; this goes up one level only,
                // so deeper domains resolve to an intermediate DN.
                var pDefaultNamingContextInfo = isRootDomain ? rootEntry.GetPropertyValueAsObject("distinguishedName") : rootEntry.Parent.GetPropertyValueAsObject("distinguishedName");

                if (pDefaultNamingContextInfo == null)
                    return string.Empty;

                var pDefaultNamingContext = pDefaultNamingContextInfo.ToString();

                // crossRef objects under cn=Partitions,cn=Configuration map a naming context DN to
                // the domain's NetBIOS name.
                using (var partitions = new DirectoryEntry($"LDAP://{activeDirectorySettingsItem.FQDN}/cn=Partitions,cn=Configuration,{pDefaultNamingContext}",
                                                           activeDirectorySettingsItem.UserName.IsNotNullOrEmpty()
                                                               ? activeDirectorySettingsItem.UserName
                                                               : null, activeDirectorySettingsItem.Password.IsNotNullOrEmpty()
                                                               ? activeDirectorySettingsItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr)
                                                               : null, rootEntry.AuthenticationType)
                                                               )
                using (var partitionSearcher = new DirectorySearcher(partitions)
                {
                    Filter = $"(&(objectCategory=crossRef)(ncName={rootEntry.Properties["distinguishedName"].Value}))",
                    SearchScope = SearchScope.Subtree
                })
                {
                    partitionSearcher.PropertiesToLoad.Add("nETBIOSName");

                    using var resultData = partitionSearcher.FindAll();

                    // Only the first crossRef match is used; no match gives an empty string, which
                    // GetDomainConfiguration treats as an invalid domain.
                    if (resultData == null || resultData.Count == 0 || resultData[0] == null)
                        return await Task.FromResult(string.Empty);

                    return await Task.FromResult(resultData[0].GetPropertyValue("nETBIOSName"));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9009, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }

            return await Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Retrieves the configuration details of an Active Directory domain based on the provided
        /// settings.
        /// </summary>
        /// <remarks>
        /// This method attempts to connect to the specified Active Directory domain using the
        /// provided settings and retrieves the domain's configuration details. If the connection
        /// fails or the domain cannot be accessed, an empty <see
        /// cref="ActiveDirectoryConfigutionDto"/> object is returned. Ensure that the provided
        /// settings are correct and that the account has sufficient permissions to query the Active
        /// Directory.
        /// </remarks>
        /// <param name="activeDirectorySettingsItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for Active
        /// Directory.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an <see
        /// cref="ActiveDirectoryConfigutionDto"/> object with the domain configuration details, or
        /// an empty <see cref="ActiveDirectoryConfigutionDto"/> if the configuration could not be
        /// retrieved.
        /// </returns>
        public async Task<ActiveDirectoryConfigutionDto> GetDomainConfiguration(ActiveDirectorySettingsDto activeDirectorySettingsItem)
        {
            try
            {
                // The direct cast unboxes the object from GetConnectionOptionsAsync; it always
                // holds an AuthenticationTypes value there.
                AuthenticationTypes conOptions = (AuthenticationTypes)await GetConnectionOptionsAsync(activeDirectorySettingsItem);

                using (DirectoryEntry rootEntry = new(
                    $"LDAP://{activeDirectorySettingsItem.FQDN}:{activeDirectorySettingsItem.Port}",
                    activeDirectorySettingsItem.UserName.IsNotNullOrEmpty() ? activeDirectorySettingsItem.UserName : null,
                    activeDirectorySettingsItem.Password.IsNotNullOrEmpty() ? activeDirectorySettingsItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr) : null,
                    conOptions))
                {
                    // Reading Guid forces the bind, so unreachable servers or bad credentials
                    // throw here and produce an empty, invalid result through the catch block.
                    if (rootEntry == null || !rootEntry.Guid.IsValidGuid())
                        return await Task.FromResult<ActiveDirectoryConfigutionDto>(new());

                    string domainSidValue = string.Empty;
                    var objectSidValue = rootEntry.GetPropertyValueAsObject("objectSid");

                    // objectSid of the domain root is a binary SID; it is rendered in the
                    // S-1-5-21-... string form.
                    if (objectSidValue is not null)
                        domainSidValue = ((byte[])objectSidValue).ToSidString();

                    var netbiosName = await GetDomainNetbiosName(activeDirectorySettingsItem, rootEntry);

                    // Without a NetBIOS name the whole configuration is rejected, even when the
                    // Guid and SID were read.
                    if (netbiosName.IsNullOrEmpty())
                        return await Task.FromResult<ActiveDirectoryConfigutionDto>(new());

                    return await Task.FromResult<ActiveDirectoryConfigutionDto>(new()
                    {
                        IsValid = true,
                        NetbiosName = netbiosName,
                        ObjectGuid = rootEntry.Guid,
                        ObjectSid = domainSidValue
                    });
                };
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9009, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }

            return await Task.FromResult<ActiveDirectoryConfigutionDto>(new());
        }
    }
}

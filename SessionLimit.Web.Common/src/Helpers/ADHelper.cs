/*
 * Looks up Active Directory computers, users, groups and OUs through LdapHelper and turns what it
 * finds into database rows or search DTOs. Each LDAP method maps the domain row to
 * ActiveDirectorySettingsDto with the caller's IMapper and builds a filter. User-typed values go
 * through EscapeLdapFilterValue, and GUIDs go through ConvertGuidToOctetString. The Complete
 * methods map one entry to t_Computers or t_Users, copy identity and audit fields from an existing
 * row when one is given, and return the entry's nested groups and OUs with it. The search methods
 * return at most 100 mapped entries in a ResultItem. GetAllAttributes reads the forest schema
 * directly instead of going through LdapHelper.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Text;
using System.Web;
using AutoMapper;
using SessionLimit.Model.DTOs;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;

namespace SessionLimit.Web.Common.Helpers {
    /// <summary>
    /// Keeps no fields, so every call works only from its arguments; other helpers here are reached
    /// the same way through Singleton .Instance.
    /// </summary>
    public class ADHelper : Singleton<ADHelper>
    {
        /// <summary>
        /// Turns a GUID string into the escaped byte form that an LDAP filter on objectGUID needs.
        /// Guid.ToByteArray puts the first three fields in little-endian order, which matches how
        /// AD stores the attribute. For example, 00112233-4455-6677-8899-aabbccddeeff becomes
        /// \33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff. The result is always 16 escapes of
        /// three characters each. new Guid throws on a malformed string, so callers check
        /// IsValidGuid first.
        /// </summary>
        internal string ConvertGuidToOctetString(string objectGuid)
        {
            Guid objectGuidAsGuid = new Guid(objectGuid);
            byte[] byteGuid = objectGuidAsGuid.ToByteArray();
            string queryGuid = "";
            foreach (byte b in byteGuid)
            {
                queryGuid += @"\" + b.ToString("x2");
            }

            return queryGuid;
        }

        /// <summary>
        /// Replaces the five characters that carry meaning inside an LDAP filter value with
        /// backslash-hex escapes, so user input cannot add wildcards or close a clause. For
        /// example, a*(b) becomes a\2a\28b\29. Every other character passes through unchanged, and
        /// null comes back as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Returns null when no AD entry matches or when anything throws. The second case is logged
        /// with code 9011.
        /// </summary>
        public async Task<ADComputerGroupAndOUDto?> CompleteComputerInformation(ADComputerRequestDto pComputer, t_Domains oRowDomain, IMapper _mapper, bool pIsUpdateLastHeartBeat, t_Computers existingRow = null)
        {
            try
            {
                ADComputerGroupAndOUDto result = null;

                (LdapResponseDto Item1, string fullPath) result1 = (null, "");
                // A valid GUID is the exact key, so it is tried first. The name search is a
                // fallback for when no entry has that GUID, such as when the stored GUID is stale.
                if (pComputer.ObjectGuid.IsValidGuid())
                {
                    result1 = await LdapHelper.Instance.GetSingleItemAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(oRowDomain), ("(&(objectClass=computer)(objectGUID=" + ConvertGuidToOctetString(pComputer.ObjectGuid) + "))"));
                    if (result1.Item1 == null)
                    {
                        result1 = await LdapHelper.Instance.GetSingleItemAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(oRowDomain), "(&(objectClass=computer)(name=" + EscapeLdapFilterValue(pComputer.ComputerName) + "))");
                    }
                }
                else
                {
                    result1 = await LdapHelper.Instance.GetSingleItemAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(oRowDomain), "(&(objectClass=computer)(name=" + EscapeLdapFilterValue(pComputer.ComputerName) + "))");
                }

                // No entry at all gives null. Callers can't tell this apart from the failure path
                // below.
                if (result1.Item1 == null)
                {
                    return await Task.FromResult(result);
                }

                result = new ADComputerGroupAndOUDto();

                // The entry was found but has no usable GUID. The caller gets back its own
                // existingRow, which may be null, and no OUs or groups.
                if (result1.Item1.ObjectGUID.IsValidGuid() == false)
                {
                    result.Computer = existingRow;
                    return await Task.FromResult(result);
                }

                var dbComputer = _mapper.Map<t_Computers>(result1.Item1);

                var now = DateTime.UtcNow;
                // pUserUID is a new random GUID on every call. It is written as CreatedBy or
                // ModifiedBy and is not tied to any account.
                var pUserUID = Guid.NewGuid();

                // Updating keeps the row's Id and creation audit from existingRow, so the mapped
                // row replaces it in place and does not become a new record. Fields the mapper
                // filled from AD are kept, and the request supplies only IP, domain and
                // ComputerUId.
                if (existingRow != null)
                {
                    dbComputer.Id = existingRow.Id;
                    dbComputer.CreatedAt = existingRow.CreatedAt;
                    dbComputer.CreatedBy = existingRow.CreatedBy;
                    dbComputer.ModifiedAt = now;
                    dbComputer.ModifiedBy = pUserUID;
                    dbComputer.LastADSyncTime = now;
                    dbComputer.IpAddress = pComputer.IPAddress;
                    dbComputer.DomainId = oRowDomain.Id;
                    dbComputer.ComputerUId = pComputer.ComputerUId;
                    // The heartbeat moves only when the caller asks. Otherwise the last stored
                    // value is carried over, so an AD re-sync alone does not count as the computer
                    // being alive.
                    if (pIsUpdateLastHeartBeat)
                    {
                        dbComputer.LastHeartBeat = now;
                    }
                    else
                    {
                        dbComputer.LastHeartBeat = existingRow.LastHeartBeat;
                    }
                }
                else
                {
                    // A new row leaves Id as the mapper set it and sets only the Created fields.
                    // When no heartbeat update is asked for, it still gets the current UTC time.
                    dbComputer.CreatedAt = now;
                    dbComputer.CreatedBy = pUserUID;
                    dbComputer.LastADSyncTime = now;
                    dbComputer.IpAddress = pComputer.IPAddress;
                    dbComputer.DomainId = oRowDomain.Id;
                    dbComputer.ComputerUId = pComputer.ComputerUId;
                    if (pIsUpdateLastHeartBeat)
                    {
                        dbComputer.LastHeartBeat = now;
                    }
                    else if (existingRow != null)
                    {
                        dbComputer.LastHeartBeat = existingRow.LastHeartBeat;
                    }
                    else
                    {
                        dbComputer.LastHeartBeat = DateTime.UtcNow;
                    }
                }

                result.Computer = dbComputer;
                result.ComputerOUs = result1.Item1.NestedOUs;
                result.ComputerGroups = result1.Item1.NestedGroups;

                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write($"Exception: " + ex + " | Computer Request: " + pComputer.Serialize(), 9011, true);
            }

            return await Task.FromResult<ADComputerGroupAndOUDto?>(null);
        }

        /// <summary>
        /// Picks the search key from the request, maps the single AD entry to t_Users and merges it
        /// with existingRow when given. Any exception is logged with code 9012 and gives null.
        /// </summary>
        public async Task<ADUserGroupAndOUDto?> CompleteUserInformation(ADUserRequestDto pUser, t_Domains oRowDomain, IMapper _mapper, t_Users existingRow = null)
        {
            try
            {
                ADUserGroupAndOUDto result = new ADUserGroupAndOUDto();

                // SID is used when present. Otherwise sAMAccountName is used, with everything from
                // the first " (" removed, so a display form like abc (x) searches for abc.
                string pQuery = pUser.UserSID.IsNotNullOrEmpty() ? "(&(objectClass=user)(objectSID=" + EscapeLdapFilterValue(pUser.UserSID) + "))" : "(&(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(pUser.SamAccountName.Contains(" (") ? pUser.SamAccountName.Substring(0, pUser.SamAccountName.IndexOf(" (")) : pUser.SamAccountName) + "))";

                var result1 = await LdapHelper.Instance.GetSingleItemAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(oRowDomain), pQuery);
                // An entry with no valid GUID is not mapped. The caller gets existingRow back
                // unchanged and no groups or OUs.
                if (result1.Item1.ObjectGUID.IsValidGuid() == false)
                {
                    result.User = existingRow;
                    return await Task.FromResult(result);
                }

                var dbUser = _mapper.Map<t_Users>(result1.Item1);

                // Logon dates before 1900 are treated as no logon, and both logon fields are
                // cleared so no such date reaches the row.
                if (dbUser.LastLogon != null && dbUser.LastLogon.Value.Year < 1900)
                {
                    dbUser.LastLogon = null;
                    dbUser.LastLogonTimeStamp = null;
                }

                var now = DateTime.UtcNow;
                var pUserUID = Guid.NewGuid();

                // For a known user, the local fields that AD does not hold are kept:
                // UserTypeScopeId and IsAgentUser. Only AD-sourced fields are refreshed.
                if (existingRow != null)
                {
                    dbUser.Id = existingRow.Id;
                    dbUser.CreatedAt = existingRow.CreatedAt;
                    dbUser.CreatedBy = existingRow.CreatedBy;
                    dbUser.LastADSyncTime = now;
                    dbUser.DomainId = oRowDomain.Id;
                    dbUser.UserTypeScopeId = existingRow.UserTypeScopeId;
                    // Setting IsDeleted to 0 here marks a row that was soft-deleted as active
                    // again once AD returns it.
                    dbUser.IsDeleted = 0;
                    dbUser.IsAgentUser = existingRow.IsAgentUser;

                }
                else
                {
                    // New users start with UserTypeEnum.None until some other code gives them a
                    // type.
                    dbUser.UserTypeScopeId = (long)UserTypeEnum.None;
                    dbUser.CreatedAt = now;
                    dbUser.CreatedBy = pUserUID;
                    dbUser.LastADSyncTime = now;
                    dbUser.DomainId = oRowDomain.Id;
                    dbUser.IsDeleted = 0;
                }

                result.User = dbUser;
                result.UserGroups = result1.Item1.NestedGroups;
                result.UserOUs = result1.Item1.NestedOUs;

                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write($"Exception: " + ex + " | Computer Request: " + pUser.Serialize(), 9012, true);
            }

            return await Task.FromResult<ADUserGroupAndOUDto?>(null);
        }
        /// <summary>
        /// Finds users and groups whose sAMAccountName contains the search text and returns them as
        /// ADSearchResponseDto items. A failure is logged and gives a default ResultItem, not an
        /// exception.
        /// </summary>
        public async Task<ResultItem> SearchUserAndGroupInformation(string pUserSearchKey, t_Domains pRowDomain, IMapper _mapper)
        {
            try
            {
                // The text is escaped before the * wildcards are added around it, so a * typed by
                // the user matches only a literal asterisk.
                string searchKey = EscapeLdapFilterValue(pUserSearchKey);

                // An OR of two ANDs: person-class user objects, or groups, with the substring
                // match on sAMAccountName.
                string pQuery = $"(" +
                $"|" +
                $"(" +
                $"&" +
                $"(objectCategory=user)" +
                $"(objectClass=person)" +
                $"(sAMAccountName=*{searchKey}*)" +
                $")" +
                $"(" +
                $"&" +
                $"(objectClass=group)" +
                $"(sAMAccountName=*{searchKey}*)" +
                $")" +
                $")";

                (List<LdapResponseDto> Item1, string fullPath) result1 = await LdapHelper.Instance.GetAllItemsAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(pRowDomain), pQuery, sizelimit: 100);
                // LdapHelper is capped at 100 entries, so a broad search returns only part of the
                // matches.
                var results = _mapper.Map<List<ADSearchResponseDto>>(result1.Item1);
                return await Task.FromResult(new ResultItem(true, results));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write($"Exception: " + ex + " | User Request: " + pUserSearchKey.Serialize(), 9012, true);
            }

            return await Task.FromResult(new ResultItem());
        }

        /// <summary>
        /// Lists every property name the forest schema defines for the user class. The forest is
        /// named by the domain's FQDN.
        /// </summary>
        public async Task<List<string>> GetAllAttributes(t_Domains domains)
        {
            var results = new List<string>();

            try
            {
                DirectoryContext context;
                // Explicit credentials are used only when AD authentication is on and both name
                // and password are set. The stored password is decrypted first; otherwise the
                // process identity connects.
                if (domains.AdAuthentication && domains.UserName.IsNotNullOrEmpty() && domains.Password.IsNotNullOrEmpty())
                    context = new DirectoryContext(DirectoryContextType.Forest, domains.FQDN, domains.UserName, domains.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr));
                else
                    context = new DirectoryContext(DirectoryContextType.Forest, domains.FQDN);

                // Any failure from here on is swallowed. The method then returns whatever names
                // were collected, which may be an empty list.
                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(context))
                {
                    ActiveDirectorySchemaClass schemaClass = schema.FindClass("user");

                    foreach (ActiveDirectorySchemaProperty property in schemaClass.GetAllProperties())
                    {
                        results.Add(property.Name);
                    }
                }


            }
            catch
            {
            }

            return await Task.FromResult(results);
        }

        /// <summary>
        /// Like SearchUserAndGroupInformation, but also matches organizational units by name. Each
        /// type also accepts an exact distinguishedName, so a DN picked earlier can be looked up
        /// again.
        /// </summary>
        public async Task<ResultItem> SearchUserAndGroupOrOUInformation(string pUserSearchKey, t_Domains pRowDomain, IMapper _mapper)
        {
            try
            {
                string searchKey = EscapeLdapFilterValue(pUserSearchKey);

                // The userAccountControl clause uses the LDAP bitwise-AND matching rule with flag
                // 2, the account-disabled bit. It drops disabled users from the results; groups
                // and OUs have no such filter.
                string pQuery = $"(" +
                $"  |" +
                $"    (" +
                $"        &" +
                $"            (objectCategory=user)" +
                $"            (objectClass=person)" +
                $"            (|(sAMAccountName=*{searchKey}*)(distinguishedName={searchKey}))" +
                $"            (!(userAccountControl:1.2.840.113556.1.4.803:=2))" +
                $"    )" +
                $"    (" +
                $"        &" +
                $"            (objectClass=group)" +
                $"            (|(sAMAccountName=*{searchKey}*)(distinguishedName={searchKey}))" +
                $"    )" +
                $"    (" +
                $"        &" +
                $"            (objectClass=organizationalUnit)" +
                $"            (|(name=*{searchKey}*)(distinguishedName={searchKey}))" +
                $"    )" +
                $")";

                (List<LdapResponseDto> Item1, string fullPath) result1 = await LdapHelper.Instance.GetAllItemsAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(pRowDomain), pQuery, sizelimit: 100);
                var results = _mapper.Map<List<ADSearchResponseDto>>(result1.Item1);
                return await Task.FromResult(new ResultItem(true, results));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write($"Exception: " + ex + $" Search: {pUserSearchKey}", 9012, true);
            }

            return await Task.FromResult(new ResultItem());
        }

        /// <summary>
        /// Searches for computers and OUs by name and groups by sAMAccountName, each as a
        /// substring. At most 100 entries come back; a failure logs only the exception and gives a
        /// default ResultItem.
        /// </summary>
        public async Task<ResultItem> SearchComputerAndGroupOrOUInformation(string pUserSearchKey, t_Domains pRowDomain, IMapper _mapper)
        {
            try
            {
                string searchKey = EscapeLdapFilterValue(pUserSearchKey);

                string pQuery = $"(" +
                $"  |" +
                $"    (" +
                $"        &" +
                $"            (objectClass=computer)" +
                $"            (name=*{searchKey}*)" +
                $"    )" +
                $"    (" +
                $"        &" +
                $"            (objectClass=group)" +
                $"            (sAMAccountName=*{searchKey}*)" +
                $"    )" +
                $"    (" +
                $"        &" +
                $"            (objectClass=organizationalUnit)" +
                $"            (name=*{searchKey}*)" +
                $"    )" +
                $"    (" +
                $"        &" +
                $"            (objectClass=organizationalUnit)" +
                $"            (|(name=*{searchKey}*)(distinguishedName={searchKey}))" +
                $"    )" +
                $")";

                (List<LdapResponseDto> Item1, string fullPath) result1 = await LdapHelper.Instance.GetAllItemsAsync<LdapResponseDto>(_mapper.Map<ActiveDirectorySettingsDto>(pRowDomain), pQuery, sizelimit: 100);
                var results = _mapper.Map<List<ADSearchResponseDto>>(result1.Item1);
                return await Task.FromResult(new ResultItem(true, results));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 9012, true);
            }

            return await Task.FromResult(new ResultItem());
        }
    }
}

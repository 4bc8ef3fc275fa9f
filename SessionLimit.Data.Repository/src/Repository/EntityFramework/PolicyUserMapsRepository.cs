/*
 * Reads and shapes the session-limit policy data from the Entity Framework context for dashboard
 * counts, a searchable and sortable listing, and a cached rule set. GetPolicyUserMapsCount counts
 * live agent users, protected groups and protected organisational units with four separate
 * queries. GetPaginationData builds one query over the vw_Limitations view through global search,
 * per-column filters, ordering and paging, then writes the total and rows back into the caller's
 * PaginationItem. SetCachePolicyUserMaps and GetCachePolicyUserMaps share one cache key: the
 * setter stores a (true, null) placeholder before querying and swaps in the loaded list
 * afterwards. GetPolicyUserMapsForCache runs the same query with more navigations loaded and does
 * not touch the cache.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Models.View;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    /// <summary>
    /// Gets base CRUD for t_PolicyUserMaps from EntityFrameworkRepositoryBase and adds read queries
    /// that span users, AD objects, views and policies.
    /// </summary>
    public class PolicyUserMapsRepository : EntityFrameworkRepositoryBase<t_PolicyUserMaps, SessionLimit20Arge>, IPolicyUserMapsRepository
    {
        /// <summary>
        /// Holds the same context passed to the base class, so queries here can reach any DbSet and
        /// not just t_PolicyUserMaps.
        /// </summary>
        private readonly SessionLimit20Arge sessionLimit20;
        public PolicyUserMapsRepository(SessionLimit20Arge dbContext)
        : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }

        /// <summary>
        /// Runs four no-tracking count queries one after another and returns them in a
        /// DashboardCartDto inside a successful ResultItem. No try block is used, so a database
        /// error reaches the caller as an exception.
        /// </summary>
        public async Task<ResultItem> GetPolicyUserMapsCount()
        {
            // Both user counts include agent users only; protected and unprotected differ only in
            // the user type, Protected or Unprotected.
            int protectedUserCount = await sessionLimit20.t_Users.AsNoTracking().CountAsync(p => p.IsDeleted == 0 && p.IsAgentUser.HasValue && p.IsAgentUser.Value && p.UserTypeScopeId == (long)UserTypeEnum.Protected);
            int unprotectedUserCount = await sessionLimit20.t_Users.AsNoTracking().CountAsync(p => p.IsDeleted == 0 && p.IsAgentUser.HasValue && p.IsAgentUser.Value && p.UserTypeScopeId == (long)UserTypeEnum.Unprotected);
            // Groups and units count as protected when their protection scope equals the Protected
            // user type value.
            int protectedGroupCount = await sessionLimit20.t_ADObjects.AsNoTracking().CountAsync(p => p.ADObjectTypeScopeId == (long)ADObjectTypeEnum.Group && p.ProtectionScopeId == (long)UserTypeEnum.Protected &&  p.IsDeleted == 0);
            // Same as the group count but for organisational units; both also exclude soft-deleted
            // rows.
            int protectedOUCount = await sessionLimit20.t_ADObjects.AsNoTracking().CountAsync(p => p.ADObjectTypeScopeId == (long)ADObjectTypeEnum.OrganisationalUnit && p.ProtectionScopeId == (long)UserTypeEnum.Protected && p.IsDeleted == 0);
            DashboardCartDto oMyClass = new DashboardCartDto
            {
                ProtectedUserCount = protectedUserCount,
                UnprotectedUserCount = unprotectedUserCount,
                ProtectedGroupCount = protectedGroupCount,
                ProtectedOUCount = protectedOUCount,
            };
            // The ResultItem is already built, so awaiting Task.FromResult only hands it back.
            return await Task.FromResult(new ResultItem(true, oMyClass));
        }


        /// <summary>
        /// Session Protection verilerinin Dto şeklinde sayfalanılarak and or filitre yapısıyla birlikte dönen metottur.
        /// </summary>
        /// <returns>Session Protection veriler sayfalanılmış bir şekilde dönülür.(ResultItem)</returns>
        public async Task<ResultItem> GetPaginationData(PaginationItem<LimitationSearchDto> pItem, bool pagination)
        {

            // Any exception in the query building below, including malformed filter JSON or a
            // non-numeric id, is caught and turned into a failed ResultItem.
            try
            {
                // Starts from the limitations view without change tracking; every later step
                // narrows or orders this one query.
                IQueryable<vw_Limitations> query = sessionLimit20.vw_Limitations.AsNoTracking().AsQueryable();
                #region Globalsearch
                // Global search runs whether or not pagination is requested, unlike the column
                // filters below.
                if (pItem.GlobalSearch.IsNotNullOrEmpty())
                {
                    pItem.GlobalSearch.ToFirstCharUpper();
                    if (pItem.GlobalSearch.IsNotNullOrEmpty())
                    {
                        // The term is lowercased once and compared to lowercased columns, giving a
                        // case-insensitive substring match.
                        var oVal = pItem.GlobalSearch.ToLower();

                        // A row is kept if any one of the seven columns contains the term; for
                        // example "adm" keeps a row whose GroupName is "Domain Admins". GroupName
                        // and PolicyName get explicit null checks before lowering.
                        query = query.Where(x => x.GroupName != null && x.GroupName.ToLower().Contains(oVal)
                        || x.PolicyName != null && x.PolicyName.ToLower().Contains(oVal)
                        || x.AdObjectTypeScopeName.ToLower().Contains(oVal)
                        || x.ProtectionTypeScopeName.ToLower().Contains(oVal)
                        || x.FQDN.ToLower().Contains(oVal)
                        || x.SamAccountName.ToLower().Contains(oVal)
                        || x.PolicyUserMapIsProtected.ToLower().Contains(oVal)
                        );
                    }
                }
                #endregion
                #region Filter
                // Column filters and custom filters run only when pagination is true; an unpaged
                // call gets just global search and ordering.
                if (pagination)
                {

                    if (pItem.Filters != null)
                    {
                        // Each filter value is JSON text holding a value and a matchMode; only
                        // value decides the match.
                        foreach (var item in pItem.Filters)
                        {
                            // The key's first letter is capitalised so a client key such as "fqdn"
                            // lands on the "Fqdn" case.
                            var key = item.Key.ToFirstCharUpper();
                            dynamic value = JObject.Parse(Convert.ToString(item.Value));
                            string stringValue = value.value;
                            var oVal = stringValue.ToLowerEng();
                            var matchMode = ((string)value.matchMode).ToFirstCharUpper();
                            // An empty or missing value leaves the query unchanged for that
                            // column.
                            if (!stringValue.IsNullOrEmpty())
                            {
                                switch (key)
                                {
                                    // The Id filter stays a database predicate; a non-numeric
                                    // value makes Convert.ToInt64 throw, which ends in the catch
                                    // block.
                                    case "Id":
                                        var id = Convert.ToInt64(stringValue);
                                        query = query.Where(x => x.Id == id);
                                        break;

                                    case "AdObjectTypeScopeId":
                                        var adObjectTypeId = Convert.ToInt64(stringValue);
                                        // AsEnumerable moves evaluation into memory: this filter
                                        // and every later filter, the count, the ordering and the
                                        // paging run over the loaded rows, and AsQueryable only
                                        // wraps them again.
                                        query = query.AsEnumerable().Where(x => x.AdObjectTypeScopeId == adObjectTypeId).AsQueryable();
                                        break;
                                    // Substring match on the lowered name; a null GroupName never
                                    // matches.
                                    case "GroupName":
                                        query = query.AsEnumerable().Where(x => x.GroupName != null && x.GroupName.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    case "PolicyName":
                                        query = query.AsEnumerable().Where(x => x.PolicyName != null && x.PolicyName.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    case "AdObjectTypeScopeName":
                                        query = query.AsEnumerable().Where(x => x.AdObjectTypeScopeName.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    // Exact match on the numeric protection type id, parsed from
                                    // the filter string.
                                    case "ProtectionTypeScopeId":
                                        var filter = Convert.ToInt64(stringValue);
                                        query = query.AsEnumerable().Where(x => x.ProtectionTypeScopeId == filter).AsQueryable();
                                        break;
                                    case "ProtectionTypeScopeName":
                                        query = query.AsEnumerable().Where(x => x.ProtectionTypeScopeName.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    // The client key "Fqdn" filters the FQDN column.
                                    case "Fqdn":
                                        query = query.AsEnumerable().Where(x => x.FQDN.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    case "SamAccountName":
                                        query = query.AsEnumerable().Where(x => x.SamAccountName.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    // Substring match against the lowercased protection state text
                                    // stored in the view.
                                    case "PolicyUserMapIsProtected":
                                        query = query.AsEnumerable().Where(x => x.PolicyUserMapIsProtected.ToLower().Contains(oVal)).AsQueryable();
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    // Custom filters are plain Field and Value pairs, without the JSON wrapper
                    // used by Filters above.
                    if (pItem.CustomFilter != null)
                    {
                        for (int j = 0; j < pItem.CustomFilter.Length; j++)
                        {
                            var houseFilter = pItem.CustomFilter[j];
                            var key = houseFilter.Field.ToFirstCharUpper();
                            var value = houseFilter.Value;
                            // A null value, or one whose string form is empty, skips that custom
                            // filter.
                            if (value != null)
                            {
                                if (!value.ToString().IsNullOrEmpty())
                                {
                                    switch (key)
                                    {

                                        // Unlike the Id case in Filters, this Id match is done in
                                        // memory.
                                        case "Id":
                                            var userId = Convert.ToInt64(value);
                                            query = query.AsEnumerable().Where(x => x.Id == userId).AsQueryable();
                                            break;
                                        case "AdObjectTypeScopeName":
                                            // Text values are lowered with ToLowerEng before the
                                            // substring match, as in the Filters block.
                                            var value7 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.AdObjectTypeScopeName.ToLower().Contains(value7)).AsQueryable();
                                            break;
                                        case "ProtectionTypeScopeName":
                                            var value8 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.ProtectionTypeScopeName.ToLower().Contains(value8)).AsQueryable();
                                            break;
                                        case "PolicyUserMapIsProtected":
                                            var value1 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.PolicyUserMapIsProtected.ToLower().Contains(value1)).AsQueryable();
                                            break;
                                        case "PolicyName":
                                            var value2 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.PolicyName != null && x.PolicyName.ToLower().Contains(value2)).AsQueryable();
                                            break;
                                        case "GroupName":
                                            var value3 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.GroupName != null && x.GroupName.ToLower().Contains(value3)).AsQueryable();
                                            break;
                                        case "Fqdn":
                                            var value4 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.FQDN.ToLower().Contains(value4)).AsQueryable();
                                            break;
                                        case "SamAccountName":
                                            var value5 = Convert.ToString(value).ToLowerEng();
                                            query = query.AsEnumerable().Where(x => x.SamAccountName.ToLower().Contains(value5)).AsQueryable();
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                // Default order is protection type, then AD object type. A sort request below
                // starts its first key with OrderBy, which replaces this order.
                query = query?.OrderBy(p => p.ProtectionTypeScopeId).ThenBy(p=>p.AdObjectTypeScopeId);
                // Projects each view row to a LimitationSearchDto; sorting and paging below work
                // on the DTO property names.
                var query6 = query.AsQueryable().Select(p => new LimitationSearchDto()
                {
                    Id = p.Id,
                    AdObjectTypeScopeId = p.AdObjectTypeScopeId,
                    AdObjectTypeScopeName = p.AdObjectTypeScopeName,
                    FQDN = p.FQDN,
                    ProtectionTypeScopeId = p.ProtectionTypeScopeId,
                    ProtectionTypeScopeName = p.ProtectionTypeScopeName,
                    SamAccountName = p.SamAccountName,
                    PolicyName = p.PolicyName,
                    PolicyId = p.PolicyId,
                    ObjectGuid = p.ObjectGuid,
                    PolicyEnable = p.PolicyEnable,
                    PolicyUserMapIsProtected = p.PolicyUserMapIsProtected,
                    GroupName = p.GroupName
                });
                // The total is counted after all filters and before paging, so 53 matches with a
                // page size of 10 gives TotalRowCount 53 and 10 rows.
                pItem.TotalRowCount = query6.AsQueryable().Select(p => p.Id).Count();
                // Sort keys are applied in the order they appear in MultiSortMeta.
                if (pItem.MultiSortMeta?.Count > 0)
                {
                    for (int i = 0; i < pItem.MultiSortMeta.Count; i++)
                    {
                        var meta = pItem.MultiSortMeta[i];
                        // The field's first letter is capitalised; a null field becomes null here
                        // and falls to the default "Id".
                        var oSortName = meta.Field?.ToFirstCharUpper();
                        switch (oSortName)
                        {
                            case "AdObjectTypeScopeId":
                                oSortName = "AdObjectTypeScopeId";
                                break;
                            case "AdObjectTypeScopeName":
                                oSortName = "AdObjectTypeScopeName";
                                break;
                            // "Fqdn" is the only client name that differs from its DTO property,
                            // FQDN; every name not listed sorts by Id.
                            case "Fqdn":
                                oSortName = "FQDN";
                                break;
                            case "ProtectionTypeScopeId":
                                oSortName = "ProtectionTypeScopeId";
                                break;
                            case "ProtectionTypeScopeName":
                                oSortName = "ProtectionTypeScopeName";
                                break;
                            case "SamAccountName":
                                oSortName = "SamAccountName";
                                break;
                            case "PolicyUserMapIsProtected":
                                oSortName = "PolicyUserMapIsProtected";
                                break;
                            case "PolicyName":
                                oSortName = "PolicyName";
                                break;
                            case "GroupName":
                                oSortName = "GroupName";
                                break;
                            default:
                                oSortName = "Id";
                                break;
                        }
                        // Order 1 means ascending; any other value sorts descending.
                        var oSortOrder = meta.Order == 1 ? "ThenBy" : "ThenByDescending";
                        if (i == 0)
                        {
                            // The first key starts a new ordering and each later key adds a
                            // tie-breaker, so keys [GroupName asc, Id desc] give OrderBy GroupName
                            // then ThenByDescending Id.
                            oSortOrder = meta.Order == 1 ? "OrderBy" : "OrderByDescending";
                        }
                        // ToApplyOrder gets the property name and the LINQ method name as strings.
                        query6 = query6 != null ? query6.ToApplyOrder(oSortName, oSortOrder) : null;
                    }
                }
                // CurPage counts from 1: CurPage 3 with PageSize 20 skips 40 rows and takes 20.
                // Without pagination the full ordered set is returned.
                var resultList = pagination ? query6.Skip((pItem.CurPage - 1) * pItem.PageSize).Take(pItem.PageSize) : query6;

                // Rows holds the query, not a list; it runs when the caller enumerates it, after
                // this method and its try block have returned.
                pItem.Rows = resultList;
                return await Task.FromResult(new ResultItem(true, pItem));
            }
            catch (Exception ex)
            {
                // Logs the full exception text with code 7100 and this class's name.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 7100, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                // The failure result carries no data, only the generic error message constant.
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred));
            }
        }


        /// <summary>
        /// PolicyUserMapCache her yenilendiğinde eski cache silinir ve yeni oluşan cache kaydedilir.
        /// </summary>
        public async Task<List<t_PolicyUserMaps>> SetCachePolicyUserMaps()
        {
            // The key is the product GUID plus a fixed suffix and is shared with
            // GetCachePolicyUserMaps.
            string oCacheKey = ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMaps";
            var oRes = CacheHelper.Get<(bool reset, List<t_PolicyUserMaps> data)>(oCacheKey);
            // A true reset flag means a finished list or the load placeholder is cached; its data
            // goes back unchanged, which is null while the placeholder is in place.
            if (oRes.reset)
                return oRes.data;

            // The one-day placeholder is stored before the query, so a call made during the load
            // returns at the check above instead of starting a second load.
            new CachedItem<(bool, List<t_PolicyUserMaps>)>(oCacheKey, (true, null), CacheDurationEnum.Day01);
            // Navigation paths loaded for the rule set: the user, the policy's computer maps and
            // IP policies, and the AD object's maps.
            List<string> includes = new List<string>
            {
                "User",
                "Policy.PolicyComputerMaps",
                "Policy.IPPolicies",
                "ADObject.ADObjectMaps",
            };
            var oQuery = sessionLimit20.t_PolicyUserMaps.AsNoTracking().AsQueryable();
            foreach (var item in includes)
            {
                // Each Include is added with split queries, so every collection is loaded by its
                // own SQL statement rather than one wide join.
                oQuery = oQuery.Include(item).AsSplitQuery().DefaultIfEmpty();
            }
            List<t_PolicyUserMaps> data;
            try
            {
                // Keeps only maps that are not deleted and protected, whose policy exists, is not
                // deleted and is enabled. The projection copies just the limit flags, limits and
                // priority of the policy, and only non-deleted computer maps, IP policies and AD
                // object maps.
                data = await oQuery.Where(p => p.IsDeleted == 0 && p.IsProtected && p.Policy != null && p.Policy.IsDeleted == 0 && p.Policy.EnableValue)
                   .Select(p => new t_PolicyUserMaps
                   {
                       Id = p.Id,
                       User = p.User != null ? new t_Users
                       {
                           Id = p.User.Id,
                           UserTypeScopeId = p.User.UserTypeScopeId
                       } : null,
                       UserId = p.User != null ? p.User.Id : default(long?),
                       PolicyId = p.PolicyId,
                       ADObjectId = p.ADObjectId,
                       IsProtected = p.IsProtected,
                       Policy = new t_Policies
                       {
                           RemoteLimitEnabled = p.Policy.RemoteLimitEnabled,
                           RemoteLimit = p.Policy.RemoteLimit,
                           InteractiveLimitEnabled = p.Policy.InteractiveLimitEnabled,
                           InteractiveLimit = p.Policy.InteractiveLimit,
                           EnableValue = p.Policy.EnableValue,
                           PriorityOrder = p.Policy.PriorityOrder,
                           PolicyComputerMaps = p.Policy.PolicyComputerMaps.Where(a => a.IsDeleted == 0).Select(p => new t_PolicyComputerMaps
                           {
                               Id = p.Id,
                               ComputerId = p.ComputerId,
                               ADObjectId = p.ADObjectId,
                               RemoteLimitEnabled = p.RemoteLimitEnabled,
                               InteractiveLimitEnabled = p.InteractiveLimitEnabled,
                           }).ToList(),
                           IPPolicies = p.Policy.IPPolicies.Where(a => a.IsDeleted == 0).Select(p => new t_IPPolicies
                           {
                               Id = p.Id,
                               IPRangeStart = p.IPRangeStart,
                               RemoteLimitEnabled = p.RemoteLimitEnabled,
                               InteractiveLimitEnabled = p.InteractiveLimitEnabled,
                               IPTypeScopeId = p.IPTypeScopeId,
                               IPSubnetRange = p.IPSubnetRange,
                               IPRangeEnd = p.IPRangeEnd
                           }).ToList(),
                       },
                       ADObject = p.ADObject != null ? new t_ADObjects
                       {
                           Id = p.ADObject.Id,
                           ProtectionScopeId = p.ADObject.ProtectionScopeId,
                           ADObjectMaps = p.ADObject.ADObjectMaps.Where(a => a.IsDeleted == 0).ToList(),
                       } : null
                   })
                   .ToListAsync();
            }
            catch
            {
                // A failed load drops the placeholder, so the next call loads again.
                CacheHelper.Remove(oCacheKey);
                throw;
            }

            // The placeholder is removed and the loaded list is stored under the same key for one
            // day; the list returned is the one placed in the cache.
            CacheHelper.Remove(oCacheKey);
            new CachedItem<(bool, List<t_PolicyUserMaps>)>(oCacheKey, (true, data), CacheDurationEnum.Day01);
            return data;
        }

        public async Task<List<t_PolicyUserMaps>> GetCachePolicyUserMaps()
        {
            // Same key as SetCachePolicyUserMaps, so this reads whatever that method or another
            // writer last stored.
            string oCacheKey = ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMaps";
            // CacheVersionService stores the plain list of GetPolicyUserMapsForCache under this key,
            // SetCachePolicyUserMaps a (loaded, list) tuple; either is read.
            var data = CacheHelper.Get<List<t_PolicyUserMaps>>(oCacheKey) ?? CacheHelper.Get<(bool reset, List<t_PolicyUserMaps> data)>(oCacheKey).data;
            // Returns null when nothing is cached or while the load placeholder is present; no
            // database query is made here.
            return await Task.FromResult(data);
        }
        /// <summary>
        /// Runs the same filter and projection as SetCachePolicyUserMaps, but loads each computer
        /// map's Computer and ADObject too and neither reads nor writes the cache.
        /// </summary>
        public async Task<List<t_PolicyUserMaps>> GetPolicyUserMapsForCache()
        {
            // The two extra paths bring in the computer and AD object behind each policy computer
            // map, copied whole in the projection below.
            List<string> includes = new List<string>
            {
                "User",
                "Policy.PolicyComputerMaps.Computer",
                "Policy.PolicyComputerMaps.ADObject",
                "Policy.IPPolicies",
                "ADObject.ADObjectMaps",
            };
            var oQuery = sessionLimit20.t_PolicyUserMaps.AsNoTracking().AsQueryable();
            foreach (var item in includes)
            {
                oQuery = oQuery.Include(item).AsSplitQuery().DefaultIfEmpty();
            }
            // Filters match SetCachePolicyUserMaps exactly, so both methods return the same set of
            // maps and differ only in the computer map fields that are filled.
            return await oQuery.Where(p => p.IsDeleted == 0 && p.IsProtected && p.Policy != null && p.Policy.IsDeleted == 0 && p.Policy.EnableValue)
               .Select(p => new t_PolicyUserMaps
               {
                   Id = p.Id,
                   User = p.User != null ? new t_Users
                   {
                       Id = p.User.Id,
                       UserTypeScopeId = p.User.UserTypeScopeId
                   } : null,
                   UserId = p.User != null ? p.User.Id : default(long?),
                   PolicyId = p.PolicyId,
                   ADObjectId = p.ADObjectId,
                   IsProtected = p.IsProtected,
                   Policy = new t_Policies
                   {
                       RemoteLimitEnabled = p.Policy.RemoteLimitEnabled,
                       RemoteLimit = p.Policy.RemoteLimit,
                       InteractiveLimitEnabled = p.Policy.InteractiveLimitEnabled,
                       InteractiveLimit = p.Policy.InteractiveLimit,
                       EnableValue = p.Policy.EnableValue,
                       PriorityOrder = p.Policy.PriorityOrder,
                       PolicyComputerMaps = p.Policy.PolicyComputerMaps.Where(a => a.IsDeleted == 0).Select(p => new t_PolicyComputerMaps
                       {
                           Id = p.Id,
                           ComputerId = p.ComputerId,
                           ADObjectId = p.ADObjectId,
                           RemoteLimitEnabled = p.RemoteLimitEnabled,
                           InteractiveLimitEnabled = p.InteractiveLimitEnabled,
                           Computer = p.Computer,
                           ADObject = p.ADObject
                       }).ToList(),
                       IPPolicies = p.Policy.IPPolicies.Where(a => a.IsDeleted == 0).Select(p => new t_IPPolicies
                       {
                           Id = p.Id,
                           IPRangeStart = p.IPRangeStart,
                           RemoteLimitEnabled = p.RemoteLimitEnabled,
                           InteractiveLimitEnabled = p.InteractiveLimitEnabled,
                           IPTypeScopeId = p.IPTypeScopeId,
                           IPSubnetRange = p.IPSubnetRange,
                           IPRangeEnd = p.IPRangeEnd
                       }).ToList()
                   },
                   ADObject = p.ADObject != null ? new t_ADObjects
                   {
                       Id = p.ADObject.Id,
                       ProtectionScopeId = p.ADObject.ProtectionScopeId,
                       ADObjectMaps = p.ADObject.ADObjectMaps.Where(p => p.IsDeleted == 0).ToList(),
                   } : null,
               })
               .ToListAsync();
        }

    }

}

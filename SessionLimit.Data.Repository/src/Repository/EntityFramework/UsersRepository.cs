/*
 * Queries user records through the Entity Framework context it receives, serving a paged and
 * filtered user grid, a single user's detail view, two counts, and soft deletion of a user's AD
 * object maps. The read methods query with AsNoTracking and wrap their outcome in a ResultItem
 * that carries a success flag, a payload and a message. The grid method builds one IQueryable step
 * by step in this order: base scope, global search, column filters, custom filters, sorting,
 * counting, then paging and projection. Only the soft-delete method works on tracked entities and
 * calls SaveChangesAsync on the shared context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models.Base;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;

namespace SessionLimit.Data.Repository.Repository.EntityFramework;
/// <summary>
/// Repository over t_Users that also reads t_ADObjectMaps and writes to it through the same
/// context.
/// </summary>
public class UsersRepository : EntityFrameworkRepositoryBase<t_Users, Model.Models.SessionLimit20Arge>,
        IUsersRepository
{
    /// <summary>
    /// Keeps its own reference to the context passed to the base, so the methods below can reach
    /// any of its sets.
    /// </summary>
    private readonly Model.Models.SessionLimit20Arge sessionLimit20;
    private readonly IMapper _mapper;
    public UsersRepository(Model.Models.SessionLimit20Arge dbContext, IMapper mapper) : base(dbContext)
    {
        sessionLimit20 = dbContext;
        _mapper = mapper;
    }

    /// <summary>
    /// Get Paginatioan List
    /// </summary>
    /// <param name="pItem"></param>
    /// <param name="isDisabled"></param>
    /// <returns></returns>
    public async Task<ResultItem> GetPaginationData(PaginationItem<UserSearchDto> pItem, bool? isDisabled, bool? isNotAgentUser)
    {
        try
        {
            // Base scope: users not soft-deleted whose domain is not soft-deleted. Each branch
            // below either narrows this query or replaces it.
            var query = sessionLimit20.t_Users.AsNoTracking()
                                    .Include(a => a.Domain)
                                    .Include(a => a.UsersTypeScope)
                                    .Include(a => a.MfaKeys)
                                    .AsQueryable();
            query = query.Where(p => p.IsDeleted == 0 && p.Domain.IsDeleted == 0);
            //Filter For Disabled Users
            if (isDisabled != null && isDisabled.Value)
            {
                // When isDisabled is true, this query replaces the base one and takes precedence
                // over isNotAgentUser. It adds Sessions, which the filter below needs.
                query = sessionLimit20.t_Users.AsNoTracking()
                                    .Include(a => a.Domain)
                                    .Include(a => a.UsersTypeScope)
                                    .Include(a => a.MfaKeys)
                                    .Include(a => a.Sessions)
                                    .AsQueryable();
                // Keeps only users explicitly marked AD-disabled (a null flag is excluded) who
                // still have at least one session with no SessionEnd.
                query = query.Where(p => p.IsDeleted == 0 &&
                                        p.Domain.IsDeleted == 0 &&
                                        p.IsADEnabled != null &&
                                        !p.IsADEnabled.Value && p.Sessions.Any(s => s.SessionEnd == null));
            }
            else if (isNotAgentUser != null && isNotAgentUser.Value)
            {
                // The not-agent branch also rebuilds the query and adds role maps with their
                // roles.
                query = sessionLimit20.t_Users.AsNoTracking()
                                    .Include(a => a.Domain)
                                    .Include(a => a.UsersTypeScope)
                                    .Include(a => a.MfaKeys)
                                    .Include(a=>a.RoleMaps)
                                    .ThenInclude(a=>a.Role)
                                    .AsQueryable();
                // Here the domain deletion check is not applied; a user qualifies with at least
                // one role map that is not soft-deleted.
                query = query.Where(a => a.IsDeleted == 0 && a.RoleMaps.Any(a=>a.IsDeleted == 0));

            }
            else
            {
                // With neither flag set, only users explicitly marked AD-enabled remain.
                query = query.Where(p => p.IsADEnabled != null && p.IsADEnabled.Value);
            }

            //Global Search
            if (pItem.GlobalSearch.IsNotNullOrEmpty())
            {
                if (pItem.GlobalSearch.IsNotNullOrEmpty())
                {
                    long longResult;
                    // A numeric search matches the scope id exactly; for example "2" keeps only
                    // users with UserTypeScopeId 2 and searches no text columns.
                    if (long.TryParse(pItem.GlobalSearch, out longResult))
                    {
                        query = query.Where(x => x.UserTypeScopeId == longResult);
                    }
                    else
                    {
                        // A non-numeric search is a case-insensitive substring match on account
                        // name, domain FQDN or scope name, and any one match is enough.
                        string oValStr = pItem.GlobalSearch.ToLower();

                        // The account name, FQDN and scope name are lowered on both sides.
                        query = query.Where(x => x.SamAccountName.ToLower().Contains(oValStr) ||
                                                 x.Domain.FQDN.ToLower().Contains(oValStr) ||
                                                 x.UsersTypeScope.ScopeName.ToLower().Contains(oValStr));
                    }
                }
            }
            //column filters
            if (pItem.Filters != null)
            {
                // Each filter entry maps a column key to a JSON object with value and matchMode
                // members. Keys that no case below handles are skipped.
                foreach (var item in pItem.Filters)
                {
                    var curField = item.Key.ToFirstCharUpper();
                    // A value that is not a JSON object makes JObject.Parse throw, and the outer
                    // catch turns that into a failed result.
                    dynamic myObj = JObject.Parse(Convert.ToString(item.Value));
                    string value = (string)myObj.value;
                    string oVal = value.ToLowerEng();
                    string matchMode = ((string)myObj.matchMode).ToFirstCharUpper();
                    // Entries with an empty value add no condition.
                    if (value.IsNullOrEmpty()) continue;
                    switch (curField)
                    {
                        case "Id":
                            // A non-numeric id makes Convert.ToInt64 throw, which also ends in the
                            // failure result.
                            var id = Convert.ToInt64(value);
                            query = query.Where(x => x.Id == id);
                            break;
                        case "UserTypeScopeId":
                            var userTypeScopeId = Convert.ToInt64(value);
                            query = query.Where(x => x.UserTypeScopeId == userTypeScopeId);
                            break;
                        case "UserTypeScopeName":
                            query = query.Where(x => x.UsersTypeScope != null && x.UsersTypeScope.ScopeName.ToLower().Contains(oVal));
                            break;
                        case "Fqdn":
                            query = query.Where(x => x.Domain.FQDN.ToLower().Contains(oVal));
                            break;
                        case "SamAccountName":
                            query = query.Where(x => x.SamAccountName.ToLower().Contains(oVal));
                            break;
                        case "LastLogonTimeStamp":
                            // Current UTC time is passed to ToDateDef as its fallback. The window
                            // then runs from the start of that day up to the start of the next
                            // day, both ends included.
                            var xDate = value.ToDateDef(DateTime.UtcNow);
                            var fromDate = xDate.Date;
                            var toDate = xDate.Date.AddDays(1);

                            query = query.Where(x => x.LastLogonTimeStamp >= fromDate && x.LastLogonTimeStamp <= toDate);
                            break;
                        default:
                            break;
                    }
                }
            }

            //Column Filters
            if (pItem.CustomFilter != null)
            {
                // Custom filters carry the field and value directly, without a JSON wrapper. Each
                // one is ANDed onto the query built so far.
                for (int i = 0; i < pItem.CustomFilter.Count(); i++)
                {
                    var item = pItem.CustomFilter[i];
                    var curField = item.Field.ToFirstCharUpper();
                    var val = item.Value;
                    // A null value, or one whose string form is empty, is skipped.
                    if (val == null || val.ToString().IsNullOrEmpty()) continue;
                    switch (curField)
                    {
                        case "Id":
                            var id = Convert.ToInt64(val);
                            query = query.Where(x => x.Id == id);
                            break;
                        case "UserTypeScopeId":
                            var userTypeScopeId = Convert.ToInt64(val);
                            query = query.Where(x => x.UserTypeScopeId == userTypeScopeId);
                            break;
                        case "UserTypeScopeName":
                            var valLow = Convert.ToString(val).ToLowerEng();
                            query = query.Where(x => x.UsersTypeScope != null && x.UsersTypeScope.ScopeName.ToLower().Contains(valLow));
                            break;
                        case "Fqdn":
                            var valLow1 = Convert.ToString(val).ToLowerEng();
                            query = query.Where(x => x.Domain.FQDN.ToLower().Contains(valLow1));
                            break;
                        case "SamAccountName":
                            var valLow2 = Convert.ToString(val).ToLowerEng();
                            query = query.Where(x => x.SamAccountName.ToLower().Contains(valLow2));
                            break;
                        case "LastLogonTimeStamp":
                            // For the logon date, the value is a JSON string array and only its
                            // first element is used. It then gets the same one-day window as
                            // above.
                            var oVal = Singleton<JsonHelper>.Instance.DeserializeObject<string[]>(val)[0];
                            var xDate = oVal.ToDateDef(DateTime.UtcNow);
                            var fromDate = xDate.Date;
                            var toDate = xDate.Date.AddDays(1);

                            query = query.Where(x => x.LastLogonTimeStamp >= fromDate && x.LastLogonTimeStamp <= toDate);
                            break;
                        default:
                            break;
                    }
                }
            }

            // Default order by account name. It stays in effect only when no sort metadata is
            // sent, because the first sort entry below starts a new OrderBy.
            query = query.OrderBy(p => p.SamAccountName);
            //MultiSort
            if (pItem.MultiSortMeta?.Count > 0)
            {
                for (int i = 0; i < pItem.MultiSortMeta.Count; i++)
                {
                    var item = pItem.MultiSortMeta[i];

                    var sortField = item.Field?.ToFirstCharUpper();
                    // The literal goes through the same ToFirstCharUpper step as the incoming
                    // field, so both sides use the same casing for the FQDN column.
                    string v1 = "FQDN".ToLowerEng().ToFirstCharUpper();
                    // Maps grid column names to entity property paths. The scope name column sorts
                    // by scope id, and any field not listed falls back to Id.
                    sortField = "SamAccountName" == sortField ? "SamAccountName" :
                                "UserTypeScopeName" == sortField ? "UserTypeScopeId" :
                                "LastLogonTimeStamp" == sortField ? "LastLogonTimeStamp" :
                                v1 == sortField ? "Domain.FQDN" :
                                "Id";

                    // Order 1 sorts ascending; any other value sorts descending.
                    var sortType = item.Order == 1 ? "ThenBy" : "ThenByDescending";

                    if (i == 0)
                    {
                        #region first sort reverse
                        // The first entry must start a new ordering, and later entries are chained
                        // with ThenBy so that earlier keys keep priority.
                        sortType = item.Order == 1 ? "OrderBy" : "OrderByDescending";
                        #endregion
                    }
                    // ToApplyOrder receives the property path and the name of the ordering method
                    // as strings.
                    query = query.ToApplyOrder(sortField, sortType);
                }
            }

            // The total is counted after all filters but before paging, so it reflects every
            // matching row.
            pItem.TotalRowCount = query.Count();
            // CurPage is 1-based. For example, page 3 with a page size of 10 skips 20 rows and
            // takes rows 21 to 30.
            var rows = query.Skip((pItem.CurPage - 1) * pItem.PageSize).Take(pItem.PageSize)
              .Select(p => new UserSearchDto
              {
                  Id = p.Id,
                  FQDN = p.Domain.FQDN,
                  SamAccountName = p.SamAccountName,
                  UserTypeScopeId = p.UserTypeScopeId,
                  UserTypeScopeName = p.UsersTypeScope.ScopeName,
                  LastLogonTimeStamp = p.LastLogonTimeStamp,
                  ResetAuthVisible = p.MfaKeys != null && p.MfaKeys.Any(a=>a.IsDeleted == 0 && a.IsUsed)

              });

            // Rows receives the unexecuted projection, which runs against the database when it is
            // enumerated.
            pItem.Rows = rows;

            return await Task.FromResult(new ResultItem(true, pItem, "", HttpStatusCode.OK, ""));

        }
        catch (Exception ex)
        {

            // Writes the full exception text with code 7100 and the declaring type's name.
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 7100, true, null, MethodBase.GetCurrentMethod()?.DeclaringType?.Name, false);
            // Failure keeps HTTP status OK, so callers have to read the success flag rather than
            // the status.
            return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.OK, ""));
        }
    }


    /// <summary>
    /// Get User Details
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public async Task<ResultItem> GetUserDetails(long userId)
    {

        // Loads one non-deleted user with the domain, scope, policy maps with their policies and
        // MFA maps with their MFA records.
        var user = await sessionLimit20.t_Users.AsNoTracking()
                            .Include(a => a.Domain)
                            .Include(a => a.UsersTypeScope)
                            .Include(a => a.PolicyUserMaps)
                                .ThenInclude(a => a.Policy)
                            .Include(a=>a.MfaMaps)
                                .ThenInclude(a=>a.Mfa)
                            .DefaultIfEmpty()
                            .FirstOrDefaultAsync(p => p.Id == userId && p.IsDeleted == 0);

        if(user == null)
        {
            // A missing or deleted user gives a failed result with the UserNotFound message and
            // status OK.
            return await Task.FromResult(new ResultItem(false, null, MessageConstants.UserNotFound, HttpStatusCode.OK, ""));
        }

        // Keeps only the user's AD object maps whose AD object has at least one policy map.
        // Deletion flags are not checked here.
        var aObj = await sessionLimit20.t_ADObjectMaps.AsNoTracking()
                            .Include(a=>a.ADObject)
                                .ThenInclude(a=>a.PolicyUserMaps)
                                    .ThenInclude(a=>a.Policy)
                            .Where(p=>p.UserId == userId && p.ADObject.PolicyUserMaps.Any())
                            .ToListAsync();

        user.ADObjectMaps = aObj;
        // Blanks the domain password on the loaded entity before mapping, so the DTO does not
        // carry it. The entity is untracked, so the change is not saved.
        user.Domain.Password = string.Empty;

        var rs = _mapper.Map<t_UsersDto>(user);
        // After mapping, GUIDs, the domain id, the SID and most collections are cleared on the
        // DTO, so only descriptive fields and policy data go back to the caller.
        rs.ObjectGUID = Guid.Empty;
        rs.DomainId = 0;
        rs.ADObjectMaps = null;
        rs.ActivityDeniedLogs = null;
        rs.Sessions = null;
        rs.MfaMaps = null;
        rs.Domain.Id = 0;
        rs.Domain.ObjectGUID = Guid.Empty;
        rs.Domain.ObjectSID = string.Empty;

        return await Task.FromResult(new ResultItem(true, rs, "", HttpStatusCode.OK, ""));

    }

    /// <summary>
    /// Get Agent Users Count
    /// </summary>
    /// <returns></returns>
    public async Task<ResultItem> GetAgentUserCount()
    {
        // Counts non-deleted users whose agent flag is true; a null flag counts as not an agent.
        var rs = await sessionLimit20.t_Users.AsNoTracking().Where(a => a.IsDeleted == 0 && a.IsAgentUser != null && a.IsAgentUser.Value).CountAsync();
        return await Task.FromResult(new ResultItem(true, rs, "", HttpStatusCode.OK, ""));
    }

    /// <summary>
    /// Get Prptected And Unprotected Users Count
    /// </summary>
    /// <returns></returns>
    public async Task<ResultItem> ProtectedAndUnprotectedUserCount()
    {
        // Runs two separate count queries. The tuple below puts the protected count first and the
        // unprotected count second, and callers rely on that position.
        var oProtectedUserCount = await sessionLimit20.t_Users.AsNoTracking().Where(a => a.IsDeleted == 0 && a.UserTypeScopeId == (long)UserTypeEnum.Protected).CountAsync();
        var oUnprotectedUserCount = await sessionLimit20.t_Users.AsNoTracking().Where(a => a.IsDeleted == 0 && a.UserTypeScopeId == (long)UserTypeEnum.Unprotected).CountAsync();
        var rs = (oProtectedUserCount, oUnprotectedUserCount);
        return await Task.FromResult(new ResultItem(true, rs, "", HttpStatusCode.OK, ""));

    }

    /// <summary>
    /// Soft-deletes the user's live object maps to the AD object of the given policy map; a null
    /// map or a map without an AD object changes nothing.
    /// </summary>
    public async Task SoftDeleteObjectMap(long userId, t_PolicyUserMaps pPolicyUserMap)
    {
        if (pPolicyUserMap?.ADObjectId == null) return;

        // This query is tracked, unlike the reads above, so setting the flags below is picked up
        // by SaveChangesAsync.
        var maps = await sessionLimit20.t_ADObjectMaps.Where(a => a.UserId == userId && a.ADObjectId == pPolicyUserMap.ADObjectId && a.IsDeleted == 0).ToListAsync();
        foreach (var map in maps)
        {
            map.IsDeleted = 1;
            // Each map gets its own UTC modification time.
            map.ModifiedAt = DateTime.UtcNow;
        }
        // Runs even when no maps matched. It saves any other pending changes in the shared context
        // too.
        await sessionLimit20.SaveChangesAsync();
    }
}

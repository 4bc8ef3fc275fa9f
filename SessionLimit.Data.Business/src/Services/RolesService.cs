/*
 * Manages role assignments: it lists assignable roles, assigns one role to a batch of AD groups
 * and users, lists the current holders of a role, and soft-deletes role maps. RoleAssignment is
 * the central path. It validates the role and the domain, then handles each search entry by
 * reusing or creating a group AD object or a user record and inserting a role map. All of this
 * runs inside one ambient transaction that is completed only after every entry succeeds. Records
 * count as live when IsDeleted equals Passive; removal sets Positive. Every method catches
 * exceptions, writes them through LogHelper and returns a negative ResultItem instead of throwing.
 */
using SessionLimit.Data.Business.Interfaces;
using AutoMapper;
using SessionLimit.Model.Models;
using SessionLimit.Data.Repository.Interfaces;
using System.Linq.Expressions;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Models.Base;
using System.Transactions;
using SessionLimit.Model.Enums;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.Items;
using System.Net;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Helpers;
using System.Reflection;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Extensions;

namespace SessionLimit.Data.Business.Services;

public class RolesService : IRolesService
{
    /// <summary>
    /// GetRoles compares it as a Guid, RoleAssignment as a string ignoring case.
    /// </summary>
    private const string SuperAdminRoleGuid = "C74BD85D-679A-4748-96B1-B427C92E0691";

    private readonly IMapper _mapper;
    private readonly IRolesRepository _rolesRepository;
    private readonly IDomainsRepository _domainsRepository;
    private readonly IUsersRepository _usersRepository;
    private readonly IADObjectsService _aDObjectsService;
    private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
    private readonly IADObjectMapsService _aDObjectMapsService;
    private readonly ISettingsRepository _settingsRepository;
    private readonly IRoleMapsRepository _roleMapsRepository;
    private readonly IADObjectsRepository _aDObjectsRepository;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Built in the constructor from the settings service rather than injected; used only for the
    /// syslog entries written after roles are assigned or removed.
    /// </summary>
    private LogService _logService;
    public RolesService(
        IMapper mapper, 
        IRolesRepository rolesRepository, 
        IDomainsRepository domainsRepository, 
        IUsersRepository usersRepository, 
        IADObjectsService aDObjectsService, 
        IPolicyUserMapsRepository policyUserMapsRepository, 
        IADObjectMapsService aDObjectMapsService, 
        ISettingsRepository settingsRepository, 
        IRoleMapsRepository roleMapsRepository, 
        IADObjectsRepository aDObjectsRepository, 
        ISettingsService settingsService
    )
    {
        _mapper = mapper;
        _rolesRepository = rolesRepository;
        _domainsRepository = domainsRepository;
        _usersRepository = usersRepository;
        _aDObjectsService = aDObjectsService;
        _policyUserMapsRepository = policyUserMapsRepository;
        _aDObjectMapsService = aDObjectMapsService;
        _settingsRepository = settingsRepository;
        _roleMapsRepository = roleMapsRepository;
        _aDObjectsRepository = aDObjectsRepository;
        _settingsService = settingsService;
        _logService = new LogService(_settingsService);
    }

    /// <summary>
    /// Returns the live roles, minus the SuperAdmin role, mapped to RoleReponseDto so that the
    /// SuperAdmin role is never offered for assignment.
    /// </summary>
    public async Task<ResultItem> GetRoles()
    {
        try
        {
            //Get all roles except "SuperAdmin"
            var roleResult = await _rolesRepository.GetList(p => p.IsDeleted == (int)BooleanEnum.Passive && p.ObjectGUID != Guid.Parse(SuperAdminRoleGuid));

            // An empty role list is reported as IsOk false but still with HTTP 200, so callers
            // must check the flag rather than the status code.
            if (roleResult == null || !roleResult.Any())
            {
                //If there are no roles defined in the system, a negative result is returned
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleCouldNotBeFetched, HttpStatusCode.OK));
            }
            return await Task.FromResult(new ResultItem(true, _mapper.Map<List<RoleReponseDto>>(roleResult), "", HttpStatusCode.OK));
        }
        catch (Exception ex)
        {
            // Only the exception message is written here, while RoleAssignment logs the full
            // exception text.
            Singleton<LogHelper>.Instance.Write(ex.Message.ToString(), 8091, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            return new ResultItem(false, null, "", HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// Assigns the role in the request to every entry of ADSearchResponseDto within the request's
    /// domain. Any failing entry aborts the whole batch. Entries that already hold the role are
    /// skipped and named in the success message.
    /// </summary>
    public async Task<ResultItem> RoleAssignment(RoleAssignmentRequestDto pRoleAssignmentRequestDto)
    {
        //Transaction start
        using var scope = new TransactionScope(TransactionScopeOption.Required, new System.Transactions.TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted }, TransactionScopeAsyncFlowOption.Enabled);
        // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction flow across the
        // awaits below; without it, a scope created before an await cannot be used or disposed
        // correctly after the continuation resumes. Each early return disposes the scope without
        // Complete, so nothing written earlier in the batch is kept.
        try
        {
            // Collects the names of entries that already hold the role, each followed by ", ", for
            // the final message.
            string resultMessage = string.Empty;
            //The SuperAdmin role cannot be assigned
            if (string.Equals(pRoleAssignmentRequestDto.RoleObjectGuid.ToString(), SuperAdminRoleGuid, StringComparison.OrdinalIgnoreCase))
            {
                scope.Dispose();
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.CannotBeRooted, HttpStatusCode.BadRequest));
            }
            // The domain is taken from the cached domain list rather than queried directly. It
            // must be live and match the request GUID, and an Id below 1 counts as not found.
            var allDomainList = await _domainsRepository.SetCacheDomain();
            var oDomain = allDomainList.FirstOrDefault(a => a.IsDeleted == (int)BooleanEnum.Passive && a.ObjectGUID == pRoleAssignmentRequestDto.DomainObjectGuid);
            if (oDomain == null || oDomain.Id < 1)
            {
                scope.Dispose();
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.DomainCouldNotBeFetched, HttpStatusCode.BadRequest));
            }
            var oRole = await _rolesRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.ObjectGUID == pRoleAssignmentRequestDto.RoleObjectGuid);
            //The role with the given id must exist
            if (oRole == null || oRole.Id < 1)
            {
                scope.Dispose();
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleCouldNotBeFetched, HttpStatusCode.BadRequest));
            }

            // The type test is an exact, case-sensitive match on "GROUP". Any other value,
            // including null or "group", takes the user branch.
            foreach (var search in pRoleAssignmentRequestDto.ADSearchResponseDto)
            {
                if (search.ObjectType == "GROUP")
                {
                    // The group is matched by GUID alone, with no domain filter, so an existing
                    // live object from another domain is reused.
                    var oADObject = await _aDObjectsRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.ObjectGUID == search.ObjectGuid);
                    //If the AD object does not exist, it is created together with the role map
                    if (oADObject == null)
                    {
                        // For a group not yet known, the AD object is created as a nested entity
                        // of the role map in one Add. It takes the request's domain, protection
                        // scope None and the entry's SamAccountName as its name. Casting a null
                        // ObjectGuid to Guid throws, which the outer catch turns into
                        // RoleAssignmentError.
                        var roleMap = await _roleMapsRepository.Add(new t_RoleMaps()
                        {
                            IsDeleted = (int)BooleanEnum.Passive,
                            RoleId = oRole.Id,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                            ADObject = new t_ADObjects()
                            {
                                DomainId = oDomain.Id,
                                ProtectionScopeId = (long)UserTypeEnum.None,
                                ObjectGUID = (Guid)search.ObjectGuid,
                                IsDeleted = (int)BooleanEnum.Passive,
                                ADObjectTypeScopeId = (long)ADObjectTypeEnum.Group,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                Name = search.SamAccountName
                            }
                        });    
                        if(roleMap == null || roleMap.Id < 1)
                        {
                            scope.Dispose();
                            return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleAssignmentError, HttpStatusCode.BadRequest));
                        }
                        // A freshly created object cannot already hold the role, so the duplicate
                        // check below is skipped.
                        continue;
                    }
                    // Duplicate check: a live map between this group and this role means the group
                    // is reported in resultMessage instead of receiving a second map.
                    var roleMapValued = await _roleMapsRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.ADObjectId == oADObject.Id && a.RoleId == oRole.Id);
                    //If the role is already assigned, it continues with the next one.
                    if (roleMapValued != null && roleMapValued.Id > 0)
                    {
                        // For example, a group "Sales" and then a user "jdoe" that both already
                        // hold the role build "Sales (Group), jdoe (User), ", which is trimmed
                        // before the message is returned.
                        resultMessage += $"{oADObject.Name} (Group), ";
                        continue;
                    }
                    // An existing group without the role gets a map that refers to it by
                    // ADObjectId.
                    var roleMapNew = await _roleMapsRepository.Add(new t_RoleMaps
                    {
                        ADObjectId = oADObject.Id,
                        RoleId = oRole.Id,
                        IsDeleted = (int)BooleanEnum.Passive,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                    });
                    if (roleMapNew == null || roleMapNew.Id < 1)
                    {
                        scope.Dispose();
                        return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleAssignmentError, HttpStatusCode.BadRequest));
                    }
                }
                else
                {
                    // Unlike the group lookup, this query has no IsDeleted filter, so a user
                    // record is matched whatever its IsDeleted value.
                    var oUser = await _usersRepository.Get(a => a.ObjectGUID == search.ObjectGuid);
                    //If the User is not found
                    if (oUser == null)
                    {
                        // An unknown user is read from the directory by SamAccountName in the
                        // request's domain. A null result or a null User aborts the batch with
                        // NameSupplyError.
                        var completeUserInformation = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto { SamAccountName = search.SamAccountName }, oDomain, _mapper);
                        if (completeUserInformation == null || completeUserInformation.User == null)
                        {
                            scope.Dispose();
                            return await Task.FromResult(new ResultItem(false, null, MessageConstants.NameSupplyError, HttpStatusCode.BadRequest));
                        }
                        // Every object returned with the user is stamped with the request's domain
                        // id before syncing, so the synced AD objects belong to that domain.
                        completeUserInformation.FullList.ForEach(a => a.DomainId = oDomain.Id);
                        // The synced objects' Ids drive both the protection checks below and the
                        // user-to-object maps created after the user is added.
                        var addedADObjectList = await _aDObjectsService.ADObjectSync(completeUserInformation.FullList);
                        // The user type is chosen in priority order. A protected map to an enabled
                        // policy on any synced object gives Protected. Otherwise an object in the
                        // Protected scope gives Protected too. Otherwise the type is None.
                        var oPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.Policy.IsDeleted == (int)BooleanEnum.Passive && a.Policy.EnableValue && a.IsProtected && a.ADObjectId != null && addedADObjectList.Select(b => b.Id).ToList().Contains((long)a.ADObjectId));
                        var oADObject = await _aDObjectsRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.ProtectionScopeId == (long)UserTypeEnum.Protected && addedADObjectList.Select(b => b.Id).ToList().Contains(a.Id));
                        completeUserInformation.User.UserTypeScopeId = oPolicyUserMap != null ? (int)UserTypeEnum.Protected : oADObject != null ? (int)UserTypeEnum.Protected : (int)UserTypeEnum.None;
                        completeUserInformation.User.IsDeleted = (int)BooleanEnum.Passive;
                        completeUserInformation.User.IsAgentUser = false;
                        completeUserInformation.User.CreatedAt = DateTime.UtcNow;
                        // As in every insert here, CreatedBy falls back to
                        // ApplicationConstants.AdminCreatedBy when the session user's GUID is
                        // empty.
                        completeUserInformation.User.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        if (!string.IsNullOrEmpty(completeUserInformation.User.Phone))
                        {
                            // A non-empty phone number is stored encrypted with ToEncrypt, keyed
                            // by ApplicationStatics.ProcudctGUIDStr; a null or empty phone is
                            // stored unchanged.
                            completeUserInformation.User.Phone = completeUserInformation.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                        }
                        // The returned entity supplies the user Id used for the object maps and
                        // the role map.
                        oUser = await _usersRepository.Add(completeUserInformation.User);
                        //The added user must have a valid id.
                        if (oUser == null || oUser.Id < 1)
                        {
                            scope.Dispose();
                            return await Task.FromResult(new ResultItem(false, null, MessageConstants.ErrorWhileAddingUser, HttpStatusCode.BadRequest));
                        }
                        // Links the new user to the synced objects. A false result rolls back the
                        // whole batch, including the user and any entries processed before it.
                        var isADObjectADObjectMapSynced = await _aDObjectMapsService.ADObjectMapUser(addedADObjectList, oUser.Id);
                        if(isADObjectADObjectMapSynced == false)
                        {
                            scope.Dispose();
                            return await Task.FromResult(new ResultItem(false, null, MessageConstants.UserGroupMapError, HttpStatusCode.BadRequest));
                        }
                    }
                    else
                    {
                        // Only users that already exist are checked for the role, because a user
                        // added above cannot have any maps yet.
                        var roleMap = await _roleMapsRepository.Get(a => a.IsDeleted == (int)BooleanEnum.Passive && a.UserId == oUser.Id && a.RoleId == oRole.Id);
                        if (roleMap != null && roleMap.Id > 0)
                        {
                            resultMessage += $"{oUser.SamAccountName} (User), ";
                            continue;
                        }
                    }
                    // The result of this Add is checked like the other inserts, so a failure
                    // here rolls the transaction back.
                    var roleMap2 = await _roleMapsRepository.Add(new t_RoleMaps
                    {
                        IsDeleted = (int)BooleanEnum.Passive,
                        UserId = oUser.Id,
                        RoleId = oRole.Id,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                    });
                    if (roleMap2 == null || roleMap2.Id < 1)
                    {
                        scope.Dispose();
                        return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleAssignmentError, HttpStatusCode.BadRequest));
                    }
                }
            }
            //Remove the trailing separator
            if (resultMessage != String.Empty)
            {
                // Drops the final ", " (two characters), so "Sales (Group), jdoe (User), " becomes
                // "Sales (Group), jdoe (User)".
                resultMessage = resultMessage.Substring(0, resultMessage.Length - 2);
            }
            // Complete runs before the syslog call, so a logging failure after it cannot undo the
            // assignments; the scope is ended first, as the log reads the settings from the database.
            scope.Complete();
            // Disposing right after Complete commits the transaction; the later Dispose from the
            // using declaration then has nothing left to do.
            scope.Dispose();
            //Log
            if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                await _logService.AddSyslog(SysEventLogChildEnum.LogAddRolOperations, new SendSyslogMessageDto { SamAccountName = SessionHelper.User.User.SamAccountName ?? "" }, "RS-310");

            // With no skipped entries, the message is just RoleAssignmentSuccessful. Otherwise the
            // skipped names are placed between that text and SinceTheyWereAuthorized.
            return await Task.FromResult(new ResultItem(true, null, resultMessage == String.Empty ? MessageConstants.RoleAssignmentSuccessful : $"{MessageConstants.RoleAssignmentSuccessful} {resultMessage} {MessageConstants.SinceTheyWereAuthorized}", HttpStatusCode.OK));
        }
        catch (Exception ex)
        {
            // Any exception, including the null GUID cast above, disposes the scope without
            // Complete, so every insert of the batch is rolled back; the full exception text is
            // logged.
            scope.Dispose();
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 8093, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            return await Task.FromResult(new ResultItem(false, null, MessageConstants.RoleAssignmentError, HttpStatusCode.BadRequest));
        }
    }

    /// <summary>
    /// Lists the live holders of the role with the given GUID. Users and groups come back together
    /// as ADSearchResponseDto entries.
    /// </summary>
    public async Task<ResultItem> UsersWithRoles(UsersWithRolesRequestDto pUsersWithRolesRequestDto)
    {
        try
        {
            // Loads the navigation properties the mapper needs, including the user's domain, with
            // the role maps.
            var include = new string[] { "User", "ADObject", "Role", "User.Domain" };
            // A map is kept only when exactly one target is set and that target is live: a
            // user-only map with a live user, or an object-only map with a live AD object. Maps
            // with both or neither set are left out.
            var roleMapList = await _roleMapsRepository.GetList(p => p.IsDeleted == (int)BooleanEnum.Passive && p.Role.ObjectGUID == pUsersWithRolesRequestDto.RoleGuid && ((p.ADObjectId == null && p.UserId != null && p.User.IsDeleted == (int)BooleanEnum.Passive) || (p.ADObjectId != null && p.UserId == null && p.ADObject.IsDeleted == (int)BooleanEnum.Passive)), include);
            //No users or groups hold the given role.
            if (roleMapList == null || !roleMapList.Any())
            {
                // No holders is a success with null Data, unlike GetRoles, where an empty list
                // gives IsOk false.
                return new ResultItem() { Data = null, IsOk = true, Message = "", StatusCode = HttpStatusCode.OK };
            }
            var adSearchDtoList = _mapper.Map<List<ADSearchResponseDto>>(roleMapList);
            return new ResultItem() { Data = adSearchDtoList, IsOk = true, Message = "", StatusCode = HttpStatusCode.OK };
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message.ToString(), 8094, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            // Failures give IsOk false, still with HTTP 200.
            return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
        }
    }

    /// <summary>
    /// Soft-deletes the role maps whose Ids are in idList. Ids that do not exist or are already
    /// deleted are ignored, so an empty or unmatched list updates nothing and still reports
    /// success.
    /// </summary>
    public async Task<ResultItem> UsersRemoveRole(List<Int64> idList)
    {
        try
        {
            var roleMapList = await _roleMapsRepository.GetList(p => (idList.Contains(p.Id) && p.IsDeleted == (int)BooleanEnum.Passive));
            foreach (var item in roleMapList)
            {
                // The row is kept and marked deleted with Positive, which removes it from every
                // Passive filter in this service, including the duplicate checks in
                // RoleAssignment.
                item.IsDeleted = (int)BooleanEnum.Positive;
                item.ModifiedAt = DateTime.UtcNow;
                item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
            }

            var dbResultroleMapList = await _roleMapsRepository.UpdateRange(roleMapList);
            // Only a null result from UpdateRange counts as a failure; the syslog entry is then
            // skipped.
            if (dbResultroleMapList == null)
            {
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.OK);
            }
            //Log
            if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
            {
                var message = new SendSyslogMessageDto
                {
                    SamAccountName = SessionHelper.User.User.SamAccountName ?? ""
                };
                // As in RoleAssignment, the syslog entry is written only for a session user with a
                // non-empty GUID.
                await _logService.AddSyslog(SysEventLogChildEnum.LogDeleteRolOperations, message, "RS-373");
            }
            return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message.ToString(), 8095, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            // Errors return IsOk false with an empty message and HTTP 200, and no syslog entry is
            // written.
            return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
        }

    }
}

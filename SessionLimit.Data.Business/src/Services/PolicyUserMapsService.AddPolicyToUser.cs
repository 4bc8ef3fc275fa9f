/*
 * Brings one policy's assignments to directory objects and users in line with the set sent in a
 * request, all inside one transaction scope. The request's UserList is split into non-user,
 * non-computer objects and users. If the policy already has live mappings, the method inserts the
 * new entries, soft-deletes the ones missing from the request (resetting their protection scope),
 * and writes any flag changes. If the policy has no live mappings, it gets a mapping for each
 * object and for each user whose domain is known. Objects and users not yet stored locally are
 * created first, because each mapping needs their database Id. A change-log row is added, and the
 * scope is completed only after every write has succeeded.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Business.Services
{
    public partial class PolicyUserMapsService : IPolicyUserMapsService
    {
        /// <summary>
        /// The method returns a successful ResultItem with AddSuccess when the policy had no live
        /// mappings and UpdateSuccess when it had some. Any exception returns a failed ResultItem
        /// with UpdateFail. The method also overwrites the ADObjectList and UserList properties of
        /// the DTO passed in, so a caller that reads them afterwards sees the filtered lists.
        /// </summary>
        public async Task<ResultItem> AddPolicyToUser(ComputerUserMapsDto computerUserMapsDto)
        {
            // Required joins an ambient transaction if one exists. Enabled async flow lets the
            // ambient transaction follow the code across each await; without it, the scope would
            // not flow through the async repository calls. ReadUncommitted means the reads inside
            // may see rows that other transactions have not yet committed.
            using (var ts = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, new System.Transactions.TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted }, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // Every repository call sits inside this try. Any throw, including
                // InvalidOperationException from .Value on a null nullable field of a request
                // item, jumps to the catch before the scope is completed.
                try
                {
                    // This loads the policy's live mappings and passes "ADObject" and "User" to
                    // the repository. Later steps read p.ADObject and p.User from these rows to
                    // match request GUIDs and to change the linked objects and users.
                    var oPolicyUserMaps = await _policyUserMapsRepository.GetList(p => p.PolicyId == computerUserMapsDto.PolicyId && p.IsDeleted == 0, new string[] { "ADObject", "User" });

                    if (computerUserMapsDto.ADObjectList == null)
                        computerUserMapsDto.ADObjectList = new List<ADSearchResponseDto>();
                    if (computerUserMapsDto.UserList == null)
                        computerUserMapsDto.UserList = new List<ADSearchResponseDto>();

                    // ADObjectList is rebuilt from UserList, so the request carries every kind of
                    // entry in UserList. For example, entries typed Group, User and Computer end
                    // up as the Group entry in ADObjectList and the User entry in UserList.
                    // Computer entries are in neither list and are ignored from here on.
                    computerUserMapsDto.ADObjectList = computerUserMapsDto.UserList.Where(p => p.ADObjectTypeId != (long)ADObjectTypeEnum.User && p.ADObjectTypeId != (long)ADObjectTypeEnum.Computer).ToList();
                    computerUserMapsDto.UserList = computerUserMapsDto.UserList.Where(p => p.ADObjectTypeId == (long)ADObjectTypeEnum.User).ToList();

                    // The cached domain list serves two purposes. It resolves each user's DomainId
                    // in both loops, and it finds the signed-in user's domain, which is used only
                    // for the change-log row.
                    var resDomains = await _domainsRepository.SetCacheDomain();
                    var resDomain = resDomains.FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);

                    // An existing policy goes through a full add, remove and update
                    // reconciliation. A policy with no live mappings takes the simpler
                    // first-assignment branch.
                    if (oPolicyUserMaps.Any())
                    {
                        // The first row's PolicyId equals computerUserMapsDto.PolicyId, because
                        // the query at 33 filtered on it. The rows created in this branch take the
                        // id from here.
                        var oFirstPolicyUserMap = oPolicyUserMaps.First();
                        // This is a snapshot of the current object mappings as GUID and flag
                        // pairs. It drives the new, removed and changed comparisons below, and it
                        // is taken before any row is modified.
                        var newComputerList = oPolicyUserMaps.Where(p => p.ADObjectId != null).Select(p => new ADSearchResponseDto { ObjectGuid = p.ADObject?.ObjectGUID, SamAccountName = p.ADObject?.Name, ADObjectTypeId = p.ADObject?.ADObjectTypeScopeId, IsProtected = p.IsProtected }).ToList();

                        List<t_PolicyUserMaps> newPolicyList = new List<t_PolicyUserMaps>();
                        List<t_ADObjects> adObjects = new List<t_ADObjects>();
                        List<t_Users> updateUsersList = new List<t_Users>();

                        // An entry counts as new unless a current mapping has the same GUID and
                        // the same IsProtected. So an entry whose flag alone changed also lands
                        // here. Its existing mapping is found at 83, where it is skipped, and the
                        // flag change is written by the loop at 185.
                        var resultNewComputerList = computerUserMapsDto.ADObjectList.Where(p => !newComputerList.Any(t => t.ObjectGuid == p.ObjectGuid && t.IsProtected == p.IsProtected));
                        foreach (var item in resultNewComputerList)
                        {
                            // The object is matched by GUID alone, without an IsDeleted filter. A
                            // soft-deleted object row is therefore reused rather than duplicated.
                            var currentADObject = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);
                            long currentADObjectId = 0;
                            if (currentADObject == null)
                            {
                                // A new object row is inserted at once, not batched, because its
                                // generated Id is needed for the mapping. CreatedBy uses
                                // ApplicationConstants.AdminCreatedBy when the session user's
                                // ObjectGuid is Guid.Empty, and the same fallback appears on every
                                // audit field below.
                                currentADObject = (await _aDObjectsRepository.Add(new t_ADObjects
                                {
                                    DomainId = item.DomainId,
                                    ADObjectTypeScopeId = item.ADObjectTypeId.Value,
                                    Name = item.SamAccountName,
                                    ObjectGUID = item.ObjectGuid.Value,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                    ProtectionScopeId = (long)UserTypeEnum.Protected,
                                }));
                                currentADObjectId = currentADObject.Id;
                            }
                            else
                            {
                                // An object that already exists is marked Protected. Its DomainId
                                // is filled only when it is null, so a stored domain is never
                                // overwritten. The update is queued for the batch write at 107.
                                currentADObject.ProtectionScopeId = (long)UserTypeEnum.Protected;
                                currentADObject.DomainId ??= item.DomainId;
                                adObjects.Add(currentADObject);
                                currentADObjectId = currentADObject.Id;
                            }

                            // This check does not filter by policy. A live mapping of this object
                            // under any policy stops a second row from being created here, and the
                            // loop moves on to the next entry.
                            var existingPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId == currentADObjectId);
                            if (existingPolicyUserMap == null)
                            {
                                newPolicyList.Add(
                                    new t_PolicyUserMaps
                                    {
                                        PolicyId = oFirstPolicyUserMap.PolicyId,
                                        ADObjectId = currentADObjectId,
                                        IsProtected = item.IsProtected.Value,
                                        IsDeleted = 0,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                    }
                                    );

                            }
                            else
                            {
                                continue;
                            }

                        }

                        // Inserts are written before the object updates. Objects created at 62 are
                        // already stored, so the new mappings can reference their Ids.
                        await _policyUserMapsRepository.AddRange(newPolicyList);
                        await _aDObjectsRepository.UpdateRange(adObjects);

                        // The list is reused to collect the soft-deleted and flag-changed object
                        // mappings, which are written together at 204.
                        newPolicyList = new List<t_PolicyUserMaps>();
                        List<t_ADObjects> uProtectADObject = new List<t_ADObjects>();
                        List<t_Users> uProtectUsers = new List<t_Users>();

                        // Current mappings whose ObjectGuid is absent from the request are
                        // retired; the protection flags of the others are updated in the block
                        // after it, so removals and flag changes are applied together.
                        var resultUpdateComputerList = newComputerList.Where(p => !computerUserMapsDto.ADObjectList.Any(a => a.ObjectGuid == p.ObjectGuid));
                        // When no object was dropped from the request, the removal work is
                        // skipped, and only the flag updates in the block below run.
                        if (resultUpdateComputerList.Any())
                        {
                            foreach (var item in resultUpdateComputerList)
                            {

                                // The mapping is found by the linked object's GUID in the loaded
                                // rows. The null check protects against a row whose ADObject did
                                // not load.
                                var deleteItem = oPolicyUserMaps.Where(p => p.ADObject?.ObjectGUID == item.ObjectGuid).FirstOrDefault();
                                if (deleteItem != null)
                                {
                                    deleteItem.IsDeleted = 1;
                                    deleteItem.ModifiedAt = DateTime.UtcNow;
                                    deleteItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                    newPolicyList.Add(deleteItem);

                                    // The object's scope is reset to None unless it is already
                                    // Unprotected. This way a dropped object loses Protected
                                    // status, while an explicit Unprotected value is kept.
                                    if (deleteItem.ADObject != null && deleteItem.ADObject.ProtectionScopeId != (long)UserTypeEnum.Unprotected)
                                    {
                                        deleteItem.ADObject.ProtectionScopeId = (long)UserTypeEnum.None;
                                        uProtectADObject.Add(deleteItem.ADObject);
                                    }
                                    var userTables = new[] { "User" };
                                    // This loads the users linked to the removed object through
                                    // ADObjectMaps: rows with a UserId and no ComputerId, with the
                                    // User loaded. Their protection may depend only on this
                                    // object.
                                    var userMap = await _aDObjectMapsRepository.GetList(a => a.ADObjectId == deleteItem.ADObjectId && a.UserId != null && a.ComputerId == null, userTables);
                                    if (userMap != null && userMap.Any())
                                    {
                                        var users = userMap.Select(a => a.User).ToList();
                                        if (users != null && users.Any())
                                        {
                                            // This query is not limited to the current policy. It
                                            // returns every live direct user mapping, meaning rows
                                            // with a UserId and no ADObjectId, across all
                                            // policies.
                                            var uProtectUser = await _policyUserMapsRepository.GetList(a => a.IsDeleted == 0 && a.UserId != null && a.ADObjectId == null, userTables);
                                            if (uProtectUser != null && uProtectUser.Any())
                                            {
                                                var controlUserId = uProtectUser.Select(a => a.User).ToList();
                                                // The result is the ids of the object's member users
                                                // who have no direct mapping of their own. For
                                                // example, members {5, 7} and directly mapped users
                                                // {7, 9} give {5}, so only user 5 is reset, and user
                                                // 7 keeps its status.
                                                var result = users.Select(a => a.Id).ToList().Except(controlUserId.Select(b => b.Id).ToList());
                                                if (result != null && result.Any())
                                                {
                                                    foreach (var user in users)
                                                    {
                                                        if (result.Contains(user.Id))
                                                        {
                                                            // Users already at None are not queued, so only
                                                            // users whose scope actually changes are written.
                                                            if (user.UserTypeScopeId != (long)UserTypeEnum.None)
                                                            {
                                                                user.UserTypeScopeId = (long)UserTypeEnum.None;
                                                                user.ModifiedAt = DateTime.UtcNow;
                                                                user.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                                                uProtectUsers.Add(user);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {

                                                // When no user anywhere has a direct mapping,
                                                // nothing can keep a member protected, so each
                                                // member not already at None is reset.
                                                foreach (var user in users)
                                                {
                                                    if (user.UserTypeScopeId != (long)UserTypeEnum.None)
                                                    {
                                                        user.UserTypeScopeId = (long)UserTypeEnum.None;
                                                        user.ModifiedAt = DateTime.UtcNow;
                                                        user.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                                        uProtectUsers.Add(user);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        {
                            // This loop handles objects that stay in the request but whose
                            // IsProtected differs. Each such mapping takes the flag from the first
                            // request entry with that GUID, and the entry is queued with the
                            // soft-deletes.
                            foreach (var item in newComputerList)
                            {
                                if (computerUserMapsDto.ADObjectList.Any(a => a.ObjectGuid == item.ObjectGuid && a.IsProtected != item.IsProtected))
                                {
                                    if (item.IsProtected != null)
                                    {
                                        var updateItem = oPolicyUserMaps.Where(p => p.ADObject?.ObjectGUID == item.ObjectGuid).FirstOrDefault();
                                        if (updateItem != null)
                                        {
                                            updateItem.IsProtected = computerUserMapsDto.ADObjectList.FirstOrDefault(a => a.ObjectGuid == item.ObjectGuid).IsProtected.Value;
                                            updateItem.ModifiedAt = DateTime.UtcNow;
                                            updateItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                            newPolicyList.Add(updateItem);
                                        }
                                    }
                                }
                            }
                        }

                        // Soft-deletes and flag changes go out in one batch. The objects reset at
                        // 130 follow, and users are written only when at least one was queued.
                        await _policyUserMapsRepository.UpdateRange(newPolicyList);
                        await _aDObjectsRepository.UpdateRange(uProtectADObject);
                        if (uProtectUsers != null && uProtectUsers.Any())
                        {
                            await _usersRepository.UpdateRange(uProtectUsers);
                        }
                        #region USER
                        // The list is cleared again, this time to collect new user mappings.
                        // Reassigned existing mappings are collected separately in
                        // updatePolicyList.
                        newPolicyList = new List<t_PolicyUserMaps>();
                        // This is a snapshot of the current user mappings, compared by GUID and
                        // flag in the same way as objects at 49. The UserTypeScopeId copied into
                        // ADObjectTypeId is not used in any comparison below.
                        var newUserList = oPolicyUserMaps.Where(p => p.UserId != null).Select(p => new ADSearchResponseDto { ObjectGuid = p.User?.ObjectGUID, SamAccountName = p.User?.SamAccountName, ADObjectTypeId = p.User?.UserTypeScopeId, IsProtected = p.IsProtected }).ToList();
                        // As with objects, an entry whose only difference is its flag counts as
                        // new, so it passes through the lookup and reassignment below.
                        var resultNewUserList = computerUserMapsDto.UserList.Where(p => !newUserList.Any(t => t.ObjectGuid == p.ObjectGuid && t.IsProtected == p.IsProtected));
                        List<t_PolicyUserMaps> updatePolicyList = new List<t_PolicyUserMaps>();
                        foreach (var item in resultNewUserList)
                        {
                            // Users whose DomainId is not in the cached domain list are skipped
                            // without any error. They get no mapping and are not counted as
                            // removed.
                            var userDomain = resDomains.FirstOrDefault(p => p.Id == item.DomainId);
                            if (userDomain == null)
                                continue;
                            // The name is normalized with LeftOrRight('(', true) and Trim. This is
                            // the same treatment given to the FullList names at 229, so the lookup
                            // at 221 and the stored names agree.
                            item.SamAccountName = item.SamAccountName.LeftOrRight('(', true).Trim();
                            // Users are matched by domain and SamAccountName, not by GUID, so the
                            // normalization above must run first.
                            var objectslist = await _usersRepository.Get(p => p.DomainId == userDomain.Id && p.SamAccountName == item.SamAccountName);
                            if (objectslist is null)
                            {
                                var userAccSt = new ADUserRequestDto { SamAccountName = item.SamAccountName };
                                // A user with no local row is loaded from the directory. The
                                // objects in FullList are synced first, then the user is inserted
                                // to obtain its Id, and only then is the user linked to those
                                // objects. This order is needed because the link requires both the
                                // synced objects and the user's Id.
                                var parseUser = await Singleton<ADHelper>.Instance.CompleteUserInformation(userAccSt, userDomain, _mapper, null);
                                var userSearch = parseUser;
                                userSearch.FullList.ForEach(a =>
                                {
                                    a.SamAccountName = a.SamAccountName.LeftOrRight('(', true).Trim();
                                    a.DomainId = userDomain.Id;
                                });
                                var oADObjectAdded = await _aDObjectsService.ADObjectSync(userSearch.FullList);
                                userSearch.User.UserTypeScopeId = (long)UserTypeEnum.Protected; // kullanıcı aktif olacak
                                userSearch.User.LastLogon = null;
                                userSearch.User.PwdLastSet = null;
                                userSearch.User.IsDeleted = 0;
                                userSearch.User.IsAgentUser = false;
                                // A non-empty phone number is encrypted before the user row is
                                // stored. An empty or null phone number is stored unchanged.
                                if (!string.IsNullOrEmpty(userSearch.User.Phone))
                                    userSearch.User.Phone = userSearch.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                                objectslist = (await _usersRepository.Add(userSearch.User));
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, objectslist.Id);
                            }
                            else
                            {
                                // An existing user, including a soft-deleted one, is reactivated
                                // and stamped as modified. The Update call returns the row that is
                                // then used for the mapping lookup.
                                objectslist.UserTypeScopeId = (long)UserTypeEnum.Protected; // kullanıcı aktif olacak
                                objectslist.IsDeleted = 0;
                                objectslist.ModifiedAt = DateTime.UtcNow;
                                objectslist.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                objectslist = (await _usersRepository.Update(objectslist));
                            }
                            // Any live mapping for this user is reused even if it belongs to
                            // another policy, and it is moved onto this policy with the requested
                            // flag, as the first-assignment path below sets it.
                            var oPolicyUserMap = await _policyUserMapsRepository.Get(p => p.UserId == objectslist.Id && p.IsDeleted == 0);
                            if (oPolicyUserMap != null)
                            {
                                oPolicyUserMap.IsProtected = item.IsProtected.Value;
                                oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                                oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                oPolicyUserMap.PolicyId = oFirstPolicyUserMap.PolicyId;
                                // A reassigned mapping is queued in updatePolicyList, not in
                                // newPolicyList. It is written together with the user removals and
                                // flag changes at 321, not with the inserts at 278.
                                updatePolicyList.Add(oPolicyUserMap);
                            }
                            else
                            {
                                newPolicyList.Add(
                                    new t_PolicyUserMaps
                                    {
                                        PolicyId = oFirstPolicyUserMap.PolicyId,
                                        UserId = objectslist.Id,
                                        IsProtected = item.IsProtected.Value,
                                        IsDeleted = 0,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                    }
                                    );
                            }
                        }
                        // Only brand-new user mappings are inserted here. Each one references a
                        // user Id that was obtained above.
                        await _policyUserMapsRepository.AddRange(newPolicyList);

                        newPolicyList = new List<t_PolicyUserMaps>();
                        // Mirrors the object removal. Users dropped from the request have their
                        // mapping retired and their UserTypeScopeId set to 11001. When anything is
                        // removed, the flag updates below are skipped; the add loop above has
                        // already given each changed user's mapping its new flag.
                        var resultDeleteUserList = newUserList.Where(p => !computerUserMapsDto.UserList.Any(a => a.ObjectGuid == p.ObjectGuid));
                        if (resultDeleteUserList.Count() > 0)
                        {
                            foreach (var item in resultDeleteUserList)
                            {
                                // The mapping is found among the loaded rows by the linked user's
                                // GUID. Its User is then changed directly, so the user update at
                                // 322 writes that tracked entity.
                                var deleteItem = oPolicyUserMaps.Where(p => p.User?.ObjectGUID == item.ObjectGuid).FirstOrDefault();
                                deleteItem.IsDeleted = 1;
                                deleteItem.ModifiedAt = DateTime.UtcNow;
                                deleteItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                newPolicyList.Add(deleteItem);
                                deleteItem.User.UserTypeScopeId = (long)UserTypeEnum.None; // kullanıcı deactivation olacak
                                // updateUsersList is declared at 53 but is filled only here, so
                                // the user batch at 322 contains only users removed from the
                                // policy.
                                updateUsersList.Add(deleteItem.User);
                            }
                        }
                        else
                        {
                            foreach (var item in newUserList)
                            {
                                if (computerUserMapsDto.UserList.Any(a => a.ObjectGuid == item.ObjectGuid && a.IsProtected != item.IsProtected))
                                {
                                    if (item.IsProtected != null)
                                    {
                                        var updateItem = oPolicyUserMaps.Where(p => p.User?.ObjectGUID == item.ObjectGuid).FirstOrDefault();
                                        if (updateItem != null)
                                        {
                                            updateItem.IsProtected = computerUserMapsDto.UserList.Where(a => a.ObjectGuid == item.ObjectGuid).FirstOrDefault().IsProtected.Value;
                                            updateItem.ModifiedAt = DateTime.UtcNow;
                                            updateItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                            newPolicyList.Add(updateItem);
                                        }
                                    }

                                }
                            }
                        }
                        // Reassigned mappings are merged in, so one UpdateRange writes the
                        // soft-deletes or flag updates together with the moved mappings.
                        newPolicyList.AddRange(updatePolicyList);
                        await _policyUserMapsRepository.UpdateRange(newPolicyList);
                        await _usersRepository.UpdateRange(updateUsersList);

                        #endregion
                        // The change-log row is written only when the signed-in user's domain is
                        // in the cache. The policy name is read from the policies repository.
                        // CreatedBy here is the session user's ObjectGuid without the admin
                        // fallback used elsewhere.
                        if (resDomain is not null)

                        {
                            var policy = await _policiesRepository.Get(p => p.Id == computerUserMapsDto.PolicyId);
                            await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = computerUserMapsDto.PolicyId, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = policy.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                        }
                        // Completing the scope commits every insert and update above. Any
                        // exception before this point leaves the scope uncompleted, so the work is
                        // rolled back.
                        ts.Complete();
                        return new ResultItem(true, null, MessageConstants.UpdateSuccess);
                    }
                    else
                    {
                        // In this first-assignment branch, nothing can be removed or have its flag
                        // changed. Every requested object gets a new mapping, and each user whose
                        // domain is known is created or reactivated.
                        List<t_PolicyUserMaps> newPolicyList = new List<t_PolicyUserMaps>();
                        List<t_ADObjects> adObjects = new List<t_ADObjects>();
                        foreach (var item in computerUserMapsDto.ADObjectList)
                        {
                            var objectslist = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);
                            long currentUserObjectId = 0;
                            if (objectslist == null)
                            {
                                objectslist = (await _aDObjectsRepository.Add(new t_ADObjects
                                {
                                    DomainId = item.DomainId,
                                    ADObjectTypeScopeId = item.ADObjectTypeId.Value,
                                    Name = item.SamAccountName.LeftOrRight('(', true).Trim(),
                                    ObjectGUID = item.ObjectGuid.Value,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                    ProtectionScopeId = (long)UserTypeEnum.Protected
                                }));
                                currentUserObjectId = objectslist.Id;
                            }
                            else
                            {
                                // An existing object is treated as at 77: it is set to Protected,
                                // its DomainId is filled only when null, and it is queued for the
                                // update at 439.
                                objectslist.ProtectionScopeId = (long)UserTypeEnum.Protected;
                                objectslist.DomainId ??= item.DomainId;
                                adObjects.Add(objectslist);
                                currentUserObjectId = objectslist.Id;
                            }
                            // Unlike the check at 83, a mapping row is added for each object
                            // without first looking for a live mapping under another policy.
                            newPolicyList.Add(
                                new t_PolicyUserMaps
                                {
                                    PolicyId = computerUserMapsDto.PolicyId,
                                    ADObjectId = currentUserObjectId,
                                    IsProtected = item.IsProtected.Value,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                }
                                );
                        }
                        List<t_PolicyUserMaps> updatePolicyList = new List<t_PolicyUserMaps>();
                        // The user loop works like the one at 215. Users are resolved by domain
                        // and normalized name, created from the directory when missing, and an
                        // existing live mapping is moved onto this policy instead of being
                        // duplicated.
                        foreach (var item in computerUserMapsDto.UserList)
                        {
                            var userDomain = resDomains.FirstOrDefault(p => p.Id == item.DomainId);
                            if (userDomain == null)
                                continue;
                            item.SamAccountName = item.SamAccountName.LeftOrRight('(', true).Trim();
                            var objectslist = await _usersRepository.Get(p => p.DomainId == userDomain.Id && p.SamAccountName == item.SamAccountName);
                            if (objectslist is null)
                            {
                                var userAccSt = new ADUserRequestDto { SamAccountName = item.SamAccountName };
                                var parseUser = await Singleton<ADHelper>.Instance.CompleteUserInformation(userAccSt, userDomain, _mapper, null);
                                var userSearch = parseUser;
                                userSearch.FullList.ForEach(a =>
                                {
                                    a.SamAccountName = a.SamAccountName.LeftOrRight('(', true).Trim();
                                    a.DomainId = userDomain.Id;
                                });
                                var oADObjectAdded = await _aDObjectsService.ADObjectSync(userSearch.FullList);
                                userSearch.User.UserTypeScopeId = (long)UserTypeEnum.Protected; // kullanıcı aktif olacak
                                userSearch.User.LastLogon = null;
                                userSearch.User.PwdLastSet = null;
                                userSearch.User.IsDeleted = 0;
                                userSearch.User.IsAgentUser = false;
                                if (!string.IsNullOrEmpty(userSearch.User.Phone))
                                    userSearch.User.Phone = userSearch.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                                objectslist = (await _usersRepository.Add(userSearch.User));
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, objectslist.Id);
                            }
                            else
                            {
                                objectslist.UserTypeScopeId = (long)UserTypeEnum.Protected; // kullanıcı aktif olacak
                                objectslist.IsDeleted = 0;
                                objectslist.ModifiedAt = DateTime.UtcNow;
                                objectslist.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                objectslist = (await _usersRepository.Update(objectslist));
                            }
                            // The lookup is not limited to this policy, so a user already mapped
                            // under another policy is taken over by this one.
                            var oPolicyUserMap = await _policyUserMapsRepository.Get(p => p.UserId == objectslist.Id && p.IsDeleted == 0);
                            if (oPolicyUserMap != null)
                            {
                                oPolicyUserMap.IsProtected = item.IsProtected.Value;
                                oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                                oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                oPolicyUserMap.PolicyId = computerUserMapsDto.PolicyId;
                                updatePolicyList.Add(oPolicyUserMap);
                            }
                            else
                            {
                                newPolicyList.Add(
                                    new t_PolicyUserMaps
                                    {
                                        PolicyId = computerUserMapsDto.PolicyId,
                                        UserId = objectslist.Id,
                                        IsProtected = item.IsProtected.Value,
                                        IsDeleted = 0,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = SessionHelper.User.User.ObjectGuid == System.Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                    }
                                    );
                            }
                        }
                        // Inserts run before the updates. The objects and users created above
                        // already have Ids, so every row in this batch can reference them.
                        await _policyUserMapsRepository.AddRange(newPolicyList);
                        await _policyUserMapsRepository.UpdateRange(updatePolicyList);
                        await _aDObjectsRepository.UpdateRange(adObjects);

                        // The change-log condition and fields are the same as at 325.
                        if (resDomain is not null)
                        {
                            var policy = await _policiesRepository.Get(p => p.Id == computerUserMapsDto.PolicyId);
                            await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = computerUserMapsDto.PolicyId, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = policy.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                        }

                        // The scope is committed only after every write in this branch has
                        // succeeded.
                        ts.Complete();
                        return new ResultItem(true, null, MessageConstants.AddSuccess);
                    }
                }
                catch (Exception err)
                {
                    // The scope is disposed without Complete, so the transaction rolls back. The
                    // using block disposes it again on exit.
                    ts.Dispose();
                    // Only the exception message is logged, with the declaring type's name. The
                    // same UpdateFail result is returned for both branches.
                    Singleton<LogHelper>.Instance.Write(err.Message, 8126, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                    return new ResultItem(false, null, MessageConstants.UpdateFail);
                }
            }
        }
    }
}

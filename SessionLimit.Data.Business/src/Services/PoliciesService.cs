/*
 * Creates, reads, edits, soft-deletes and reorders session protection policies, storing them
 * through the injected repositories. Each write path checks its preconditions, changes t_Policies
 * entities and saves them. It then writes change-log rows when the current user's domain is found
 * among the cached domains, and a syslog event when the session user's ObjectGuid is non-empty.
 * Deletion also clears the policy's computer maps, user maps and IP policies, and returns linked
 * users and directory objects to the None type. Every public method catches any exception, logs it
 * with its own code and returns a failed ResultItem whose status is still OK.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Audit fields come from SessionHelper.User. When that user's ObjectGuid is empty,
    /// ApplicationConstants.AdminCreatedBy is written as CreatedBy or ModifiedBy in its place.
    /// </summary>
    public class PoliciesService : IPoliciesService
    {
        private readonly IMapper _mapper;
        private readonly IPoliciesRepository _policiesRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly IComputersRepository _computersRepository;
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
        private readonly IPolicyComputerMapsRepository _policyComputerMapsRepository;
        private readonly IIPPoliciesRepository _iPPoliciesRepository;
        private readonly IADObjectsRepository _adObjectsRepository;
        private readonly ISettingsService _settingsService;

        private readonly IPolicyChangeLogRepository _policyChangeLogRepository;
        private readonly IDomainsRepository _domainsRepository;
        private readonly IADObjectMapsRepository _aDObjectMapsRepository;

        /// <summary>
        /// Built in the constructor from the settings service rather than injected, so every
        /// instance gets its own LogService.
        /// </summary>
        private LogService _logService;

        /// <summary>
        /// Stores the dependencies and builds the LogService. The settings service must be assigned
        /// before LogService is built, because it is passed in.
        /// </summary>
        public PoliciesService(IMapper mapper, IPoliciesRepository policiesRepository, IUsersRepository usersRepository, IComputersRepository computersRepository, IPolicyUserMapsRepository policyUserMapsRepository, IPolicyComputerMapsRepository policyComputerMapsRepository, IIPPoliciesRepository iPPoliciesRepository, IADObjectsRepository adObjectsRepository, ISettingsService settingsService, IPolicyChangeLogRepository policyChangeLogRepository, IDomainsRepository domainsRepository, IADObjectMapsRepository aDObjectMapsRepository)
        {
            _policiesRepository = policiesRepository;
            _usersRepository = usersRepository;
            _computersRepository = computersRepository;
            _mapper = mapper;
            _policyComputerMapsRepository = policyComputerMapsRepository;
            _policyUserMapsRepository = policyUserMapsRepository;
            _iPPoliciesRepository = iPPoliciesRepository;
            _adObjectsRepository = adObjectsRepository;
            _settingsService = settingsService;
            _logService = new LogService(_settingsService);

            _policyChangeLogRepository = policyChangeLogRepository;
            _domainsRepository = domainsRepository;
            _aDObjectMapsRepository = aDObjectMapsRepository;
        }

        /// <summary>
        /// Rejects a name that matches, after trimming, an undeleted policy. Rejects a new policy
        /// once the highest priority has reached 999. Otherwise it appends the policy one slot
        /// after the current highest priority. A null Name throws, so the catch block returns a
        /// failed result.
        /// </summary>
        public async Task<ResultItem> AddSessionProtectionPolicy(SessionProtectionPolicyDto policy)
        {
            try
            {
                //Protection Policy Name must be unique
                var policyResult = await _policiesRepository.Get(p => p.IsDeleted == 0 && p.Name == policy.Name.Trim());
                if (policyResult != null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyAlreadyExist, HttpStatusCode.BadRequest, string.Empty);
                }

                //Priority must be unique
                var maxPriority = await _policiesRepository.GetMaxPolicyPriority();
                // 999 is the ceiling for priorities. If the highest reported priority is 998, the
                // new policy gets 999 and the next add is refused with MaxPolicy.
                if (maxPriority == 999)
                {
                    return new ResultItem(false, null, MessageConstants.MaxPolicy, HttpStatusCode.BadRequest, string.Empty);
                }

                // The new policy goes to the end of the order: with a highest priority of 4 it
                // gets PriorityOrder 5. CreatedAt is taken from local time here, while the
                // change-log row below is stamped with UTC.
                var newItem = new t_Policies
                {
                    Name = policy.Name.Trim(),
                    Description = policy.Description,
                    RemoteLimit = policy.RemoteLimit,
                    RemoteLimitEnabled = policy.RemoteLimitEnabled,
                    InteractiveLimit = policy.InteractiveLimit,
                    InteractiveLimitEnabled = policy.InteractiveLimitEnabled,
                    IsDeleted = 0,
                    PriorityOrder = maxPriority + 1,
                    EnableValue = policy.Enabled,
                    CreatedAt = DateTime.Now,
                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                };

                var resultItem = await _policiesRepository.Add(newItem);
                if (resultItem != null)
                {
                    // The domain list comes from SetCacheDomain and is matched on the session
                    // user's domain guid. With no match, the policy is saved but no change-log row
                    // is written.
                    var resDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (resDomain != null)
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = resultItem.Id, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = resultItem.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                    // Only users with a non-empty ObjectGuid produce a syslog event. The
                    // AdminCreatedBy fallback case is saved silently.
                    if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                        await _logService.AddSyslog(SysEventLogChildEnum.LogAddPolicyOperations, new SendSyslogMessageDto() { SamAccountName = SessionHelper.User.User.SamAccountName ?? "" }, "PS-102");

                    return new ResultItem(true, null, MessageConstants.AddSuccess, HttpStatusCode.OK, string.Empty);
                }
                else
                {
                    // A null return from the repository's Add is the only failure path that gives
                    // BadRequest. Exceptions go to the catch block instead.
                    return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest, string.Empty);
                }
            }
            catch (Exception exc)
            {
                // The failure result carries HttpStatusCode.OK and an empty message, so callers
                // must read the success flag rather than the status code.
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8113, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// All-or-nothing check: every requested id must match a distinct undeleted policy, or
        /// nothing is changed. A repeated id also fails. For example, [5, 5] loads one policy, 1
        /// differs from 2, and PolicyNotFound is returned.
        /// </summary>
        public async Task<ResultItem> DeleteSessionProtectionPolicies(List<long> idList)
        {
            try
            {
                // The loops and saves below walk these navigation properties (computer maps, user
                // maps with their User and ADObject, IP policies), so they are requested together
                // with the policies.
                var policyIncludes = new string[] { "PolicyComputerMaps", "PolicyUserMaps.User", "PolicyUserMaps.ADObject", "IPPolicies" };
                var sessionProtectionPolicyList = await _policiesRepository.GetList(p => idList.Contains(p.Id) && p.IsDeleted == 0, policyIncludes);
                if (sessionProtectionPolicyList.Count != idList.Count)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyNotFound, HttpStatusCode.BadRequest, string.Empty);
                }

                // The domain is looked up once for the whole batch. If it is not found, no
                // change-log row is written for any deleted policy.
                var domainResult = await _domainsRepository.SetCacheDomain();
                var resDomain = domainResult.FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);

                foreach (var sessionProtectionPolicy in sessionProtectionPolicyList)
                {
                    // Deletion is a soft delete: IsDeleted is set to 1, and the rows stay in the
                    // store with modification stamps.
                    sessionProtectionPolicy.IsDeleted = 1;
                    sessionProtectionPolicy.ModifiedAt = DateTime.UtcNow;
                    sessionProtectionPolicy.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                    // Each computer map of the policy is soft-deleted with the same stamps. They
                    // are saved after the policy itself.
                    foreach (var item in sessionProtectionPolicy.PolicyComputerMaps)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                    }

                    // User maps are soft-deleted, and the user or directory object each one points
                    // to is reset. A map may carry a User, an ADObject, or both; each is handled
                    // on its own.
                    foreach (var policyUserMaps in sessionProtectionPolicy.PolicyUserMaps)
                    {
                        policyUserMaps.IsDeleted = 1;
                        policyUserMaps.ModifiedAt = DateTime.UtcNow;
                        policyUserMaps.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                        if (policyUserMaps.User != null)
                        {
                            // Releasing the assignment returns the user to the None type.
                            policyUserMaps.User.UserTypeScopeId = (long)UserTypeEnum.None;
                            policyUserMaps.User.ModifiedAt = DateTime.UtcNow;
                            policyUserMaps.User.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        }
                        if (policyUserMaps.ADObject != null)
                        {
                            // The directory object's ProtectionScopeId is reset using the
                            // UserTypeEnum.None value, not a separate scope enum.
                            policyUserMaps.ADObject.ProtectionScopeId = (long)UserTypeEnum.None;
                            policyUserMaps.ADObject.ModifiedAt = DateTime.UtcNow;
                            policyUserMaps.ADObject.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                            // Protected users tied to this directory object are switched back to
                            // None as well, so they do not keep the Protected type after the
                            // policy that set it is gone. Only undeleted maps with undeleted users
                            // are touched, and they are saved here, inside the loop, separately
                            // from the users of the policy's own user maps.
                            var adObjectMapList = await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.ADObjectId == policyUserMaps.ADObject.Id && a.User.UserTypeScopeId == (long)UserTypeEnum.Protected && a.User.IsDeleted == 0, new string[] { "User" });
                            // No users are saved when no map matches the filter.
                            if (adObjectMapList != null && adObjectMapList.Any())
                            {
                                var ipOnlyUserList = new List<t_Users>();
                                foreach (var itemIPOnlyUser in adObjectMapList)
                                {
                                    itemIPOnlyUser.User.UserTypeScopeId = (long)UserTypeEnum.None;
                                    itemIPOnlyUser.User.ModifiedAt = DateTime.UtcNow;
                                    itemIPOnlyUser.User.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                                    ipOnlyUserList.Add(itemIPOnlyUser.User);
                                }

                                // These users are saved once per directory object, while the outer
                                // loops are still running.
                                await _usersRepository.UpdateRange(ipOnlyUserList);
                            }
                        }
                    }

                    // IP policies attached to the policy are soft-deleted in the same way.
                    foreach (var item in sessionProtectionPolicy.IPPolicies)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                    }

                    // The policy row is saved first, then each child collection is saved with its
                    // own UpdateRange call.
                    await _policiesRepository.Update(sessionProtectionPolicy);

                    // Saving is skipped for a policy with no user maps. The users and directory
                    // objects reset above are written only through this block.
                    if (sessionProtectionPolicy.PolicyUserMaps.Count != 0 && sessionProtectionPolicy.PolicyUserMaps.FirstOrDefault() != null)
                    {
                        await _policyUserMapsRepository.UpdateRange(sessionProtectionPolicy.PolicyUserMaps);
                        // Maps that point to a directory object rather than a user give nulls,
                        // which are left out.
                        var userList = sessionProtectionPolicy.PolicyUserMaps.Select(x => x.User).Where(x => x != null);
                        if (userList.Count() != 0)
                        {
                            if (userList.FirstOrDefault() != null)
                            {
                                await _usersRepository.UpdateRange(userList.ToList());
                            }
                        }

                        // The same applies to directory objects: maps without an ADObject are left
                        // out.
                        var adObjecList = sessionProtectionPolicy.PolicyUserMaps.Select(x => x.ADObject).Where(x => x != null);
                        // Directory objects changed in the loop above are saved here. That
                        // includes objects whose linked Protected users were already saved inside
                        // the loop.
                        if (adObjecList.Count() != 0)
                        {
                            if (adObjecList.FirstOrDefault() != null)
                            {
                                await _adObjectsRepository.UpdateRange(adObjecList.ToList());
                            }
                        }
                    }

                    // Computer maps are saved only when the policy has any.
                    if (sessionProtectionPolicy.PolicyComputerMaps.Count != 0 && sessionProtectionPolicy.PolicyComputerMaps.FirstOrDefault() != null)
                    {
                        await _policyComputerMapsRepository.UpdateRange(sessionProtectionPolicy.PolicyComputerMaps);
                    }

                    // IP policies are saved only when the policy has any.
                    if (sessionProtectionPolicy.IPPolicies.Count != 0 && sessionProtectionPolicy.IPPolicies.FirstOrDefault() != null)
                    {
                        await _iPPoliciesRepository.UpdateRange(sessionProtectionPolicy.IPPolicies);
                    }

                    // One change-log row is written per deleted policy, using the domain found
                    // before the loop.
                    if (resDomain != null)
                    {
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = sessionProtectionPolicy.Id, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = sessionProtectionPolicy.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                    }
                }

                // A single syslog event covers the whole batch, however many policies were
                // deleted.
                if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                    await _logService.AddSyslog(SysEventLogChildEnum.LogDeletePolicyOperations, new SendSyslogMessageDto() { SamAccountName = SessionHelper.User.User.SamAccountName ?? "" }, "PS-201");

                return new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8115, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Maps all undeleted policies to DTOs and orders them by PriorityOrder, lowest first. The
        /// data is the deferred OrderBy sequence, not a materialised list.
        /// </summary>
        public async Task<ResultItem> GetAllSPPolicy()
        {
            try
            {
                var sessionProtectionPolicyList = await _policiesRepository.GetList(p => p.IsDeleted == 0);
                var result = _mapper.Map<List<t_PoliciesDto>>(sessionProtectionPolicyList);
                return new ResultItem(true, result.OrderBy(x => x.PriorityOrder), "", HttpStatusCode.OK, string.Empty);
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8112, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Reports success whether or not an undeleted policy with this id exists, so callers must
        /// inspect the returned data.
        /// </summary>
        public async Task<ResultItem> GetSPPById(long id)
        {
            try
            {
                var model = await _policiesRepository.Get(p => p.Id == id && p.IsDeleted == 0);
                var result = _mapper.Map<t_PoliciesDto>(model);
                return new ResultItem(true, result, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8111, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Updates the name, description, limits and enabled flag of an undeleted policy.
        /// PriorityOrder and the policy's maps are left unchanged.
        /// </summary>
        public async Task<ResultItem> UpdateSessionProtectionPolicy(SessionProtectionPolicyDto policy)
        {
            try
            {
                // As in the add path, only a live policy is updated and its trimmed name must be
                // unique among the other live policies.
                var sessionProtectionPolicy = await _policiesRepository.Get(p => p.Id == policy.Id && p.IsDeleted == 0);
                if (sessionProtectionPolicy == null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyNotFound, HttpStatusCode.BadRequest, string.Empty);
                }
                // The policy being edited is excluded from the uniqueness check, so keeping its
                // own name is allowed. For example, renaming policy 3 to " Gold " is refused if
                // undeleted policy 7 is named "Gold".
                var policyResult = await _policiesRepository.Get(p => p.IsDeleted == 0 && p.Id != policy.Id && p.Name == policy.Name.Trim());
                if (policyResult != null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyAlreadyExist, HttpStatusCode.BadRequest, string.Empty);
                }

                sessionProtectionPolicy.Name = policy.Name.Trim();
                sessionProtectionPolicy.Description = policy.Description;
                sessionProtectionPolicy.RemoteLimit = policy.RemoteLimit;
                sessionProtectionPolicy.RemoteLimitEnabled = policy.RemoteLimitEnabled;
                sessionProtectionPolicy.InteractiveLimit = policy.InteractiveLimit;
                sessionProtectionPolicy.InteractiveLimitEnabled = policy.InteractiveLimitEnabled;
                sessionProtectionPolicy.EnableValue = policy.Enabled;
                // ModifiedAt is taken from local time here, while the delete and priority paths
                // stamp it with UTC.
                sessionProtectionPolicy.ModifiedAt = DateTime.Now;
                sessionProtectionPolicy.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                var result = await _policiesRepository.Update(sessionProtectionPolicy);
                if (result != null)
                {
                    // Unlike the add and delete paths, both the syslog event and the change-log
                    // row depend on a non-empty ObjectGuid. The AdminCreatedBy case therefore
                    // leaves no change-log row.
                    if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                    {
                        await _logService.AddSyslog(SysEventLogChildEnum.LogChangePolicyOperations, new SendSyslogMessageDto() { SamAccountName = SessionHelper.User.User.SamAccountName ?? "" }, "PS-277");

                        var domainResult = await _domainsRepository.SetCacheDomain();
                        var resDomain = domainResult.FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                        if (resDomain != null)
                        {
                            // The change log records the new (trimmed) name of the policy.
                            await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = (long)policy.Id, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = sessionProtectionPolicy.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                        }
                    }

                    return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, string.Empty);
                }
                else
                {
                    // A null return from Update gives UpdateFail with BadRequest. Exceptions go to
                    // the catch block.
                    return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest, string.Empty);
                }
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8114, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Sets each listed policy's PriorityOrder to the value supplied for its id. Policies are
        /// loaded without an IsDeleted filter, so deleted policies in the list are renumbered too.
        /// Unknown ids are ignored, and priorities are not checked for uniqueness or range.
        /// </summary>
        public async Task<ResultItem> UpdatePolicyPriority(List<PolicyPriorityOrderDto> policyPriorityOrderList)
        {
            try
            {
                var policyIdList = policyPriorityOrderList.Select(p => p.PolicyId).ToList();
                var policyList = await _policiesRepository.GetList(p => policyIdList.Contains(p.Id));
                // When no id matches, or the list is empty, nothing is saved or logged, and the
                // method still returns UpdateSuccess.
                if (policyList.Any())
                {
                    foreach (var item in policyList)
                    {
                        // If the same PolicyId appears more than once, the first entry wins. For
                        // example, entries (4, 2) and (4, 9) give policy 4 priority 2.
                        var policyPriorityOrderDto = policyPriorityOrderList.Where(p => p.PolicyId == item.Id).FirstOrDefault();
                        if (policyPriorityOrderDto != null)
                        {
                            item.PriorityOrder = policyPriorityOrderDto.PriorityOrder;
                            item.ModifiedAt = DateTime.UtcNow;
                            item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        }
                    }

                    // All renumbered policies are saved in one call after the loop, so the new
                    // order is written together.
                    await _policiesRepository.UpdateRange(policyList);

                    // When the user's domain is found, one change-log row is written per loaded
                    // policy, including any whose priority value did not change.
                    var resDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (resDomain != null)
                        foreach (var item in policyList)
                            await _policyChangeLogRepository.Add(new t_PolicyChangeLog { PolicyId = item.Id, DomainNetBIOS = resDomain.NetBIOS, Username = SessionHelper.User.User.SamAccountName, PolicyName = item.Name, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid });
                }

                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception exc)
            {
                // Any exception gives the same failed result with status OK, logged under code
                // 8128.
                Singleton<LogHelper>.Instance.Write(exc.Message.ToString(), 8128, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }
    }
}

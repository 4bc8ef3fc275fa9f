/*
 * Manages the IP restriction rows attached to policies: it reads a policy's active rows, bulk
 * inserts new ones, synchronises a policy's rows with a submitted list inside a transaction, and
 * soft-deletes single rows or a whole policy's rows by setting IsDeleted to 1. Audit fields come
 * from the current session user in SessionHelper, and a Guid.Empty user is recorded as
 * ApplicationConstants.AdminCreatedBy. After a successful write, a t_PolicyChangeLog entry is
 * added only when the session's DomainObjectGuid matches a domain returned by SetCacheDomain.
 * Exceptions are caught, their message is logged through LogHelper with a numeric code, and a bare
 * failed ResultItem is returned.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Transactions;

namespace SessionLimit.Data.Business.Services;
/// <summary>
/// Each public method returns a ResultItem whose first argument is the success flag; handled
/// failures add a message constant and usually HttpStatusCode.BadRequest.
/// </summary>
public class IPPoliciesService : IIPPoliciesService
{
    /// <summary>
    /// The mapper is used only to turn stored t_IPPolicies rows into t_IPPoliciesDto objects for
    /// GetPolicyIpRestriction.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IIPPoliciesRepository _iPPoliciesRepository;
    private readonly IPoliciesRepository _policiesRepository;
    private readonly IDomainsRepository _domainsRepository;
    private readonly IPolicyChangeLogRepository _policyChangeLogRepository;

    public IPPoliciesService(
        IMapper mapper,
        IIPPoliciesRepository iPPoliciesRepository,
        IPoliciesRepository policiesRepository,
        IDomainsRepository domainsRepository,
        IPolicyChangeLogRepository policyChangeLogRepository
        )
    {
        _mapper = mapper;
        _iPPoliciesRepository = iPPoliciesRepository;
        _policiesRepository = policiesRepository;
        _domainsRepository = domainsRepository;
        _policyChangeLogRepository = policyChangeLogRepository;
    }
    /// <summary>
    /// Returns the policy's rows with IsDeleted == 0 as a List&lt;t_IPPoliciesDto&gt;; a null
    /// result from the repository still counts as success, with null data.
    /// </summary>
    public async Task<ResultItem> GetPolicyIpRestriction(long policyId)
    {
        try
        {
           
            var res = await _iPPoliciesRepository.GetList(p => p.IsDeleted == 0 && p.PolicyId == policyId);
            if (res == null)
                return new ResultItem(true, null);
            var IPAddressDto = _mapper.Map<List<t_IPPoliciesDto>>(res);
            return new ResultItem(true, IPAddressDto);
        }
        catch (Exception ex)
        {
            // GetCurrentMethod inside an async method reports the generated state machine, so
            // DeclaringType.Name is taken from that type.
            Singleton<LogHelper>.Instance.Write(ex.Message, 8118, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return await Task.FromResult(new ResultItem(false, null));
        }
    }
    /// <summary>
    /// The parent policy is checked only through the first item's PolicyId; every item is then
    /// inserted as a new row with that item's own PolicyId, and existing rows are left untouched.
    /// </summary>
    public async Task<ResultItem> AddPolicyIpRestriction(List<IPAddressDto> iPAddressList)
    {
        try
        {
            var firstItem = iPAddressList.FirstOrDefault();
            var checkExistPolicy = await _policiesRepository.Get(p => p.Id == firstItem.PolicyId && p.IsDeleted == 0);
            if (checkExistPolicy == null)
                return new ResultItem(false, null, MessageConstants.PolicyNotFound, System.Net.HttpStatusCode.BadRequest);

            List<t_IPPolicies> items = new List<t_IPPolicies>();
            foreach (var item in iPAddressList)
            {
                // CreatedBy falls back to ApplicationConstants.AdminCreatedBy when the session
                // user's ObjectGuid is Guid.Empty, so a row never stores an empty creator.
                items.Add(new t_IPPolicies
                {
                    PolicyId = item.PolicyId,
                    IPTypeScopeId = item.IPTypeScopeId,
                    IPRangeStart = item.IPRangeStart,
                    IPSubnetRange = item.IPSubnetRange,
                    IPRangeEnd = item.IPRangeEnd,
                    RemoteLimitEnabled = item.RemoteLimitEnabled,
                    InteractiveLimitEnabled = item.InteractiveLimitEnabled,
                    IsDeleted = 0,
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                           ? ApplicationConstants.AdminCreatedBy
                           : SessionHelper.User.User.ObjectGuid
                });
            }
            // A null return from AddRange is treated as a failed insert, and no change-log entry
            // is written in that case.
            var res = await _iPPoliciesRepository.AddRange(items);
            if (res != null)
            {
                // SetCacheDomain's result is searched for the session's domain; its NetBIOS name
                // goes into the log entry, and when no domain matches, the insert still reports
                // success without a log entry.
                var resDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomain != null)
                {
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                    {
                        PolicyId = checkExistPolicy.Id,
                        DomainNetBIOS = resDomain.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = checkExistPolicy.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid,
                    });
                }
                return new ResultItem(true, null, MessageConstants.AddSuccess);
            }
            return new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest);
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message, 8119, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return await Task.FromResult(new ResultItem(false, null));
        }
    }
    /// <summary>
    /// Makes the policy's stored active rows match the submitted list: items whose Id matches an
    /// active row update it, items with a null or 0 Id are inserted, and active rows of the policy
    /// missing from the list are soft-deleted. For example, stored rows 5, 6 and 7 with input Ids 5
    /// and 0 update row 5, mark rows 6 and 7 deleted and add one new row.
    /// </summary>
    public async Task<ResultItem> AddOrUpdatePolicyIpRestriction(List<IPAddressDto> iPAddressList)
    {
        // Use TransactionScope to ensure atomicity of the transaction
        using (var scope = new TransactionScope(
            TransactionScopeOption.Required,
            new TransactionOptions { IsolationLevel = IsolationLevel.ReadUncommitted },
            TransactionScopeAsyncFlowOption.Enabled))
        {
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits below; ReadUncommitted lets these reads see uncommitted changes made by other
            // transactions.
            try
            {
                var firstItem = iPAddressList.FirstOrDefault();
                var checkExistPolicy = await _policiesRepository.Get(p => p.Id == firstItem.PolicyId && p.IsDeleted == 0);
                if (checkExistPolicy == null)
                    return new ResultItem(false, null, MessageConstants.PolicyNotFound, System.Net.HttpStatusCode.BadRequest);

                // The list keeps one entry per input item, including null or 0 Ids of new items,
                // so it has the same count as iPAddressList.
                var updateIdList = iPAddressList.Select(p => p.Id).ToList();
                // Active rows whose Id appears in the input are loaded for updating; the lookup
                // filters only by Id, so a row is found even if its PolicyId differs from the
                // first item's.
                var updateIpAddressList = await _iPPoliciesRepository.GetList(p => updateIdList.Contains(p.Id) && p.IsDeleted == 0);

                // Active rows of the first item's policy whose Id is absent from the input are
                // loaded for soft deletion.
                var deletedIpAddressList = await _iPPoliciesRepository.GetList(p => !updateIdList.Contains(p.Id) && p.PolicyId == firstItem.PolicyId && p.IsDeleted == 0);
                var cacheDataDomains = await _domainsRepository.SetCacheDomain();
                var resDomain = cacheDataDomains.FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                // updateIdList has an entry for every input item, so this branch is taken whenever
                // iPAddressList is not empty.
                if (updateIdList.Any() || deletedIpAddressList.Any())
                {
                    // New items are recognised only by a null or 0 Id; any other unmatched Id is
                    // neither updated nor inserted.
                    var addIpAddressList = iPAddressList.Where(p => p.Id == null || p.Id == 0).ToList();
                    List<t_IPPolicies> mixItems = new List<t_IPPolicies>();
                    foreach (var item in updateIpAddressList)
                    {
                        // First cannot fail here, because each row was loaded by an Id taken from
                        // iPAddressList; with duplicate Ids, the first matching input item
                        // supplies the values.
                        var data = iPAddressList.Where(p => p.Id == item.Id).First();
                        item.PolicyId = item.PolicyId;
                        item.IPTypeScopeId = data.IPTypeScopeId;
                        item.IPRangeStart = data.IPRangeStart;
                        item.IPSubnetRange = data.IPSubnetRange;
                        item.IPRangeEnd = data.IPRangeEnd;
                        item.RemoteLimitEnabled = data.RemoteLimitEnabled;
                        item.InteractiveLimitEnabled = data.InteractiveLimitEnabled;
                        // An updated row gets a fresh CreatedAt and CreatedBy; ModifiedAt and
                        // ModifiedBy are set only on the rows marked deleted below.
                        item.CreatedAt = DateTime.UtcNow;
                        item.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                               ? ApplicationConstants.AdminCreatedBy
                               : SessionHelper.User.User.ObjectGuid;
                        mixItems.Add(item);
                    }
                    // Removed rows stay in the table with IsDeleted set to 1, stamped with the
                    // modifying user and time.
                    foreach (var item in deletedIpAddressList)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                               ? ApplicationConstants.AdminCreatedBy
                               : SessionHelper.User.User.ObjectGuid;
                        mixItems.Add(item);
                    }
                    // Updates and soft deletes go to the repository in one UpdateRange call, and a
                    // null result is treated as failure.
                    var os = await _iPPoliciesRepository.UpdateRange(mixItems);
                    if (os == null)
                    {
                        scope.Dispose(); // Cancel TransactionScope if operation is unsuccessful
                        return new ResultItem(false, null, MessageConstants.UpdateFail);
                    }
                    // New rows are inserted only after the update call has succeeded, so an update
                    // failure inserts nothing.
                    List<t_IPPolicies> addduleItems = new List<t_IPPolicies>();
                    foreach (var item in addIpAddressList)
                    {
                        addduleItems.Add(new t_IPPolicies
                        {
                            PolicyId = item.PolicyId,
                            IPTypeScopeId = item.IPTypeScopeId,
                            IPRangeStart = item.IPRangeStart,
                            IPSubnetRange = item.IPSubnetRange,
                            IPRangeEnd = item.IPRangeEnd,
                            RemoteLimitEnabled = item.RemoteLimitEnabled,
                            InteractiveLimitEnabled = item.InteractiveLimitEnabled,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                   ? ApplicationConstants.AdminCreatedBy
                                   : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    var res = await _iPPoliciesRepository.AddRange(addduleItems);
                    if (res == null)
                    {
                        scope.Dispose(); // Cancel TransactionScope if operation is unsuccessful
                        return new ResultItem(false, null, MessageConstants.UpdateFail);
                    }
                    // The change log is written inside the same transaction scope, before
                    // Complete.
                    if (resDomain != null)
                    {
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                        {
                            PolicyId = checkExistPolicy.Id,
                            DomainNetBIOS = resDomain.NetBIOS,
                            Username = SessionHelper.User.User.SamAccountName,
                            PolicyName = checkExistPolicy.Name,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid,
                        });
                    }
                    // This branch returns here, so the change-log block after the if/else runs
                    // only for the insert-only branch.
                    scope.Complete(); // Commit TransactionScope if operation is successful
                    
                    return new ResultItem(true, null, MessageConstants.UpdateSuccess);
                }
                else
                {
                    // Here every input item is inserted as a new row regardless of its Id.
                    List<t_IPPolicies> items = new List<t_IPPolicies>();
                    foreach (var item in iPAddressList)
                    {
                        items.Add(new t_IPPolicies
                        {
                            PolicyId = item.PolicyId,
                            IPTypeScopeId = item.IPTypeScopeId,
                            IPRangeStart = item.IPRangeStart,
                            IPSubnetRange = item.IPSubnetRange,
                            IPRangeEnd = item.IPRangeEnd,
                            RemoteLimitEnabled = item.RemoteLimitEnabled,
                            InteractiveLimitEnabled = item.InteractiveLimitEnabled,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                   ? ApplicationConstants.AdminCreatedBy
                                   : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    var res = await _iPPoliciesRepository.AddRange(items);
                    if (res == null)
                    {
                        scope.Dispose(); // Cancel TransactionScope if operation is unsuccessful
                        return new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest);
                    }
                }

                if (resDomain != null)
                {
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                    {
                        PolicyId = checkExistPolicy.Id,
                        DomainNetBIOS = resDomain.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = checkExistPolicy.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid,
                    });
                }
                // Without Complete, disposing the scope at the end of the using block rolls back
                // every write made above.
                scope.Complete(); // Commit TransactionScope if operation is successful
                
                return new ResultItem(true, null, MessageConstants.AddSuccess);
            }
            catch (Exception ex)
            {
                scope.Dispose(); // Cancel TransactionScope if an exception occurs
                Singleton<LogHelper>.Instance.Write(ex.Message, 8120, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null));
            }
        }
    }
    /// <summary>
    /// Soft-deletes one IP restriction row by Id and logs the change against that row's policy.
    /// </summary>
    public async Task<ResultItem> DeleteIpRestrictionFromIPTable(long ipId)
    {
        try
        {
            // Policy 
            var inc = new[] { "Policy" };
            // Loading the Policy navigation makes result.Policy.Name available for the log entry;
            // the lookup does not filter on IsDeleted, so an already deleted row is found and
            // stamped again.
            var result = await _iPPoliciesRepository.Get(ip => ip.Id == ipId,inc);
            if (result == null)
                return new ResultItem(false, null, MessageConstants.PolicyIpRestrictionNotFound, System.Net.HttpStatusCode.BadRequest);

            result.IsDeleted = 1;
            result.ModifiedAt = DateTime.UtcNow;
            result.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                               ? ApplicationConstants.AdminCreatedBy
                               : SessionHelper.User.User.ObjectGuid;
            // A null return from Update is reported as DeletedFail with BadRequest.
            var res = await _iPPoliciesRepository.Update(result);
            if (res != null)
            {
                var resDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomain != null)
                {
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                    {
                        PolicyId = result.PolicyId,
                        DomainNetBIOS = resDomain.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = result.Policy.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid,
                    });
                }
                return new ResultItem(true, null, MessageConstants.DeletedSuccess);
            }
            return new ResultItem(false, null, MessageConstants.DeletedFail, System.Net.HttpStatusCode.BadRequest);
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message, 8121, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return await Task.FromResult(new ResultItem(false, null));
        }
    }
    /// <summary>
    /// Soft-deletes every row belonging to the given policy Id and writes one change-log entry for
    /// that policy.
    /// </summary>
    public async Task<ResultItem> DeletePolicyIpRestriction(long id)
    {
        try
        {
           
            // Policy 
            var inc = new[] { "Policy" };
            // All rows of the policy are loaded with their Policy, including rows already marked
            // deleted, which get new ModifiedAt and ModifiedBy values too.
            var result = await _iPPoliciesRepository.GetList(p=>p.PolicyId==id,inc);
            if (result == null)
                return new ResultItem(false, null, MessageConstants.PolicyIpRestrictionNotFound, System.Net.HttpStatusCode.BadRequest);

            foreach (var item in result)
            {
                item.IsDeleted = 1;
                item.ModifiedAt = DateTime.UtcNow;
                item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                               ? ApplicationConstants.AdminCreatedBy
                               : SessionHelper.User.User.ObjectGuid;
            }
            var res = await _iPPoliciesRepository.UpdateRange(result);
            if (res != null)
            {
                var resDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomain != null)
                {
                    // The policy's Id and Name for the log entry are read from the first returned
                    // row.
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                    {
                        PolicyId = result.FirstOrDefault().PolicyId,
                        DomainNetBIOS = resDomain.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = result.FirstOrDefault().Policy.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid,
                    });
                }
                return new ResultItem(true, null, MessageConstants.DeletedSuccess);
            }
            return new ResultItem(false, null, MessageConstants.DeletedFail, System.Net.HttpStatusCode.BadRequest);
        }
        catch (Exception ex)
        {
            // This catch logs with the same numeric code as DeleteIpRestrictionFromIPTable.
            Singleton<LogHelper>.Instance.Write(ex.Message, 8121, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return await Task.FromResult(new ResultItem(false, null));
        }
    }
}

/*
 * Keeps the set of computers and directory objects (users, groups and similar) bound to a
 * session-limit policy as soft-deletable mapping rows. It reads mappings with their domain data,
 * replaces a policy's mappings with a submitted list, or soft-deletes them all. Replacing first
 * loads the live mappings. If there are none, it inserts everything submitted. Otherwise it diffs
 * by object GUID, adding new rows and flagging dropped ones, creating missing directory or
 * computer records along the way. Successful writes add a policy change-log entry when the session
 * user's domain is known, and the replace runs inside one ambient transaction.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;
using System.Reflection;
using System.Transactions;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Each public method catches its own exceptions, logs the message with a method-specific code
    /// and the class name, and returns a failed ResultItem rather than throwing.
    /// </summary>
    public class PolicyComputerMapsService : IPolicyComputerMapsService
    {
        /// <summary>
        /// Used only to turn mapping entities into DTOs and to pass into the directory helper when
        /// it builds computer records.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Source and sink of the mapping rows; rows are never removed physically, only flagged
        /// through IsDeleted.
        /// </summary>
        private readonly IPolicyComputerMapsRepository _policyComputerMapsRepository;
        private readonly IADObjectsRepository _aDObjectsRepository;
        private readonly IDomainsRepository _domainsRepository;
        private readonly IComputersRepository _computersRepository;
        private readonly IADObjectsService _aDObjectsService;
        private readonly IADObjectMapsService _aDObjectMapsService;
        /// <summary>
        /// Receives one entry per successful add, replace or delete when the acting user's domain
        /// can be found.
        /// </summary>
        private readonly IPolicyChangeLogRepository _policyChangeLogRepository;
        private readonly IPoliciesRepository _policiesRepository;

        /// <summary>
        /// All collaborators are supplied by the caller, usually a DI container, and stored
        /// unchanged.
        /// </summary>
        public PolicyComputerMapsService(
            IMapper mapper,
            IPolicyComputerMapsRepository policyComputerMapsRepository,
            IADObjectsRepository aDObjectsRepository,
            IDomainsRepository domainsRepository,
            IComputersRepository computersRepository,
            IADObjectsService aDObjectsService,
            IADObjectMapsService aDObjectMapsService,
            IPolicyChangeLogRepository policyChangeLogRepository,
            IPoliciesRepository policiesRepository)
        {
            _mapper = mapper;
            _policyComputerMapsRepository = policyComputerMapsRepository;
            _aDObjectsRepository = aDObjectsRepository;
            _domainsRepository = domainsRepository;
            _computersRepository = computersRepository;
            _aDObjectsService = aDObjectsService;
            _aDObjectMapsService = aDObjectMapsService;
            _policyChangeLogRepository = policyChangeLogRepository;
            _policiesRepository = policiesRepository;
        }

        /// <summary>
        /// Returns success with no data when the policy has no live mappings, so callers must treat
        /// a null payload as an empty list rather than an error.
        /// </summary>
        public async Task<ResultItem> GetPolicyComputerMaps(long policyId)
        {
            try
            {
                // The include paths load each mapping's computer or directory object together with
                // its domain, so the mapper has the related names to fill the DTOs.
                List<t_PolicyComputerMaps> resPolicyComputerMaps = await _policyComputerMapsRepository.GetList(
                   p => p.IsDeleted == 0 && p.PolicyId == policyId,
                   ["Computer.Domain", "ADObject.Domain"]);

                if (!resPolicyComputerMaps.Any())
                {
                    return new ResultItem(true, null, "", HttpStatusCode.OK);
                }

                var firstItem = resPolicyComputerMaps.First();
                // Only this DTO list is returned; the entities themselves stay with the
                // repository.
                var resPolicyComputerMapsDto = _mapper.Map<List<t_PolicyComputerMapsDto>>(resPolicyComputerMaps);

                return new ResultItem(true, resPolicyComputerMapsDto, "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // On failure the method still answers with HttpStatusCode.OK; only the success
                // flag of the ResultItem is false.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8122, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// Rebuilds the policy's mapping set from computerUserMapsDto.ComputerList, which carries
        /// both computers and other directory objects, separated by ADObjectTypeId. Every step
        /// shares one transaction, so inserted directory objects, computers and mapping rows commit
        /// together only when scope.Complete runs.
        /// </summary>
        public async Task<ResultItem> AddOrUpdatePolicyComputerMaps(ComputerUserMapsDto computerUserMapsDto)
        {
            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below across
            // threads, so repository calls enlist in it. Disposing the scope without Complete
            // rolls back all work done inside it.
            var scope = new TransactionScope(
                        TransactionScopeOption.Required,
                        new TransactionOptions
                        {
                            IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted
                        },
                        TransactionScopeAsyncFlowOption.Enabled);

            try
            {
                // Only live rows for this policy are loaded; whether any exist decides between the
                // diff branch and the insert-only branch.
                List<t_PolicyComputerMaps> resPolicyComputerMaps = await _policyComputerMapsRepository.GetList(
                    p => p.PolicyId == computerUserMapsDto.PolicyId && p.IsDeleted == 0,
                    ["Computer", "ADObject"]);

                #region ADSEARCH ADObject & Computer List Is NULL CONTROL

                // Null lists become empty so the filters that follow cannot throw. After this,
                // ADObjectList is replaced by the ComputerList entries that are neither users nor
                // computers, and ComputerList keeps only computers. User entries fall out of both
                // lists, and anything originally supplied in ADObjectList is discarded.
                if (computerUserMapsDto.ADObjectList == null)
                {
                    computerUserMapsDto.ADObjectList = new();
                }

                if (computerUserMapsDto.ComputerList == null)
                {
                    computerUserMapsDto.ComputerList = new();
                }

                #endregion

                //ADObject & Kullanıcı & Grup 
                computerUserMapsDto.ADObjectList = computerUserMapsDto.ComputerList.Where(
                    p => p.ADObjectTypeId != (long)ADObjectTypeEnum.User &&
                    p.ADObjectTypeId != (long)ADObjectTypeEnum.Computer).ToList();

                //Computer & Bilgisayar 
                computerUserMapsDto.ComputerList = computerUserMapsDto.ComputerList.Where(
                    p => p.ADObjectTypeId == (long)ADObjectTypeEnum.Computer).ToList();

                // Diff branch. Existing rows are split by which foreign key is set, then compared
                // with the incoming lists by ObjectGuid. For stored G1 and G2 and incoming G2 and
                // G3, G3 gets a new row, G1 is flagged deleted, and G2 is left as stored,
                // including its limit flags.
                if (resPolicyComputerMaps.Any())
                {
                    #region # ADSearch ADObject List Update

                    // Every loaded row was filtered on this PolicyId, so any element gives the
                    // same policy id for the new rows.
                    var firstItem = resPolicyComputerMaps.First();
                    // Projects existing object mappings into the same DTO shape as the input, so
                    // both sides can be compared by ObjectGuid. The type field is filled only for
                    // symmetry; the comparison reads ObjectGuid alone.
                    var ADObjectList = resPolicyComputerMaps.Where(p => p.ADObjectId != null).Select(p => new ADSearchResponseDto
                    {
                        ObjectGuid = p.ADObject?.ObjectGUID,
                        SamAccountName = p.ADObject?.Name,
                        ADObjectTypeId = p.ADObject?.ADObjectTypeScopeId
                    }).ToList();

                    #region ADSearch Eklenen Kullanıcı/Grup ler PolicyComputerMaps Save

                    List<t_PolicyComputerMaps> policyComputerMapsList = new();
                    // Incoming objects whose GUID has no live mapping yet; the query is deferred
                    // and is evaluated when the foreach enumerates it.
                    var willAddADObject = computerUserMapsDto.ADObjectList
                        .Where(p => !ADObjectList.Select(x => x.ObjectGuid)
                        .Contains(p.ObjectGuid));

                    foreach (var item in willAddADObject)
                    {
                        // Reuses an existing directory object with the same GUID, even if it is
                        // not yet mapped to this policy, so only truly unknown objects create a
                        // t_ADObjects row.
                        var resADObject = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);

                        long adObjectId = default;

                        if (resADObject == null)
                        {
                            // ADObjectTypeId and ObjectGuid are read through .Value, so an
                            // incoming entry missing either throws here and sends the whole call
                            // to the catch block, rolling back the transaction.
                            var tADObjects = new t_ADObjects
                            {
                                DomainId = item.DomainId,
                                ADObjectTypeScopeId = item.ADObjectTypeId.Value,
                                Name = item.SamAccountName,
                                ObjectGUID = item.ObjectGuid.Value,
                                ProtectionScopeId = 11003L,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            };

                            // The Id returned by Add is needed right away as the foreign key of
                            // the mapping row built below.
                            adObjectId = (await _aDObjectsRepository.Add(tADObjects)).Id;
                        }
                        else
                        {
                            adObjectId = resADObject.Id;
                        }


                        // Limit flags left null in the request are stored as false.
                        policyComputerMapsList.Add(new t_PolicyComputerMaps
                        {
                            PolicyId = firstItem.PolicyId,
                            ADObjectId = adObjectId,
                            RemoteLimitEnabled = item.RemoteLimitEnabled ?? false,
                            InteractiveLimitEnabled = item.InteractiveLimitEnabled ?? false,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    // All new object mappings are written in one batch after the loop, so a
                    // failure inside the loop leaves none of them added.
                    await _policyComputerMapsRepository.AddRange(policyComputerMapsList);

                    #endregion

                    #region ADSearch Çıkartılan Kullanıcı/Grup ler PolicyComputerMaps Update 

                    policyComputerMapsList = new();
                    // Stored object mappings whose GUID no longer appears in the request; these
                    // are soft-deleted, not removed.
                    var willDeleteADObject = ADObjectList
                        .Where(p => !computerUserMapsDto.ADObjectList.Select(x => x.ObjectGuid)
                        .Contains(p.ObjectGuid));

                    foreach (var item in willDeleteADObject)
                    {
                        // Finds the loaded entity behind the projected DTO by GUID, so the tracked
                        // row itself is flagged and passed to UpdateRange.
                        var findItem = resPolicyComputerMaps.Where(p => p.ADObject?.ObjectGUID == item.ObjectGuid).FirstOrDefault();

                        findItem.IsDeleted = 0x1;
                        findItem.ModifiedAt = DateTime.UtcNow;
                        findItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                        policyComputerMapsList.Add(findItem);
                    }
                    await _policyComputerMapsRepository.UpdateRange(policyComputerMapsList);

                    #endregion
                    #endregion

                    #region # ADSearch Computer List Update

                    // Same projection for computer mappings, keyed on the computer's GUID.
                    var ComputerList = resPolicyComputerMaps.Where(p => p.ComputerId != null).Select(p => new ADSearchResponseDto
                    {
                        ObjectGuid = p.Computer?.ObjectGUID,
                        SamAccountName = p.Computer?.SamAccountName
                    }).ToList();

                    #region ADSearch Eklenen Bilgisayarlar PolicyComputerMaps Save

                    policyComputerMapsList = new();
                    // Incoming computers with no live mapping for this policy.
                    var willAddComputer = computerUserMapsDto.ComputerList.Where(p => !ComputerList.Select(x => x.ObjectGuid).Contains(p.ObjectGuid));
                    // The domain list is loaded once here and reused both for each computer's
                    // domain and for the change-log user lookup below.
                    var resCatcheDomainData = await _domainsRepository.SetCacheDomain();
                    foreach (var item in willAddComputer)
                    {
                        // A computer whose DomainId is not in the cached domains is skipped
                        // silently; no row is created and no error is returned.
                        var resDomain = resCatcheDomainData.FirstOrDefault(p => p.Id == item.DomainId);

                        if (resDomain != null)
                        {
                            // A computer already stored under this GUID is reused, and only its
                            // mapping row is created.
                            var resComputer = await _computersRepository.Get(p => p.ObjectGUID == item.ObjectGuid);

                            if (resComputer == null)
                            {
                                #region ADHelper CompleteComputerInformation

                                var computerDto = new ADComputerRequestDto
                                {
                                    ComputerName = item.SamAccountName,
                                    ObjectGuid = item.ObjectGuid.ToString()
                                };
                                // For an unknown computer, the directory helper builds the
                                // computer entity and a FullList of related directory objects from
                                // the domain. Every FullList entry is then stamped with the
                                // resolved domain id.
                                var completeComputerResult = await Singleton<ADHelper>.Instance.CompleteComputerInformation(computerDto, resDomain, _mapper, true);
                                completeComputerResult.FullList.ForEach(a => a.DomainId = resDomain.Id);

                                #endregion

                                // The order matters: related objects are synced first, the
                                // computer is inserted to obtain its Id, and only then are the
                                // synced objects linked to that computer id.
                                var oADObjectAdded = await _aDObjectsService.ADObjectSync(completeComputerResult.FullList);
                                resComputer = await _computersRepository.Add(completeComputerResult.Computer);
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, null, resComputer.Id);
                            }

                            policyComputerMapsList.Add(new t_PolicyComputerMaps
                            {
                                PolicyId = firstItem.PolicyId,
                                ComputerId = resComputer.Id,
                                RemoteLimitEnabled = item.RemoteLimitEnabled ?? false,
                                InteractiveLimitEnabled = item.InteractiveLimitEnabled ?? false,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            });
                        }
                    }
                    // Writes all new computer mappings in one batch, as for directory objects
                    // above.
                    await _policyComputerMapsRepository.AddRange(policyComputerMapsList);

                    #endregion

                    #region ADSearch Çıkartılan Bilgisayarlar PolicyComputerMaps Update 

                    policyComputerMapsList = new();
                    // Stored computer mappings whose GUID is absent from the request.
                    var willUpdateComputer = ComputerList.Where(p => !computerUserMapsDto.ComputerList.Select(x => x.ObjectGuid).Contains(p.ObjectGuid));

                    foreach (var item in willUpdateComputer)
                    {
                        var findItem = resPolicyComputerMaps.Where(p => p.Computer?.ObjectGUID == item.ObjectGuid).FirstOrDefault();

                        findItem.IsDeleted = 0x1;
                        findItem.ModifiedAt = DateTime.UtcNow;
                        findItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                        policyComputerMapsList.Add(findItem);
                    }

                    // Only this last batch's result is checked for null; the earlier AddRange and
                    // UpdateRange results in this branch are not inspected.
                    var resUpdatePolicyComputerMapsComputer = await _policyComputerMapsRepository.UpdateRange(policyComputerMapsList);

                    #endregion
                    #endregion

                    // A null result disposes the scope without Complete, so every insert made
                    // earlier in this call is rolled back before the failure is returned.
                    if (resUpdatePolicyComputerMapsComputer == null)
                    {
                        //rollback transaction
                        scope.Dispose();
                        return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest);
                    }

                    // The session user's domain is matched by GUID against the cached domains.
                    // Without a match, the mappings still commit but no change-log entry is
                    // written.
                    var resDomainUser = resCatcheDomainData.FirstOrDefault(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (resDomainUser != null)
                    {
                        var resPolicyUpdate = await _policiesRepository.Get(p => p.Id == firstItem.PolicyId);
                        // The log's CreatedBy takes the session GUID directly, without the
                        // AdminCreatedBy substitution used for mapping rows.
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                        {
                            PolicyId = firstItem.PolicyId,
                            DomainNetBIOS = resDomainUser.NetBIOS,
                            Username = SessionHelper.User.User.SamAccountName,
                            PolicyName = resPolicyUpdate.Name,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid
                        });
                    }
                    // Commits everything done in this call; the later dispose in finally then ends
                    // the scope without undoing it.
                    scope.Complete();
                    return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
                }
                else
                {
                    #region ADSearch Eklenen Kullanıcı/Grup ler PolicyComputerMaps Save

                    // Insert-only branch: the policy had no live mappings, so every filtered
                    // incoming entry is added, and the policy id comes from the request instead of
                    // an existing row.
                    List<t_PolicyComputerMaps> policyComputerMapsList = new();
                    foreach (var item in computerUserMapsDto.ADObjectList)
                    {
                        // As in the diff branch, an existing directory object with the same GUID
                        // is reused, and only unknown GUIDs create a new t_ADObjects row.
                        var resADObject = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);

                        long adObjectId = default;

                        if (resADObject == null)
                        {
                            var tADObjects = new t_ADObjects
                            {
                                DomainId = item.DomainId,
                                ADObjectTypeScopeId = item.ADObjectTypeId.Value,
                                Name = item.SamAccountName,
                                ObjectGUID = item.ObjectGuid.Value,
                                ProtectionScopeId = 11003L,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            };

                            adObjectId = (await _aDObjectsRepository.Add(tADObjects)).Id;
                        }
                        else
                        {
                            adObjectId = resADObject.Id;
                        }

                        // Object and computer mappings go into one shared list and are saved
                        // together after both loops.
                        policyComputerMapsList.Add(new t_PolicyComputerMaps
                        {
                            PolicyId = computerUserMapsDto.PolicyId,
                            ADObjectId = adObjectId,
                            RemoteLimitEnabled = item.RemoteLimitEnabled ?? false,
                            InteractiveLimitEnabled = item.InteractiveLimitEnabled ?? false,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    #endregion

                    #region ADSearch Eklenen Bilgisayarlar PolicyComputerMaps Save

                    foreach (var item in computerUserMapsDto.ComputerList)
                    {
                        // This branch looks up each computer's domain from the repository per item
                        // instead of from the domain cache; unknown domains again skip the
                        // computer.
                        var resDomain = await _domainsRepository.Get(p => p.Id == item.DomainId);
                        if (resDomain != null)
                        {
                            var resComputer = await _computersRepository.Get(p => p.ObjectGUID == item.ObjectGuid);

                            if (resComputer == null)
                            {
                                #region ADHelper CompleteComputerInformation

                                var computerDto = new ADComputerRequestDto
                                {
                                    ComputerName = item.SamAccountName,
                                    ObjectGuid = item.ObjectGuid.ToString()
                                };
                                // An unknown computer is completed through the directory helper,
                                // its related objects are synced, then the computer is saved and
                                // linked, in the same order as the diff branch.
                                var completeComputerResult = await Singleton<ADHelper>.Instance.CompleteComputerInformation(computerDto, resDomain, _mapper, true);
                                completeComputerResult.FullList.ForEach(a => a.DomainId = resDomain.Id);

                                #endregion

                                var oADObjectAdded = await _aDObjectsService.ADObjectSync(completeComputerResult.FullList);
                                resComputer = await _computersRepository.Add(completeComputerResult.Computer);
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, null, resComputer.Id);
                            }

                            policyComputerMapsList.Add(new t_PolicyComputerMaps
                            {
                                PolicyId = computerUserMapsDto.PolicyId,
                                ComputerId = resComputer.Id,
                                RemoteLimitEnabled = item.RemoteLimitEnabled ?? false,
                                InteractiveLimitEnabled = item.InteractiveLimitEnabled ?? false,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            });
                        }
                    }

                    // One AddRange stores both directory-object and computer mappings gathered
                    // above.
                    var resAddPolicyComputerMaps = await _policyComputerMapsRepository.AddRange(policyComputerMapsList);
                    #endregion

                    // A null result from the combined insert disposes the scope without Complete,
                    // rolling back the computers and directory objects created earlier.
                    if (resAddPolicyComputerMaps == null)
                    {
                        //rollback transaction
                        scope.Dispose();
                        return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest);
                    }

                    // Here the acting user's domain comes from a direct repository query rather
                    // than the cache used in the diff branch.
                    var resDomainUser = await _domainsRepository.Get(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (resDomainUser != null)
                    {
                        var resPolicyUpdate = await _policiesRepository.Get(p => p.Id == computerUserMapsDto.PolicyId);
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                        {
                            PolicyId = computerUserMapsDto.PolicyId,
                            DomainNetBIOS = resDomainUser.NetBIOS,
                            Username = SessionHelper.User.User.SamAccountName,
                            PolicyName = resPolicyUpdate.Name,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid
                        });
                    }
                    // Commits the new rows and the change-log entry together.
                    scope.Complete();
                    return new ResultItem(true, null, MessageConstants.AddSuccess, HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                // Any exception disposes the scope uncommitted, so no partial inserts or flags
                // survive; the caller still receives HttpStatusCode.OK with a false flag.
                scope.Dispose();
                Singleton<LogHelper>.Instance.Write(ex.Message, 8123, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }

            finally
            {
                // Runs on every exit. After Complete it finalizes the commit, and on other paths
                // it makes sure the scope is ended.
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Soft-deletes every mapping of a policy. Unlike the replace operation, it opens no
        /// TransactionScope, so the flag update and the change-log insert are separate writes.
        /// </summary>
        public async Task<ResultItem> DeletePolicyComputerMaps(long policyId)
        {
            try
            {
                // No IsDeleted filter is applied, so rows already flagged are loaded too and get
                // their ModifiedAt and ModifiedBy refreshed.
                var resPolicyComputerMaps = await _policyComputerMapsRepository.GetList(p => p.PolicyId == policyId);

                // Only a null list counts as not found; an empty list goes on, updates nothing,
                // and still reports success and writes a change-log entry.
                if (resPolicyComputerMaps == null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyComputerMapsNotFound, HttpStatusCode.BadRequest);
                }

                foreach (var item in resPolicyComputerMaps)
                {
                    item.IsDeleted = 0x1;
                    item.ModifiedAt = DateTime.UtcNow;
                    // Mirrors the other writers: an empty session GUID is recorded as
                    // ApplicationConstants.AdminCreatedBy.
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                }

                // The flagged entities are saved in one batch, and a null result is treated as a
                // failed delete.
                var resDeletePolicyComputerMaps = await _policyComputerMapsRepository.UpdateRange(resPolicyComputerMaps);

                if (resDeletePolicyComputerMaps == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest);
                }

                // The change log needs the NetBIOS name of the acting user's domain. When that
                // domain is not found, the delete still succeeds without a log entry.
                var resDomainUser = await _domainsRepository.Get(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomainUser != null)
                {
                    var resPolicyUpdate = await _policiesRepository.Get(p => p.Id == policyId);
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog
                    {
                        PolicyId = policyId,
                        DomainNetBIOS = resDomainUser.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = resPolicyUpdate.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid
                    });
                }

                return new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK);
            }

            catch (Exception ex)
            {
                // Logged under its own code, distinct from the other two methods, and answered
                // with a failed result carrying HttpStatusCode.OK.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8124, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }
    }
}

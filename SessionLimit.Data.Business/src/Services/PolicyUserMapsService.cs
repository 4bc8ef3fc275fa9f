/*
 * Links policies to users and directory groups and reads those links back. It resolves the one
 * policy that governs a user, lists, counts and pages a policy's links, records unprotected user
 * and group links, and soft-deletes every link of a policy. Stored data is read and written only
 * through the injected repositories, and SessionHelper's current user supplies the CreatedBy and
 * ModifiedBy audit values and the domain for the change log. The ResultItem methods catch every
 * exception, log it under a fixed event number and return a failed ResultItem, while UserPolicies
 * and CurrentUserStatus swallow exceptions and return the value reached so far. The user type
 * scope (None, Protected, Unprotected) that UserPolicies and CurrentUserStatus read is also
 * written here: DeletePolicyUserMaps resets it to None and the UserPolicies fallback sets it to
 * Unprotected.
 */
#region USING DIRECTIVES
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Items;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
#endregion
namespace SessionLimit.Data.Business.Services
{
    public partial class PolicyUserMapsService : IPolicyUserMapsService
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Readonly dependencies that only the constructor sets; this part of the class keeps no
        /// other instance state between calls.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
        private readonly IADObjectsRepository _aDObjectsRepository;
        private readonly IADObjectMapsRepository _aDObjectMapsRepository;
        private readonly IDomainsRepository _domainsRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly IIPPoliciesRepository _iPPoliciesRepository;
        private readonly IADObjectsService _aDObjectsService;
        private readonly IADObjectMapsService _aDObjectMapsService;
        private readonly IPolicyComputerMapsRepository _policyComputerMapsRepository;
        private readonly IPoliciesRepository _policiesRepository;
        private readonly IPolicyChangeLogRepository _policyChangeLogRepository;


        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Stores each dependency in its field without null checks, so a null argument only shows
        /// up as an exception inside the first method that uses it, where that method's catch turns
        /// it into a failed result or a null or default return.
        /// </summary>
        public PolicyUserMapsService(IMapper mapper,
                                      IPolicyUserMapsRepository policyUserMapsRepository,
                                       IADObjectsRepository aDObjectsRepository,
                                     
                                       IDomainsRepository domainsRepository,
                                       IUsersRepository usersRepository,
                                       IADObjectsService aDObjectsService,
                                       IADObjectMapsService aDObjectMapsService,
                                       IADObjectMapsRepository aDObjectMapsRepository,
                                       IPolicyComputerMapsRepository policyComputerMapsRepository,
                                          IIPPoliciesRepository iPPoliciesRepository,
                                          IPoliciesRepository policiesRepository,
                                         IPolicyChangeLogRepository policyChangeLogRepository
            )
        {
            _mapper = mapper;
            _policyUserMapsRepository = policyUserMapsRepository;
            _aDObjectsRepository = aDObjectsRepository;
            _domainsRepository = domainsRepository;
            _usersRepository = usersRepository;
            _aDObjectsService = aDObjectsService;
            _aDObjectMapsService = aDObjectMapsService;
            _aDObjectMapsRepository = aDObjectMapsRepository;
            _policyComputerMapsRepository = policyComputerMapsRepository;
            _iPPoliciesRepository = iPPoliciesRepository;
            _policiesRepository = policiesRepository;
            _policyChangeLogRepository = policyChangeLogRepository;
        }

        #endregion

        /// <summary>
        /// Resolves the single policy that governs a user, or null when none applies. Direct user
        /// links count only when the user is not deleted and has the Protected or Unprotected type.
        /// Group links count when the group is not deleted, the user has a live membership in it,
        /// and the group's protection scope is Unprotected or Protected. Any exception is swallowed
        /// and whatever was resolved so far is returned.
        /// </summary>
        public async Task<t_PolicyUserMaps> UserPolicies(long pUserId)
        {
            // Stays null when no link and no fallback applies, and it is also what the catch path
            // returns, so null covers both "no policy" and a failure before any assignment.
            t_PolicyUserMaps? oUserPolicies = null;

            try
            {

                // The cached list is filtered in memory, so the navigations used below (User,
                // ADObject with its ADObjectMaps, Policy) must already be populated on the cached
                // rows; a missing User only drops the row, but a missing Policy or ADObjectMaps
                // throws and ends the lookup with null.
                List<t_PolicyUserMaps> oPolicyUserMaps = await _policyUserMapsRepository.GetCachePolicyUserMaps();

                // The two group clauses differ only in the scope they accept, so together they
                // admit a live group of either scope; a group whose scope is None never qualifies,
                // and neither does a direct link to a user whose type scope is None.
                List<t_PolicyUserMaps> oPolicyUserMapList = oPolicyUserMaps
                                                            .Where(a => 
                                                            (((a.User != null && a.User.Id == pUserId && a.User.IsDeleted == 0 )
                                                            && (a.User.UserTypeScopeId == (long)UserTypeEnum.Protected || 
                                                            a.User.UserTypeScopeId == (long)UserTypeEnum.Unprotected)) 
                                                            ||
                                                            ((a.ADObject != null && a.ADObject.IsDeleted == 0 &&
                                                            a.ADObject.ADObjectMaps.Any(b => b.UserId == pUserId && b.IsDeleted == 0) && a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected) ||
                                                            (a.ADObject != null && a.ADObject.IsDeleted == 0 &&
                                                            a.ADObject.ADObjectMaps.Any(b => b.UserId == pUserId && b.IsDeleted == 0) && a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Protected))
                                                            ))
                                                            .ToList();

                if (oPolicyUserMapList.Count>0)
                {
                    // Direct links beat group links outright: if any matched row has a UserId,
                    // only those rows are ranked, and group rows are used only when none has one.
                    // Within the chosen kind the lowest PriorityOrder wins, so a direct link to a
                    // priority-5 policy and a group link to a priority-1 policy resolve to the
                    // priority-5 policy.
                    long? oPolicyId =oPolicyUserMapList.Any(a=>a.UserId!=null)
                        ? oPolicyUserMapList.Where(a => a.UserId != null).OrderBy(a => a.Policy.PriorityOrder).FirstOrDefault().PolicyId
                        : oPolicyUserMapList.Where(a => a.ADObjectId != null).OrderBy(a => a.Policy.PriorityOrder).FirstOrDefault().PolicyId;

                  
                    // Takes the first matched row that carries the chosen PolicyId, which need not
                    // be the row ranked first when several rows share that policy.
                    oUserPolicies= oPolicyUserMapList.FirstOrDefault(a => a.PolicyId == oPolicyId);

                    // Searches the full cached list, not the filtered one, so a live
                    // IsProtected=false link of this user to the chosen policy is found even when
                    // that link failed the user or group conditions above.
                    t_PolicyUserMaps oCheckUserProtectPolicy = oPolicyUserMaps.FirstOrDefault(a => a.IsDeleted == 0 && a.IsProtected == false && a.UserId == pUserId
                          && a.PolicyId == oPolicyId
                         );

                    if (oCheckUserProtectPolicy!= null&& oCheckUserProtectPolicy.Id>0)
                    {
                        // An unprotected direct link to the winning policy cancels the whole
                        // result and discards the map picked above.
                        return null;
                    }
                }
                else
                {

                    // When no policy link matches, the user still gets a map if they belong to
                    // any live Unprotected group. This fallback builds a map in memory
                    // and never stores it.
                    t_Users? oCheckAdminUserObject = await _usersRepository.Get(a => a.Id == pUserId && a.IsDeleted == 0 && a.ADObjectMaps.Any(b => b.IsDeleted == 0 && b.ADObject.IsDeleted == 0 && b.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected), new string[] { "ADObjectMaps.ADObject" });

                    // The query already required a live membership in a live Unprotected group, so
                    // a non-null user normally has at least one map here; ADObjectMaps.ADObject
                    // was included so these checks can read each group's scope.
                    if (oCheckAdminUserObject != null && oCheckAdminUserObject.Id > 0 && oCheckAdminUserObject.ADObjectMaps.Any())
                    {

                        // When several memberships qualify, the ADObjectId set below comes from
                        // the first of them in load order.
                        if(oCheckAdminUserObject.ADObjectMaps.Any(a=> a.IsDeleted == 0 && a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected))
                        {
                            // Synthetic map with no Id and no PolicyId. Callers can only rely on
                            // IsProtected, the Unprotected scope and EnableValue set here.
                            oUserPolicies = new t_PolicyUserMaps()
                            {
                                ADObjectId = oCheckAdminUserObject.ADObjectMaps.Where(a => a.IsDeleted == 0 && a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected).FirstOrDefault().ADObjectId,
                                IsProtected = true,
                                UserId = oCheckAdminUserObject.Id,
                                ADObject = new t_ADObjects()
                                {
                                    ProtectionScopeId = (long)UserTypeEnum.Unprotected,
                                    IsDeleted = 0
                                },
                                IsDeleted = 0,
                                Policy = new t_Policies()
                                {
                                    IsDeleted = 0,
                                    EnableValue = true
                                }
                            };

                            // Side effect of a read: the user's type scope is rewritten and saved
                            // as Unprotected, the scope of the group.
                            oCheckAdminUserObject.UserTypeScopeId = (long)UserTypeEnum.Unprotected;
                            // The save runs again on every call that reaches this branch, even
                            // when the stored scope is already Unprotected.
                            await _usersRepository.Update(oCheckAdminUserObject);
                        }

                    }

                }

            }
            catch
            {
            }

            // If Update throws after the synthetic map was built, the silent catch still lets that
            // map be returned although the scope change was not saved.
            return oUserPolicies;
        }

        public async Task<ResultItem> GetPolicyUserMapsCount()
        {
            try
            {
                return await _policyUserMapsRepository.GetPolicyUserMapsCount();
            }
            catch (Exception ex)
            {
                // Logs the full exception text, stack trace included, under event 8042.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8042, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false);
            }
        }

        public async Task<ResultItem> GetPolicyUserMaps(long policyId)
        {
            try
            {
                // Reads only live rows of the policy; User.Domain and ADObject.Domain are loaded
                // so the mapper can fill each DTO's domain fields.
                var lng = await _policyUserMapsRepository.GetList(p => p.IsDeleted == (int)IsDeleted.False && p.PolicyId == policyId,
                new[] { "User.Domain", "ADObject.Domain" });

                if (!lng.Any())
                {
                    // A policy with no live links counts as success with no data, not as a
                    // failure, so callers must treat missing data as an empty list.
                    return new ResultItem(true);
                }

                var response = _mapper.Map<List<t_PolicyUserMapsDto>>(lng);
                return (new ResultItem(true, response));
            }
            catch (Exception exp)
            {
                Singleton<LogHelper>.Instance.Write(exp.Message, 8125, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // Only the exception message, without the stack trace, is logged here under event
                // 8125.
                return await Task.FromResult(new ResultItem(false));
            }
        }


        /// <summary>
        /// Brings the policy's user and object maps in line with the request (PolicyUserMapsService.AddPolicyToUser.cs).
        /// </summary>
        public Task<ResultItem> AddOrUpdatePolicyUserMaps(ComputerUserMapsDto computerUserMapsDto) => AddPolicyToUser(computerUserMapsDto);

        /// <summary>
        /// ADDS THE USER AND GROUP UNPROCTECTED MAPS
        /// </summary>
        /// <param name="pADSearchResponseDto">PARAM</param>
        /// <returns>ResultItem</returns>
        public async Task<ResultItem> AddUserAndGroupUnprotected(List<ADSearchResponseDto> pADSearchResponseDto)
        {
            // One try covers the whole loop, so an exception on any item stops the remaining items
            // and returns failure, while writes already made for earlier items stay in place.
            try
            {
                foreach (ADSearchResponseDto oItem in pADSearchResponseDto)
                {
                    // Stays null for a group and is set only in the user branch; the final link is
                    // keyed by UserId when it is set and otherwise by the item's Id as ADObjectId.
                    long? userId = null;
                    // Matches on both ObjectGuid and DomainId, so the same object found in another
                    // domain counts as a different user.
                    List<t_Users> userList = await _usersRepository.GetList(a => a.ObjectGUID == oItem.ObjectGuid && a.DomainId == oItem.DomainId, new string[] { "Domain" });

                    // Groups are t_ADObjects rows, so only a user item needs a t_Users row here.
                    if (!userList.Any() && oItem.ADObjectTypeId != (long)ADObjectTypeEnum.Group)
                    {
                        continue;
                    }

                    if (oItem.ADObjectTypeId != (long)ADObjectTypeEnum.Group)
                    {
                        #region USER
                        t_Users userItem = userList.FirstOrDefault() ?? throw new Exception(MessageConstants.NotLookup);
                        userId = userItem.Id;

                        // userList is non-empty in this branch because of the check above, so the
                        // else branch runs only for a found row whose Id is not positive.
                        if (userItem != null && userItem.Id > 0)
                        {
                            // Existing unprotected links are cleared only for Protected or None
                            // users. The first removed link is passed on so the matching
                            // object map can be soft-deleted as well.
                            if (userItem.UserTypeScopeId == (long)UserTypeEnum.Protected || userItem.UserTypeScopeId == (long)UserTypeEnum.None)
                            {
                                // The query filters on neither IsDeleted nor PolicyId, so every
                                // unprotected link of the user goes to SoftDeleteRange, including
                                // ones already soft-deleted. A user that is already Unprotected
                                // keeps its earlier links and simply gains the new one added
                                // below.
                                List<t_PolicyUserMaps> resPolicyUserMapList = await _policyUserMapsRepository.GetList(a => a.IsProtected == false && a.UserId == userItem.Id);


                                IEnumerable<t_PolicyUserMaps> resSoftDeletedPolicyUserMaps = await _policyUserMapsRepository.SoftDeleteRange(resPolicyUserMapList);

                                if (resSoftDeletedPolicyUserMaps.Any())
                                {
                                    await _usersRepository.SoftDeleteObjectMap(userItem.Id, resSoftDeletedPolicyUserMaps.FirstOrDefault());
                                }
                            }
                        }
                        else
                        {
                            t_Domains resDomain = await _domainsRepository.Get(a => a.Id == oItem.DomainId);

                            if (resDomain == null)
                            {
                                continue;
                            }
                            // The new user is stored as Unprotected in the item's domain.
                            // CreatedBy falls back to ApplicationConstants.AdminCreatedBy when the
                            // session user's ObjectGuid is Guid.Empty, and the other CreatedBy and
                            // ModifiedBy values in this class follow the same rule, except the
                            // change log entry in DeletePolicyUserMaps.
                            _ = await _usersRepository.Add(new t_Users()
                            {
                                IsDeleted = 0,
                                ObjectGUID = oItem.ObjectGuid ?? throw new Exception(MessageConstants.NotLookup),
                                UserTypeScopeId = (long)UserTypeEnum.Unprotected,
                                SamAccountName = oItem.Name,
                                DisplayName = oItem.Name,
                                DistinguishedName = oItem.DistinguishedName,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                DomainId = resDomain.Id,
                            });
                        }
                        #endregion
                    }
                    else if (oItem.ADObjectTypeId == (long)ADObjectTypeEnum.Group)
                    {
                        #region GROUP

                        List<t_PolicyUserMaps> oPolicyList = new();
                        IEnumerable<t_PolicyUserMaps> resSoftDeletedPolicyUserMaps = new List<t_PolicyUserMaps>();

                        t_Domains resDomain = await _domainsRepository.Get(p => p.Id == oItem.DomainId);

                        // A group of an unknown domain, or of a domain without an FQDN, is
                        // skipped, including its new link.
                        if (resDomain == null || string.IsNullOrEmpty(resDomain.FQDN))
                        {
                            continue;
                        }
                        else
                        {
                            // oItem.Id is used as the group key here and again in the new link, so
                            // for a group the caller must pass the t_ADObjects row's Id. As in the
                            // user branch, soft-deleted rows are selected too.
                            List<t_PolicyUserMaps> resPolicyUserMapList = await _policyUserMapsRepository.GetList(a => a.IsProtected == false && a.ADObjectId == oItem.Id);


                            if (resPolicyUserMapList.Any())
                            {
                                resSoftDeletedPolicyUserMaps = await _policyUserMapsRepository.SoftDeleteRange(resPolicyUserMapList);
                            }

                            
                            // Member cleanup depends only on the distinguished name; an item
                            // without one skips it but still gets its new link below.
                            string ou = oItem.DistinguishedName;
                            if (!string.IsNullOrEmpty(ou))
                            {
                                // The members are the users stored as members of the group with
                                // this distinguished name.
                                List<t_Users> memberUsers = (await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.UserId != null && a.ADObject.DistinguishedName == ou, new string[] { "User" })).Select(a => a.User).ToList();
                                if (memberUsers.Any())
                                {
                                    // Only live member users are processed, and a member without a
                                    // positive Id is passed over.
                                    foreach (t_Users resUser in memberUsers.Where(a => a.IsDeleted == 0))
                                    {
                                        if (resUser != null && resUser.Id > 0)
                                        {
                                            // Of each member's unprotected links, only those to a
                                            // group whose name equals the item's name, ignoring
                                            // case, are cleared. A link to "Sales" is cleared for
                                            // an item named "SALES", while direct user links
                                            // (their ADObject is null) and links to other groups
                                            // are kept. oItem.Name must not be null, or ToLower
                                            // throws and the whole call fails.
                                            List<t_PolicyUserMaps> resPolicyUserMapUserList = await _policyUserMapsRepository.GetList(a => a.IsProtected == false && a.UserId == resUser.Id, new string[] { "ADObject" });

                                            if (resPolicyUserMapUserList.Any())
                                            {
                                                resPolicyUserMapUserList = resPolicyUserMapUserList.Where(a => a.ADObject?.Name?.ToLower() == oItem.Name.ToLower()).ToList();

                                                if (resPolicyUserMapUserList.Any())
                                                {
                                                    IEnumerable<t_PolicyUserMaps>? userSoftDeletedList = await _policyUserMapsRepository.SoftDeleteRange(resPolicyUserMapUserList);

                                                    // As in the user branch, only the first removed link
                                                    // goes to SoftDeleteObjectMap, and null is passed
                                                    // when SoftDeleteRange returned none.
                                                    await _usersRepository.SoftDeleteObjectMap(resUser.Id, userSoftDeletedList.FirstOrDefault());
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                        }
                        #endregion
                    }


                    #region POLICY USER
                    // The new link has no PolicyId. A user's link takes the user's row as its
                    // UserId, a group's takes the item's Id as its ADObjectId. It is added even
                    // when the user branch found nothing to clear.
                    _ = await _policyUserMapsRepository.Add(new t_PolicyUserMaps()
                    {
                        ADObjectId = userId == null ? oItem.Id : null,
                        UserId = userId,
                        IsProtected = false,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                    });
                    #endregion
                }

                // Success is reported even when a continue skipped every item, so the result says
                // nothing about how many links were added.
                return await Task.FromResult(new ResultItem(true, "", MessageConstants.AddSuccess, HttpStatusCode.OK, ""));
            }
            catch (Exception exp)
            {
                // Logs the full exception text under event 8006.
                Singleton<LogHelper>.Instance.Write(exp.ToString(), 8006, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false));
            }
        }

        /// <summary>
        /// Deletes the policy user maps.
        /// </summary>
        /// <param name="policyId">PARAM</param>
        /// <returns>ResultItem</returns>
        public async Task<ResultItem> DeletePolicyUserMaps(long policyId)
        {
            // The query has no IsDeleted filter, so links deleted earlier are updated again and
            // their users and groups are reset as well.
            try
            {
                List<t_Users> oUserList = new();
                List<t_ADObjects> oADObjectList = new();

                var result = await _policyUserMapsRepository.GetList(p => p.PolicyId == policyId, new string[] { "User", "ADObject" });
                // An empty list is not null, so a policy without links still runs the updates and
                // the change log step.
                if (result == null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyComputerMapsNotFound, HttpStatusCode.BadRequest, "");
                }



                // A user or group linked more than once is added once per link, and each of those
                // entries receives the same reset values below.
                foreach (var item in result)
                {
                    if (item.User != null)
                        oUserList.Add(item.User);

                    if (item.ADObject != null)
                        oADObjectList.Add(item.ADObject);

                    item.IsDeleted = (int)IsDeleted.True;
                    item.ModifiedAt = DateTime.UtcNow;
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                }


                // The reset does not check whether the user or group is still linked to another
                // policy, so its scope becomes None even then; UserPolicies and CurrentUserStatus
                // read this scope afterwards.
                oUserList.ForEach(a => a.UserTypeScopeId = (long)UserTypeEnum.None);
                oUserList.ForEach(a => a.ModifiedAt = DateTime.UtcNow);
                oUserList.ForEach(a => a.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid);
                oADObjectList.ForEach(a => a.ProtectionScopeId = (long)UserTypeEnum.None);
                oADObjectList.ForEach(a => a.ModifiedAt = DateTime.UtcNow);
                oADObjectList.ForEach(a => a.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid);


                // Users, then groups, then the links are saved in three separate calls; if a later
                // call throws, the catch below runs after the earlier saves have already been
                // made.
                await _usersRepository.UpdateRange(oUserList);

                await _aDObjectsRepository.UpdateRange(oADObjectList);

                var res =   await _policyUserMapsRepository.UpdateRange(result);

                // The change log entry is written only when the session user's domain is found by
                // its ObjectGUID, and it is written before res is checked, so a failed link update
                // still gets a log entry.
                t_Domains resDomainUser = await _domainsRepository.Get(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomainUser != null)
                {
                    // If no policy has this Id, reading resPolicy.Name throws after all updates
                    // are saved, and the method returns failure.
                    t_Policies resPolicy = await _policiesRepository.Get(p => p.Id == policyId);
                    await _policyChangeLogRepository.Add(new t_PolicyChangeLog()
                    {
                        PolicyId = policyId,
                        DomainNetBIOS = resDomainUser.NetBIOS,
                        Username = SessionHelper.User.User.SamAccountName,
                        PolicyName = resPolicy.Name,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid,
                    });
                }

                // Reports failure only when UpdateRange returned null.
                if (res == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, "");
                }

                return (new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK, ""));
            }
            catch (Exception exp)
            {
                // Logs only the exception message under event 8127.
                Singleton<LogHelper>.Instance.Write(exp.Message, 8127, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false));
            }
        }

        /// <summary>
        /// Gets the pagination data async.
        /// PARAM : Limitation
        /// </summary>
        /// <param name="pItem">PARAM</param>
        /// <param name="pagination">PARAM</param>
        /// <returns>ResultItem</returns>
        public async Task<ResultItem> GetPaginationData(PaginationItem<LimitationSearchDto> pItem, bool pagination)
        {
            // With pagination true the repository result is returned unchanged; with false its
            // rows are exported and the page object is replaced by the file bytes.
            try
            {
                ResultItem? oResult = await _policyUserMapsRepository.GetPaginationData(pItem, pagination);

                if (!pagination)
                {
                    // The export always uses this fixed set of column names, whatever pItem
                    // contains.
                    string[] selectedheaders = new string[] { "FQDN", "SamAccountName", "AdObjectTypeScopeName", "ProtectionTypeScopeName", "PolicyName", "GroupName" };

                    // The cast assumes the repository put a PaginationItem<LimitationSearchDto> in
                    // Data; a null oResult or a result holding other Data throws here and the
                    // method returns failure.
                    MemoryStream OMemoryStream = FileExportHelper.ExportExcel(((PaginationItem<LimitationSearchDto>)oResult.Data).Rows.ToList(), selectedheaders, "-");

                    // On the export path Data now holds the workbook as a byte array and Message
                    // is cleared, so callers receive bytes instead of rows.
                    oResult.Data = OMemoryStream.ToArray();
                    oResult.Message = null;
                }

                return oResult;

            }
            catch (Exception exp)
            {
                // Logs only the exception message under event 8061.
                Singleton<LogHelper>.Instance.Write(exp.Message, 8061, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false));
            }
        }

        /// <summary>
        /// Get the user status.
        /// </summary>
        /// <param name="pUserId">PARAM</param>
        /// <returns>User type scope id</returns>
        public async Task<long> CurrentUserStatus(long pUserId)
        {
            // None is the starting value and the answer for a missing or deleted user, for no
            // memberships and for an exception.
            long currentStatus = (long)UserTypeEnum.None;

            try
            {
                t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId);

                if (oUser == null)
                {
                    return currentStatus;
                }

                // The user's own Protected or Unprotected scope wins over any group membership;
                // any other scope falls through to the groups.
                if (oUser.UserTypeScopeId == (long)UserTypeEnum.Protected || oUser.UserTypeScopeId == (long)UserTypeEnum.Unprotected)
                {
                    return oUser.UserTypeScopeId;
                }

                // Only the membership row's IsDeleted is checked, not the group's own, so a
                // deleted group still counts by its scope.
                List<t_ADObjectMaps> oItems = await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.UserId == pUserId, new string[] { "ADObject" });


                if (oItems == null)
                {
                    return (long)UserTypeEnum.None;
                }


                // A Protected group gives Protected. An Unprotected group gives Unprotected. Any
                // other group gives None. With no memberships the default None stays in place.
                currentStatus =
                    oItems.Any(a => a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Protected) ? (long)UserTypeEnum.Protected :
                    oItems.Any(a => a.ADObject.ProtectionScopeId != (long)UserTypeEnum.Protected && a.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected) ? (long)UserTypeEnum.Unprotected :
                    oItems.Any(a => a.ADObject.ProtectionScopeId != (long)UserTypeEnum.Protected && a.ADObject.ProtectionScopeId != (long)UserTypeEnum.Unprotected) ? (long)UserTypeEnum.None : currentStatus;
            }
            catch
            {

            }

            // A user with scope None who belongs to one Unprotected and one Protected group gets
            // Protected; with memberships only in groups of scope None the result is None. Unlike
            // UserPolicies, nothing is written back.
            return currentStatus;
        }
    }

}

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
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Enumerations;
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
        /// links count only when the user is not deleted and has the ADMIN or OBSERVE type scope.
        /// Group links count when the group is not deleted, the user has a live membership in it,
        /// and the group's protection scope is ADMIN or FULLPROTECTED. Any exception is swallowed
        /// and whatever was resolved so far is returned.
        /// </summary>
        public async Task<t_PolicyUserMaps> UserPolicies(long pUserId)
        {
            t_PolicyUserMaps? oUserPolicies = null;

            try
            {

                // Works on the cached map list, so the result can lag behind recent writes until
                // the cache is refreshed.
                List<t_PolicyUserMaps> oPolicyUserMaps = await _policyUserMapsRepository.GetCachePolicyUserMaps();

                List<t_PolicyUserMaps> oPolicyUserMapList = oPolicyUserMaps
                                                            .Where(a => 
                                                            (((a.User != null && a.User.Id == pUserId && a.User.IsDeleted == 0 )
                                                            && (a.User.UserTypeScopeId == (long)UserTypeScopeEnums.ADMIN || 
                                                            a.User.UserTypeScopeId == (long)UserTypeScopeEnums.OBSERVE)) 
                                                            ||
                                                            ((a.ADObject != null && a.ADObject.IsDeleted == 0 &&
                                                            a.ADObject.ADObjectMaps.Any(b => b.UserId == pUserId && b.IsDeleted == 0) && a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.ADMIN) ||
                                                            (a.ADObject != null && a.ADObject.IsDeleted == 0 &&
                                                            a.ADObject.ADObjectMaps.Any(b => b.UserId == pUserId && b.IsDeleted == 0) && a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.FULLPROTECTED))
                                                            ))
                                                            .ToList();

                if (oPolicyUserMapList.Count>0)
                {
                    // Direct user links always win over group links, even when a group link has a
                    // lower PriorityOrder. Within the chosen kind, the lowest PriorityOrder wins.
                    // For example, a user link at priority 5 beats a group link at priority 1.
                    long oPolicyId =oPolicyUserMapList.Any(a=>a.UserId!=null)
                        ? oPolicyUserMapList.Where(a => a.UserId != null).OrderBy(a => a.Policy.PriorityOrder).FirstOrDefault().PolicyId
                        : oPolicyUserMapList.Where(a => a.ADObjectId != null).OrderBy(a => a.Policy.PriorityOrder).FirstOrDefault().PolicyId;

                  
                    // When several links share the winning PolicyId, the first one in cache order
                    // is returned.
                    oUserPolicies= oPolicyUserMapList.FirstOrDefault(a => a.PolicyId == oPolicyId);

                    // A live unprotected link between this user and the winning policy acts as an
                    // exemption, so the whole lookup returns null. This check runs against the
                    // full cache, not the filtered list, so it also sees links that the filter
                    // dropped.
                    t_PolicyUserMaps oCheckUserProtectPolicy = oPolicyUserMaps.FirstOrDefault(a => a.IsDeleted == 0 && a.IsProtected == false && a.UserId == pUserId
                          && a.PolicyId == oPolicyId
                         );

                    if (oCheckUserProtectPolicy!= null&& oCheckUserProtectPolicy.Id>0)
                    {
                        return null;
                    }
                }
                else
                {

                    // When no policy link matches, the user is still treated as protected if they
                    // belong to any live ADMIN-scope group. This fallback builds a map in memory
                    // and never stores it.
                    t_Users? oCheckAdminUserObject = await _usersRepository.Get(a => a.Id == pUserId && a.IsDeleted == 0 && a.ADObjectMaps.Any(b => b.IsDeleted == 0 && b.ADObject.IsDeleted == 0 && b.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.ADMIN), new string[] { "ADObjectMaps.ADObject" });

                    if (oCheckAdminUserObject != null && oCheckAdminUserObject.Id > 0 && oCheckAdminUserObject.ADObjectMaps.Any())
                    {

                        if(oCheckAdminUserObject.ADObjectMaps.Any(a=> a.IsDeleted == 0 && a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.ADMIN))
                        {
                            // Synthetic map with no Id and no PolicyId. Callers can only rely on
                            // IsProtected, the ADMIN scope and EnableValue set here.
                            oUserPolicies = new t_PolicyUserMaps()
                            {
                                ADObjectId = oCheckAdminUserObject.ADObjectMaps.Where(a => a.IsDeleted == 0 && a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.ADMIN).FirstOrDefault().ADObjectId,
                                IsProtected = true,
                                UserId = oCheckAdminUserObject.Id,
                                ADObject = new t_ADObjects()
                                {
                                    ProtectionScopeId = (long)ADObjectTypeScopeEnums.ADMIN,
                                    IsDeleted = 0
                                },
                                IsDeleted = 0,
                                Policy = new t_Policies()
                                {
                                    IsDeleted = 0,
                                    EnableValue = true
                                }
                            };

                            // Side effect of a read: the user's type scope is rewritten and saved.
                            // It is assigned the ADObjectTypeScopeEnums.ADMIN value, not the
                            // UserTypeScopeEnums one.
                            oCheckAdminUserObject.UserTypeScopeId = (long)ADObjectTypeScopeEnums.ADMIN;
                            await _usersRepository.Update(oCheckAdminUserObject);
                        }

                    }

                }

            }
            catch
            {
            }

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
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8042, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false);
            }
        }

        public async Task<ResultItem> GetPolicyUserMaps(long policyId)
        {
            try
            {
                // Only live links for the policy are loaded, with both the user's and the group's
                // domain, so the DTO mapping can show domain data for either kind of link.
                var lng = await _policyUserMapsRepository.GetList(p => p.IsDeleted == (int)IsDeletedEnums.False && p.PolicyId == policyId,
                new[] { "User.Domain", "ADObject.Domain" });

                if (!lng.Any())
                {
                    // An empty policy is a success with no data, not an error.
                    return new ResultItem(true);
                }

                var response = _mapper.Map<List<t_PolicyUserMapsDto>>(lng);
                return (new ResultItem(true, response));
            }
            catch (Exception exp)
            {
                Singleton<LogHelper>.Instance.Write(exp.Message, 8125, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false));
            }
        }


        /// <summary>
        /// Links one user, computer or group to a policy and creates the user row if it does not
        /// exist yet. It can also replace the policy's IP rules. For a group policy it also makes
        /// sure the policy has a computer map, and for an ADSI policy it writes a change-log entry.
        /// A null user returns the add/edit error result without touching anything.
        /// </summary>
        public async Task<ResultItem> AddOrUpdatePolicyUserMaps(ComputerUserMapsDto computerUserMapsDto)
        {
            try
            {
                if (computerUserMapsDto.user != null)
                {
                    t_Users? oUsers = _mapper.Map<t_Users>(computerUserMapsDto.user);
                    
                    // A false type flag marks the object as having safe settings.
                    if (!computerUserMapsDto.type)
                    {
                        oUsers.IsSafeSettings = true;
                    }

                    oUsers.UserTypeScopeId = computerUserMapsDto.user.UserType;

                    // The requested type scope decides the stored object type: FULLPROTECTED gives
                    // COMPUTER, ADMIN gives USER, and any other value gives GROUP.
                    switch (oUsers.UserTypeScopeId)
                    {
                        case (long)ADObjectTypeScopeEnums.FULLPROTECTED:
                            oUsers.ObjectType = "COMPUTER";
                            break;
                        case (long)ADObjectTypeScopeEnums.ADMIN:
                            oUsers.ObjectType = "USER";
                            break;
                        default:
                            oUsers.ObjectType = "GROUP";
                            break;
                    }

                    // Objects without an object identifier resolve their domain by NetBIOS name,
                    // upper-cased with the invariant en-US culture. Objects with one resolve it by
                    // matching the domain's ObjectGUID against the object's own GUID.
                    if (!oUsers.IsObjectIdentifier!.Value)
                    {

                        t_Domains oDomainResult = await _domainsRepository.Get(p => p.NetBIOS == computerUserMapsDto.user.Domain.ToLower(new System.Globalization.CultureInfo("en-US", false)).ToUpper(new System.Globalization.CultureInfo("en-US", true)));

                        // An unknown NetBIOS domain stops the request before anything is written.
                        if (oDomainResult == null)
                        {
                            return new ResultItem(false, null, MessageConstants.DomainNotFoundForPolicy, HttpStatusCode.BadRequest,"");
                        }

                        if (oDomainResult != null)
                        {
                            oUsers.DomainId = oDomainResult.Id;
                        }
                    }
                    else
                    {
                        oUsers.DomainId = (await _domainsRepository.Get(a => a.ObjectGUID == oUsers.ObjectGUID))?.Id;
                    }


                    t_Users? resultUser = new();

                    // A new object is matched against existing users by domain name and FQDN,
                    // ignoring case for the domain name, before a row is inserted. This keeps
                    // repeated requests from creating duplicate users. The whole user table is
                    // loaded for this comparison.
                    if (oUsers.Id == 0 || oUsers.Id == null)
                    {
                        resultUser = await _usersRepository.GetList(null, new string[] { "Domain" }).ContinueWith(task => task.Result.FirstOrDefault(f =>
                                               f.Domain.Name.ToLower() == oUsers.Domain.Name.ToLower() &&
                                               f.FQDN == oUsers.FQDN));

                        if (resultUser == null || resultUser.Id <= 0)
                        {
                            oUsers.IsDeleted = 0;
                            oUsers.CreatedAt = DateTime.UtcNow;
                            oUsers.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            resultUser = await _usersRepository.Add(oUsers);
                        }
                    }
                    // After this point, oUsers.Id holds the stored user's Id whether the user was
                    // just found or just added.
                    if (resultUser != null && resultUser.Id > 0)
                    {
                        oUsers.Id = resultUser.Id;
                    }

                    if (computerUserMapsDto.listIP != null)
                    {

                        // Each entry may hold several comma-separated addresses, and all of them
                        // are put into one list. For example, entries "a,b" and "c" become three
                        // items.
                        List<string> splitList = computerUserMapsDto.listIP.SelectMany(a => a.ipAddress.Split(',').ToList()).ToList();

                        // A list given but with no addresses forces behaviour 2 and status true.
                        // Behaviour 2 never stores an IP rule below.
                        if (!splitList.Any())
                        {
                            computerUserMapsDto.ipBehaviour = 2;
                            computerUserMapsDto.status = true;
                        }
                        // With more than one address, every existing IP rule of the policy is
                        // removed first, so the set is rebuilt from scratch. With a single
                        // address, the existing rule is updated in place.
                        if (splitList.Count > 1)
                        {
                            var t_IPPolicies = await _iPPoliciesRepository.GetList(p => p.PolicyId == computerUserMapsDto.policyId);
                            await _iPPoliciesRepository.DeleteRange(t_IPPolicies);
                        }

                        if (splitList.Any())
                        {
                            // The first address goes into the one existing rule or a new rule. The
                            // remaining addresses each get their own rule in the loop below.
                            t_IPPolicies resIPPolicies = await _iPPoliciesRepository.Get(p => p.PolicyId == computerUserMapsDto.policyId);

                            if (resIPPolicies == null)
                            {
                                t_IPPolicies addItem = new()
                                {
                                    FromIP = splitList.FirstOrDefault(),
                                    Behaviour = Convert.ToInt32(computerUserMapsDto.ipBehaviour),
                                    PolicyId = computerUserMapsDto.policyId,
                                };

                                // Behaviour 2 never inserts a new rule, but the update branch
                                // below still stores it on an existing rule.
                                if (computerUserMapsDto.ipBehaviour != 2)
                                    await _iPPoliciesRepository.Add(addItem);
                            }
                            else
                            {
                                resIPPolicies.FromIP = splitList.FirstOrDefault();
                                resIPPolicies.Behaviour = (int)computerUserMapsDto.ipBehaviour!;

                                await _iPPoliciesRepository.Update(resIPPolicies);
                            }

                            if (splitList.Count > 1)
                            {
                                int count = 1;
                                // Skips the first address, because the single-rule step above
                                // already stored it.
                                foreach (var item in splitList)
                                {
                                    if (count == 1)
                                    {
                                        count++;
                                        continue;
                                    }

                                    t_IPPolicies addItem = new t_IPPolicies
                                    {
                                        FromIP = item,
                                        Behaviour = Convert.ToInt32(computerUserMapsDto.ipBehaviour),
                                        PolicyId = computerUserMapsDto.policyId
                                    };

                                    if (computerUserMapsDto.ipBehaviour != 2)
                                        await _iPPoliciesRepository.Add(addItem);

                                    count++;
                                }
                            }
                        }
                    }

                    t_PolicyUserMaps oPolicyUserMaps = new()
                    {
                        UserId = oUsers.Id,
                        PolicyId = computerUserMapsDto.policyId
                    };

                    // An object with an identifier is linked through its AD object, looked up by
                    // the same GUID. This lookup assumes that AD object exists; if it does not,
                    // the exception ends the request as a failure.
                    if (oUsers.IsObjectIdentifier == true)
                    {
                        oUsers.UserTypeScopeId = (long)UserTypeScopeEnums.ACTIVE;
                        oPolicyUserMaps.ADObjectId = (await _aDObjectsRepository.Get(a => a.ObjectGUID == oUsers.ObjectGUID)).Id;
                    }
                    else
                    {
                        oPolicyUserMaps.ADObjectId = null;
                    }

                    // Only ACTIVE and PASSIVE users get a protected link. For a group policy they
                    // also get a group membership and a computer map on the policy.
                    if (computerUserMapsDto.user.UserType == (long)UserTypeScopeEnums.ACTIVE || computerUserMapsDto.user.UserType == (long)UserTypeScopeEnums.PASSIVE)
                    {
                        oPolicyUserMaps.IsProtected = true;

                        if(computerUserMapsDto.policyType == (long)PolicyTypeEnum.GroupPolicy)
                        {

                            // Any live membership of the user counts. A new FULLPROTECTED AD
                            // object and membership are created only when the user has none.
                            t_ADObjectMaps? oCheckProtectedMapUser = await _aDObjectMapsRepository.Get(a => a.IsDeleted == 0 && a.UserId == oUsers.Id);


                            if (oCheckProtectedMapUser == null)
                            {
                                oCheckProtectedMapUser = await _aDObjectMapsRepository.Add(new t_ADObjectMaps
                                {
                                    ADObjectId = oPolicyUserMaps.ADObjectId!.Value,
                                    UserId = oUsers.Id,
                                    ADObject = new t_ADObjects()
                                    {
                                        ProtectionScopeId = (long)ADObjectTypeScopeEnums.FULLPROTECTED,
                                        IDefinedTypeScopeEnums = IDefinedTypeScopeEnums.USER_ADOBJECT,
                                        IDefinedSourceTypeScopeEnums = IDefinedSourceTypeScopeEnums.PANEL,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                    },
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                });

                                // The AD object created with the map is checked for existence.
                                // When it is not found as live, the user is added to the object
                                // list through the service. Here UserId carries the link's
                                // ADObjectId, not a user Id.
                                if (await _aDObjectsRepository.GetCount(a => a.Id == oCheckProtectedMapUser.ADObjectId && a.IsDeleted == 0) < 1)
                                {
                                    ADObjectUpdateDto aDObjectUpdateDto = new ADObjectUpdateDto();
                                    aDObjectUpdateDto.UserId = oPolicyUserMaps.ADObjectId!.Value;
                                    aDObjectUpdateDto.GroupId = oCheckProtectedMapUser.ADObjectId;
                                    aDObjectUpdateDto.SelectedList = new List<string>
                                {oUsers.ObjectGUID!.Value.ToString()};
                                    aDObjectUpdateDto.IsNewProccess = false;
                                    aDObjectUpdateDto.New = false;
                                    await _aDObjectsService.AddUserToADObjectList(aDObjectUpdateDto);
                                }
                                
                            }

                            // At most one live computer map is created per policy. It points at
                            // the AD object of the membership that was found or added above.
                            if ( (await _policyComputerMapsRepository.Get(a=> a.PolicyId ==computerUserMapsDto.policyId&& a.IsDeleted == 0 ))==null)
                            {
                                t_PolicyComputerMaps resAdd = await _policyComputerMapsRepository.Add(new t_PolicyComputerMaps()
                                {
                                    ADObjectId = oCheckProtectedMapUser.ADObjectId,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? Guid.Empty : SessionHelper.User.User.ObjectGuid,
                                    IsDeleted = (int)IsDeletedEnums.False,
                                    PolicyId = computerUserMapsDto.policyId
                                }) ?? throw new Exception(MessageConstants.NotAdd);

                                if (resAdd.Id < 1)
                                {
                                    return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest, "");
                                }

                                // Navigation links are cleared before the computer is added to the
                                // object list, so the nested AD object graph is not passed on to
                                // that call.
                                oCheckProtectedMapUser.ADObject.ADObject = null; oCheckProtectedMapUser.ADObject.ADObjectMaps = null;
                                await _aDObjectMapsService.AddComputerToADObjectList(oCheckProtectedMapUser, true);
                              
                            }
                        }

                    }

                    // Upsert keyed on user and policy. The soft-delete state is not filtered here,
                    // so a deleted link is updated in place rather than a new one being added.
                    t_PolicyUserMaps oGetData = await _policyUserMapsRepository.Get(a => a.UserId == oUsers.Id && a.PolicyId == computerUserMapsDto.policyId);

                    if (oGetData == null)
                    {
                        oPolicyUserMaps.IsDeleted = 0;
                        oPolicyUserMaps.CreatedAt = DateTime.UtcNow;
                        oPolicyUserMaps.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                        oPolicyUserMaps = await _policyUserMapsRepository.Add(oPolicyUserMaps);

                        if (!(oPolicyUserMaps.Id > 0))
                        {
                            return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest, "");
                        }
                    }
                    else
                    {
                        // The update replaces the stored row with the newly built map, so any
                        // field not set above is written with its default.
                        oPolicyUserMaps.ModifiedAt = DateTime.UtcNow;
                        oPolicyUserMaps.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        oPolicyUserMaps.Id = oGetData.Id;
                        oPolicyUserMaps = await _policyUserMapsRepository.Update(oPolicyUserMaps);

                        if (!(oPolicyUserMaps.Id > 0))
                        {
                            return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest, "");
                        }
                    }


                }
                else
                {
                    return new ResultItem(SessionHelper.AddOrEditErrorText(), (string)null);
                }

                // Only ADSI policies log changes, and only when the signed-in user's domain is
                // known.
                if (computerUserMapsDto.policyType == (long)PolicyTypeEnum.AdsiPolicy)
                {
                    t_Domains resDomainUser = await _domainsRepository.Get(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);

                    if (resDomainUser != null)
                    {
                        t_Policies resPolicy = await _policiesRepository.Get(p => p.Id == computerUserMapsDto.policyId);
                        await _policyChangeLogRepository.Add(new t_PolicyChangeLog()
                        {
                            PolicyId = computerUserMapsDto.policyId,
                            DomainNetBIOS = resDomainUser.NetBIOS,
                            Username = SessionHelper.User.User.SamAccountName,
                            PolicyName = resPolicy.Name,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid,
                        });
                    }
                }

                return (new ResultItem(true, "", MessageConstants.AddSuccess, HttpStatusCode.OK, ""));
            }
            catch (Exception exp)
            {
                Singleton<LogHelper>.Instance.Write(exp.Message, 8124, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false));
            }
        }

        /// <summary>
        /// ADDS THE USER AND GROUP UNPROCTECTED MAPS
        /// </summary>
        /// <param name="pADSearchResponseDto">PARAM</param>
        /// <returns>ResultItem</returns>
        public async Task<ResultItem> AddUserAndGroupUnprotected(List<ADSearchResponseDto> pADSearchResponseDto)
        {
            try
            {
                foreach (ADSearchResponseDto oItem in pADSearchResponseDto)
                {
                    if (oItem.IsChecked != true)
                        continue;



                    List<t_Users> userList = await _usersRepository.GetList(a => a.ObjectGUID == oItem.GUID && a.Name.ToLower() == oItem.Name.ToLower() && a.Domain.SID == oItem.DomainSid, new string[] { "Domain" });

                    if (!userList.Any())
                    {
                        continue;
                    }

                    if (oItem.ObjecType != (long)ADObjectTypeEnum.Group)
                    {
                        #region USER
                        t_Users userItem = userList.FirstOrDefault() ?? throw new Exception(MessageConstants.NotLookup);

                        if (userItem != null && userItem.Id > 0)
                        {
                            // Existing unprotected links are cleared only for ACTIVE, ADMIN or
                            // PASSIVE users. The first removed link is passed on so the matching
                            // object map can be soft-deleted as well.
                            if (userItem.UserTypeScopeId == (long)UserTypeScopeEnums.ACTIVE || userItem.UserTypeScopeId == (long)UserTypeScopeEnums.ADMIN || userItem.UserTypeScopeId == (long)UserTypeScopeEnums.PASSIVE)
                            {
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
                            t_Domains resDomain = await _domainsRepository.Get(a => a.ObjectGUID == oItem.DomainObjectGuid);

                            if (resDomain == null)
                            {
                                continue;
                            }
                            _ = await _usersRepository.Add(new t_Users()
                            {
                                IsDeleted = 0,
                                ObjectType = oItem.ObjecType.ToString() ?? "USER",
                                Name = oItem.Name,
                                ObjectGUID = oItem.GUID ?? throw new Exception(MessageConstants.NotLookup),
                                ProtectionScopeId = 11002,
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
                    else if (oItem.ObjecType == (long)ADObjectTypeEnum.Group)
                    {
                        #region GROUP

                        List<t_PolicyUserMaps> oPolicyList = new();
                        IEnumerable<t_PolicyUserMaps> resSoftDeletedPolicyUserMaps = new List<t_PolicyUserMaps>();

                        t_Domains resDomain = await _domainsRepository.Get(p => p.ObjectGUID.Equals(oItem.DomainObjectGuid));

                        // Group members are read from the directory, so a domain without a domain
                        // controller skips the item, including its new link.
                        if (resDomain == null || string.IsNullOrEmpty(resDomain.DomainController))
                        {
                            continue;
                        }
                        else
                        {
                            List<t_PolicyUserMaps> resPolicyUserMapList = await _policyUserMapsRepository.GetList(a => a.IsProtected == false && a.ADObjectId == oItem.Id);


                            if (resPolicyUserMapList.Any())
                            {
                                resSoftDeletedPolicyUserMaps = await _policyUserMapsRepository.SoftDeleteRange(resPolicyUserMapList);
                            }

                            
                            string ou = oItem.DistinguishedName;
                            if (!string.IsNullOrEmpty(ou))
                            {
                                // Queries the directory with the domain's stored credentials,
                                // starting from the group's distinguished name. Only checked users
                                // and computers that have a GUID are handled; unknown ones are
                                // created when their domain is known.
                                List<ADSearchResponseDto> aDSearchResponseDtos = await new UserOperationHelper().SearchADsiUser(resDomain.DomainController, resDomain.DomainUser, resDomain.DomainPassword, true, resDomain.NetBIOS + "\\" + oItem.Name, ou, "");
                                if (aDSearchResponseDtos.Any())
                                {
                                    foreach (var ADSearchResponseDto in aDSearchResponseDtos.Where(a => a.IsChecked == true && (a.ObjecType == (long)ADObjectTypeEnum.User || a.ObjecType == (long)ADObjectTypeEnum.Computer)))
                                    {
                                        t_Users? resUser = new t_Users();

                                        if (ADSearchResponseDto.GUID == null)
                                            continue;

                                        resUser = await _usersRepository.Get(p => p.ObjectGUID == ADSearchResponseDto.GUID && p.IsDeleted == 0);
                                        if (resUser == null)
                                        {
                                            t_Domains resUserDomain = await _domainsRepository.Get(a => a.ObjectGUID == ADSearchResponseDto.DomainObjectGuid);

                                            if (resUserDomain==null)
                                            {
                                                continue;
                                            }

                                            resUser = await _usersRepository.Add(new t_Users()
                                            {
                                                IsDeleted = 0,
                                                ObjectType = ADSearchResponseDto.ObjecType.ToString() ?? "USER",
                                                Name = ADSearchResponseDto.Name,
                                                ObjectGUID = ADSearchResponseDto.GUID ?? throw new Exception(MessageConstants.NotLookup),
                                                ProtectionScopeId = 11002,
                                                SamAccountName = ADSearchResponseDto.Name,
                                                DisplayName = ADSearchResponseDto.Name,
                                                DistinguishedName = ADSearchResponseDto.DistinguishedName,
                                                CreatedAt = DateTime.UtcNow,
                                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                                DomainId = resUserDomain.Id,
                                            });
                                        }

                                        if (resUser != null && resUser.Id > 0)
                                        {
                                            List<t_PolicyUserMaps> resPolicyUserMapUserList = await _policyUserMapsRepository.GetList(a => a.IsProtected == false && a.UserId == resUser.Id, new string[] { "ADObject" });

                                            if (resPolicyUserMapUserList.Any())
                                            {
                                                // Only a member's unprotected links to this same
                                                // group, matched by name ignoring case, are removed.
                                                // Links through other groups are kept.
                                                resPolicyUserMapUserList = resPolicyUserMapUserList.Where(a => a.ADObject.Name.ToLower() == oItem.Name.ToLower()).ToList();

                                                if (resPolicyUserMapUserList.Any())
                                                {
                                                    IEnumerable<t_PolicyUserMaps>? userSoftDeletedList = await _policyUserMapsRepository.SoftDeleteRange(resPolicyUserMapUserList);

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
                    // The new link has no PolicyId and takes the item's Id as its ADObjectId, for
                    // both users and groups. It is added even when the user branch found nothing
                    // to clear.
                    _ = await _policyUserMapsRepository.Add(new t_PolicyUserMaps()
                    {
                        ADObjectId = oItem.Id,
                        UseLastLogon = false,
                        IsProtected = false,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                    });
                    #endregion
                }

                return await Task.FromResult(new ResultItem(true, "", MessageConstants.AddSuccess, HttpStatusCode.OK, ""));
            }
            catch (Exception exp)
            {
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
            try
            {
                List<t_Users> oUserList = new();
                List<t_ADObjects> oADObjectList = new();

                var result = await _policyUserMapsRepository.GetList(p => p.PolicyId == policyId, new string[] { "User", "ADObject" });
                // The repository list is expected to be empty rather than null when there are no
                // links, so in that case the method goes on and reports success after writing a
                // log entry.
                if (result == null)
                {
                    return new ResultItem(false, null, MessageConstants.PolicyComputerMapsNotFound, HttpStatusCode.BadRequest, "");
                }



                foreach (var item in result)
                {
                    if (item.User != null)
                        oUserList.Add(item.User);

                    if (item.ADObject != null)
                        oADObjectList.Add(item.ADObject);

                    item.IsDeleted = (int)IsDeletedEnums.True;
                    item.ModifiedAt = DateTime.UtcNow;
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                }


                oUserList.ForEach(a => a.UserTypeScopeId = (long)UserTypeScopeEnums.PASSIVE);
                oUserList.ForEach(a => a.ModifiedAt = DateTime.UtcNow);
                oUserList.ForEach(a => a.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid);
                oADObjectList.ForEach(a => a.ProtectionScopeId = (long)ADObjectTypeScopeEnums.SESSIONONLY);
                oADObjectList.ForEach(a => a.ModifiedAt = DateTime.UtcNow);
                oADObjectList.ForEach(a => a.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid);


                await _usersRepository.UpdateRange(oUserList);

                await _aDObjectsRepository.UpdateRange(oADObjectList);

                var res =   await _policyUserMapsRepository.UpdateRange(result);

                t_Domains resDomainUser = await _domainsRepository.Get(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                if (resDomainUser != null)
                {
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

                // The change log is written before the update result is checked, so a failed
                // update still leaves a log entry.
                if (res == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, "");
                }

                return (new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK, ""));
            }
            catch (Exception exp)
            {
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
            try
            {
                ResultItem? oResult = await _policyUserMapsRepository.GetPaginationData(pItem, pagination);

                if (!pagination)
                {
                    // Column order in the export follows this array. Empty cells are written as
                    // "-".
                    string[] selectedheaders = new string[] { "FQDN", "SamAccountName", "AdObjectTypeScopeName", "ProtectionTypeScopeName", "PolicyName", "GroupName" };

                    MemoryStream OMemoryStream = FileExportHelper.ExportExcel(((PaginationItem<LimitationSearchDto>)oResult.Data).Rows.ToList(), selectedheaders, "-");

                    oResult.Data = OMemoryStream.ToArray();
                    oResult.Message = null;
                }

                return oResult;

            }
            catch (Exception exp)
            {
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
            long currentStatus = (long)UserTypeScopeEnums.PASSIVE;

            try
            {
                t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId);

                if (oUser == null)
                {
                    return currentStatus;
                }

                if (oUser.UserTypeScopeId == (long)UserTypeScopeEnums.ADMIN || oUser.UserTypeScopeId == (long)UserTypeScopeEnums.OBSERVE)
                {
                    return oUser.UserTypeScopeId;
                }

                List<t_ADObjectMaps> oItems = await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.UserId == pUserId, new string[] { "ADObject" });


                if (oItems == null)
                {
                    return (long)UserTypeScopeEnums.PASSIVE;
                }


                // A FULLPROTECTED group gives ADMIN. An ADMIN group gives OBSERVE. Any other group
                // gives PASSIVE. With no memberships the default PASSIVE stays in place.
                currentStatus =
                    oItems.Any(a => a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.FULLPROTECTED) ? (long)UserTypeScopeEnums.ADMIN :
                    oItems.Any(a => a.ADObject.ProtectionScopeId != (long)ADObjectTypeScopeEnums.FULLPROTECTED && a.ADObject.ProtectionScopeId == (long)ADObjectTypeScopeEnums.ADMIN) ? (long)UserTypeScopeEnums.OBSERVE :
                    oItems.Any(a => a.ADObject.ProtectionScopeId != (long)ADObjectTypeScopeEnums.FULLPROTECTED && a.ADObject.ProtectionScopeId != (long)ADObjectTypeScopeEnums.ADMIN) ? (long)UserTypeScopeEnums.PASSIVE : currentStatus;
            }
            catch
            {

            }

            return currentStatus;
        }
    }

}

/*
 * Keeps stored directory objects in step with incoming directory data, and moves chosen objects
 * between protection states along with their policy-user maps and linked users. ADObjectSync
 * matches incoming items by ObjectGUID, inserting new rows and updating known ones. ADChangeType
 * sets a protection scope and creates, repoints or retires maps. TypeChangeNone makes objects
 * Unprotected and resets linked users that no remaining map still covers. Each of these methods
 * collects its changes in lists while looping and issues the range writes only after the loop. The
 * audit user is the session user's ObjectGuid, or the admin constant when that is null or empty.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;
using System.Reflection;

namespace SessionLimit.Data.Business.Services
{
    public class ADObjectsService : IADObjectsService
    {
        #region "Fields"
        /// <summary>
        /// Repository for the directory object rows: looked up, added and updated by every method
        /// here.
        /// </summary>
        private readonly IADObjectsRepository _adObjectRepository;
        /// <summary>
        /// Repository for policy-user maps, which tie a policy to a directory object or to a single
        /// user.
        /// </summary>
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
        /// <summary>
        /// Used only to write back users whose UserTypeScopeId was changed.
        /// </summary>
        private readonly IUsersRepository _usersRepository;
        /// <summary>
        /// Repository for the links between a directory object and its member users or computers.
        /// </summary>
        private readonly IADObjectMapsRepository _aObjectMapsRepository;
        /// <summary>
        /// Used only by GetADObjectDetail to turn a stored row into an ADDto.
        /// </summary>
        private readonly IMapper _mapper;
        #endregion

        #region "Constructor"        
        /// <summary>
        /// All dependencies are injected, and none is checked for null here.
        /// </summary>
        public ADObjectsService(IADObjectsRepository adObjectRepository, IPolicyUserMapsRepository policyUserMapsRepository,
            IUsersRepository usersRepository, IADObjectMapsRepository aObjectMapsRepository, IMapper mapper)
        {
            _adObjectRepository = adObjectRepository;
            _policyUserMapsRepository = policyUserMapsRepository;
            _usersRepository = usersRepository;
            _aObjectMapsRepository = aObjectMapsRepository;
            _mapper = mapper;
        }
        #endregion

        #region "Public Methods"
        /// <summary>
        /// Matches incoming directory items to stored rows by ObjectGUID. Unknown GUIDs become new
        /// Unprotected rows, and known ones are updated. Returns all of them, or null when the
        /// sync fails.
        /// </summary>
        public async Task<List<t_ADObjects>> ADObjectSync(List<ADDto> pADList)
        {
            List<t_ADObjects> oAddedADObjects = new List<t_ADObjects>();
            List<t_ADObjects> oDBADObject = new List<t_ADObjects>();
            // Despite its name, this list gathers every existing row touched in the loop, both
            // rows whose domain is filled in and rows whose directory fields are refreshed.
            List<t_ADObjects> oUpdateDomainId = new List<t_ADObjects>();
            t_ADObjects? oADObject;

            try
            {
                foreach (var adItem in pADList)
                {
                    // One lookup per incoming item. Additions are written only after the loop, so
                    // a GUID that appears twice in pADList and is not yet stored is queued twice.
                    oADObject = await _adObjectRepository.Get(a => a.ObjectGUID == adItem.ObjectGUID);
                    if (oADObject == null)
                    {
                        // New objects always start Unprotected with IsDeleted 0. A missing
                        // ObjectType becomes 0, missing directory dates are stored as null.
                        oAddedADObjects.Add(new t_ADObjects() { ProtectionScopeId = (int)ApplicationConstants.ObjectProtection.Unprotected, DomainId = adItem.DomainId, ObjectGUID = adItem.ObjectGUID, ADObjectTypeScopeId = adItem.ObjectType ?? 0, Name = adItem.Name, CreatedAt = DateTime.UtcNow, CreatedBy = Guid.NewGuid(), IsDeleted = 0, WhenCreated = adItem.WhenCreated, WhenChanged = adItem.WhenChanged, DistinguishedName = adItem.DistinguishedName, ObjectSid = adItem.ObjectSid, SamAccountName = adItem.SamAccountName, SamAccountType = adItem.SamAccountType, ObjectCategory = adItem.ObjectCategory });
                    }
                    else
                    {
                        // A stored row with no DomainId only has its domain filled in on this
                        // pass. Its directory fields are refreshed on a later sync, once the
                        // domain is set.
                        if (oADObject.DomainId == null)
                        {
                            oADObject.DomainId = adItem.DomainId;
                            oADObject.ModifiedAt = DateTime.UtcNow;
                            oADObject.ModifiedBy = ApplicationConstants.AdminCreatedBy;
                            oUpdateDomainId.Add(oADObject);
                        }
                        else
                        {
                            // A row that already has a domain keeps it. Only the directory
                            // attributes and the audit fields are overwritten.
                            oADObject.WhenCreated = adItem.WhenCreated;
                            oADObject.WhenChanged = adItem.WhenChanged;
                            oADObject.DistinguishedName = adItem.DistinguishedName;
                            oADObject.ObjectSid = adItem.ObjectSid;
                            oADObject.SamAccountName = adItem.SamAccountName;
                            oADObject.SamAccountType = adItem.SamAccountType;
                            oADObject.ObjectCategory = adItem.ObjectCategory;
                            oADObject.ModifiedAt = DateTime.UtcNow;
                            oADObject.ModifiedBy = ApplicationConstants.AdminCreatedBy;
                            oUpdateDomainId.Add(oADObject);
                        }
                        // Every known row is returned, whichever branch touched it.
                        oDBADObject.Add(oADObject);
                    }
                }

                // AddRange runs even when nothing is new, and its return value stands for the new
                // rows in the result.
                var oAddedData = await _adObjectRepository.AddRange(oAddedADObjects);
                if (oUpdateDomainId.Count > 0)
                {
                    await _adObjectRepository.UpdateRange(oUpdateDomainId);
                }

                // New rows come first, then the known rows in input order. Example: items A (new),
                // B (known), C (new) give [A, C, B].
                return oAddedData.Concat(oDBADObject).ToList();
            }
            catch (Exception ex)
            {
                // The full exception text is logged, not just the message as in the other methods
                // here.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 9007, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, false);
            }

            // Reached only after an exception has been logged: null tells the caller the sync
            // failed, so it does not map a partial list.
            return null;
        }

        /// <summary>
        /// The entries of pADSamAccountNameList are matched against the row Id. pPolicyId is needed
        /// whenever pChangeType is not Unprotected.
        /// </summary>
        public async Task<ResultItem> ADChangeType(List<long> pADSamAccountNameList, long pChangeType, long? pPolicyId)
        {
            try
            {
                List<t_PolicyUserMaps> oAddedPolicyUserMapList = new List<t_PolicyUserMaps>();
                List<t_PolicyUserMaps> oUpdatePolicyUserMapList = new List<t_PolicyUserMaps>();
                List<t_Users> oUpdateNoneUserList = new List<t_Users>();

                // Deleted rows and unknown Ids are dropped silently. The call fails only when none
                // of the Ids match.
                var adList = await _adObjectRepository.GetList(p => pADSamAccountNameList.Contains(p.Id) && p.IsDeleted == 0);
                if (!adList.Any())
                {
                    // Failures are still reported with HTTP 200, and the caller reads the success
                    // flag instead.
                    return new ResultItem(false, null, MessageConstants.Failed, HttpStatusCode.OK);
                }

                foreach (t_ADObjects ad in adList)
                {
                    // pChangeType is stored as given, with no range check. Only the comparison
                    // with UserTypeEnum.Unprotected below picks the branch.
                    ad.ProtectionScopeId = pChangeType;
                    ad.ModifiedAt = DateTime.UtcNow;
                    ad.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                    if (pChangeType == (long)UserTypeEnum.Unprotected)
                    {
                        // The Unprotected branch looks for the active map of the object, whatever
                        // its policy.
                        var oPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId == ad.Id);
                        // An object without an active map has nothing to remove, as in UsersChangeType.
                        if (oPolicyUserMap != null)
                        {
                            oPolicyUserMap.IsDeleted = 1;
                            oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                            oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            oUpdatePolicyUserMapList.Add(oPolicyUserMap);
                        }

                        string[] includeUser = { "User" };
                        // Only linked users with IsGroupInherit set are given the new type. Other
                        // members keep their own UserTypeScopeId.
                        var aOADObjectMapsData = await _aObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.ADObjectId == ad.Id && a.User.IsGroupInherit != null && (bool)a.User.IsGroupInherit, includeUser);
                        if (aOADObjectMapsData != null && aOADObjectMapsData.Any())
                        {
                            foreach (var oADObjectMap in aOADObjectMapsData)
                            {
                                oADObjectMap.User.UserTypeScopeId = pChangeType;
                                oADObjectMap.User.ModifiedAt = DateTime.UtcNow;
                                oADObjectMap.User.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                oUpdateNoneUserList.Add(oADObjectMap.User);
                            }
                        }
                    }
                    else
                    {
                        // Any other change type ties the object to pPolicyId. If pPolicyId is
                        // null, the (long) casts below throw, and the catch turns that into a
                        // failed result.
                        var policyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId == ad.Id);
                        if (policyUserMap == null)
                        {
                            // A new map is always created as protected.
                            oAddedPolicyUserMapList.Add(new t_PolicyUserMaps() { IsDeleted = 0, PolicyId = (long)pPolicyId, ADObjectId = ad.Id, IsProtected = true, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid });
                        }
                        else
                        {
                            // An existing map is moved to the new policy, and its IsProtected and
                            // IsDeleted stay as they were.
                            policyUserMap.PolicyId = (long)pPolicyId;
                            policyUserMap.ModifiedAt = DateTime.UtcNow;
                            policyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            oUpdatePolicyUserMapList.Add(policyUserMap);
                        }
                    }
                }

                if (adList.Count > 0)
                {
                    // Writes run in order: objects, new maps, changed maps, users. Each write runs
                    // only when its list has items.
                    await _adObjectRepository.UpdateRange(adList);
                }
                if (oAddedPolicyUserMapList.Count > 0)
                {
                    await _policyUserMapsRepository.AddRange(oAddedPolicyUserMapList);
                }
                if (oUpdatePolicyUserMapList.Count > 0)
                {
                    await _policyUserMapsRepository.UpdateRange(oUpdatePolicyUserMapList);
                }
                if (oUpdateNoneUserList.Count > 0)
                {
                    await _usersRepository.UpdateRange(oUpdateNoneUserList);
                }

                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller gets an empty message with a failed
                // flag.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8158, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// pLimitationSearchDto holds directory object Ids. Each matching live object becomes
        /// Unprotected.
        /// </summary>
        public async Task<ResultItem> TypeChangeNone(List<long> pLimitationSearchDto)
        {
            try
            {
                List<t_Users> oUpdateUserList = new List<t_Users>();
                List<t_PolicyUserMaps> oPolicyUserMap = new List<t_PolicyUserMaps>();
                var adList = await _adObjectRepository.GetList(p => pLimitationSearchDto.Contains(p.Id) && p.IsDeleted == 0);
                if (!adList.Any())
                {
                    // None of the Ids match a live object.
                    return new ResultItem(false, null, MessageConstants.UserNotFound, HttpStatusCode.OK);
                }

                foreach (t_ADObjects ad in adList)
                {
                    string[] policyInclude = { "Policy" };
                    // A map whose policy is deleted is not found here. Such an object takes the
                    // first branch, and its map stays as it is.
                    var findPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId == ad.Id && a.Policy.IsDeleted == 0, policyInclude);
                    // The object is made Unprotected in both branches. Only the handling of its
                    // users differs.
                    ad.ProtectionScopeId = (int)ApplicationConstants.ObjectProtection.Unprotected;
                    ad.ModifiedAt = DateTime.UtcNow;
                    ad.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                    // With no live map on the object, only its Protected members are checked, to
                    // see whether any other map still covers them.
                    if (findPolicyUserMap == null)
                    {
                        string[] adObjectForUserInclude = { "ADObjectMaps.User" };
                        // The filter only decides whether the object is returned. The include
                        // loads all of its maps, so they are filtered again below.
                        var adObjectForUser = await _adObjectRepository.Get(a => a.Id == ad.Id && a.IsDeleted == 0 && a.ADObjectMaps.Any(b => b.IsDeleted == 0 && b.User != null && b.User.IsDeleted == 0 && b.User.UserTypeScopeId == (int)ApplicationConstants.ObjectProtection.Protected), adObjectForUserInclude);
                        List<t_Users> oADObjectForUser = new List<t_Users>();
                        if (adObjectForUser != null && adObjectForUser.ADObjectMaps != null)
                        {
                            foreach (var a in adObjectForUser.ADObjectMaps)
                            {
                                // Only the live links of Protected users, as the lookup above asked for.
                                if (a.IsDeleted == 0 && a.User != null && a.User.IsDeleted == 0 && a.User.UserTypeScopeId == (int)ApplicationConstants.ObjectProtection.Protected)
                                {
                                    oADObjectForUser.Add(a.User);
                                }
                            }
                        }
                        if (oADObjectForUser.Count > 0)
                        {
                            foreach (var user in oADObjectForUser)
                            {
                                string[] userInclude = { "User.ADObjectMaps.ADObject", "ADObject.ADObjectMaps" };
                                // A user stays as is if an active, enabled, protected map covers
                                // it. The map can be directly on the user, when the user is Owner
                                // or Protected and an agent user, or on any Protected or Owner
                                // object the user belongs to.
                                var policyUserMap = await _policyUserMapsRepository.Get(a => (a.IsDeleted == 0 && a.IsProtected && a.Policy != null && a.Policy.IsDeleted == 0 && a.Policy.EnableValue) && ((a.User != null && a.User.Id == user.Id && a.User.IsDeleted == 0 && (a.User.UserTypeScopeId == (int)ApplicationConstants.ObjectProtection.Owner || a.User.UserTypeScopeId == (int)ApplicationConstants.ObjectProtection.Protected) && a.User.IsAgentUser != null && (bool)a.User.IsAgentUser) || (a.ADObject != null && a.ADObject.IsDeleted == 0 && a.ADObject.ADObjectMaps.Any(b => b.UserId == user.Id && b.IsDeleted == 0) && (a.ADObject.ProtectionScopeId == (int)ApplicationConstants.ObjectProtection.Protected || a.ADObject.ProtectionScopeId == (int)ApplicationConstants.ObjectProtection.Owner))), userInclude);
                                if (policyUserMap == null)
                                {
                                    // In this branch only UserTypeScopeId is set. ModifiedAt and
                                    // ModifiedBy keep their old values.
                                    user.UserTypeScopeId = (int)ApplicationConstants.ObjectProtection.Unprotected;
                                    oUpdateUserList.Add(user);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The map is retired only in memory for now. It is written after the loop,
                        // together with the other maps.
                        findPolicyUserMap.IsDeleted = 1;
                        findPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                        findPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        oPolicyUserMap.Add(findPolicyUserMap);
                        string[] includeUser = { "User" };
                        // Only user links count. A link that also names a computer is left out.
                        var aOADObjectMapsData = await _aObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.ADObjectId == ad.Id && a.UserId != null && a.ComputerId == null, includeUser);
                        if (aOADObjectMapsData != null && aOADObjectMapsData.Any())
                        {
                            List<t_Users> oADObjectForUser = aOADObjectMapsData.Select(a => a.User).ToList();
                            if (oADObjectForUser != null && oADObjectForUser.Any())
                            {
                                // This gathers all active direct user maps, for every user and any
                                // policy, so that users with a map of their own are kept.
                                var findPolicyUserMapUser = await _policyUserMapsRepository.GetList(a => a.IsDeleted == 0 && a.UserId != null && a.ADObjectId == null, includeUser);
                                // A user stays protected while an active, enabled, protected map
                                // covers it through another Protected or Owner object it belongs
                                // to. The objects of this call are left out: their maps are retired
                                // only in memory so far.
                                async Task<bool> CoveredByAnotherObject(t_Users user) => await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.IsProtected && a.Policy != null && a.Policy.IsDeleted == 0 && a.Policy.EnableValue && a.ADObject != null && !pLimitationSearchDto.Contains(a.ADObject.Id) && a.ADObject.IsDeleted == 0 && a.ADObject.ADObjectMaps.Any(b => b.UserId == user.Id && b.IsDeleted == 0) && (a.ADObject.ProtectionScopeId == (int)ApplicationConstants.ObjectProtection.Protected || a.ADObject.ProtectionScopeId == (int)ApplicationConstants.ObjectProtection.Owner)) != null;
                                if (findPolicyUserMapUser != null && findPolicyUserMapUser.Any())
                                {
                                    // If a map's User was not loaded, its entry here is null, and
                                    // reading b.Id below would throw.
                                    List<t_Users> users = findPolicyUserMapUser.Select(a => a.User).ToList();
                                    // The set difference gives the linked users who have no direct
                                    // user map. Example: linked {1,2,3} minus direct {2} gives
                                    // {1,3}, and only those of them that no other object covers are
                                    // reset.
                                    var users1 = oADObjectForUser.Select(a => a.Id).ToList().Except(users.Select(b => b.Id).ToList());
                                    // When every linked user has a direct map, the difference is
                                    // empty and no user is reset.
                                    if (users1 != null && users1.Any())
                                    {
                                        foreach (var user in oADObjectForUser)
                                        {
                                            // Users who are already Unprotected are skipped, so
                                            // they are not written again, and so are users that
                                            // another object covers.
                                            if (users1.Contains(user.Id) && user.UserTypeScopeId != (int)ApplicationConstants.ObjectProtection.Unprotected && !await CoveredByAnotherObject(user))
                                            {
                                                user.UserTypeScopeId = (int)ApplicationConstants.ObjectProtection.Unprotected;
                                                user.ModifiedAt = DateTime.UtcNow;
                                                user.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                                oUpdateUserList.Add(user);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // With no direct user maps anywhere, every linked user is a
                                    // candidate for reset.
                                    foreach (var user in oADObjectForUser)
                                    {
                                        if (user.UserTypeScopeId != (int)ApplicationConstants.ObjectProtection.Unprotected && !await CoveredByAnotherObject(user))
                                        {
                                            user.UserTypeScopeId = (int)ApplicationConstants.ObjectProtection.Unprotected;
                                            user.ModifiedAt = DateTime.UtcNow;
                                            user.ModifiedBy = SessionHelper.User.User.ObjectGuid == null || SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                            oUpdateUserList.Add(user);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Maps go first, then users, then the objects.
                if (oPolicyUserMap.Any())
                {
                    await _policyUserMapsRepository.UpdateRange(oPolicyUserMap);
                }
                if (oUpdateUserList.Any())
                {
                    await _usersRepository.UpdateRange(oUpdateUserList);
                }
                // This write always runs, since adList is non-empty by this point. A null result
                // reports UpdateFail, even though the map and user writes above have already been
                // issued.
                var result = await _adObjectRepository.UpdateRange(adList);
                if (result == null)
                {
                    // Same failure shape as the other methods: HTTP 200 with the success flag
                    // false.
                    return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.OK);
                }

                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8158, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// The repository result is passed straight through. With no try/catch here, its exceptions
        /// reach the caller.
        /// </summary>
        public async Task<ResultItem> ProtectedAndUnprotectedADCount()
        {
            return await _adObjectRepository.ProtectedAndUnprotectedADCount();
        }

        public async Task<ResultItem> GetADObjectDetail(long pADObjectId)
        {
            try
            {
                // A deleted row counts as not found.
                var oDBADObject = await _adObjectRepository.Get(p => p.Id == pADObjectId && p.IsDeleted == 0);
                if (oDBADObject == null)
                {
                    return new ResultItem(false, null, MessageConstants.ADObjectNotFound, HttpStatusCode.OK);
                }
                // AutoMapper builds the ADDto from the stored row. This relies on a mapping
                // profile being registered for t_ADObjects to ADDto.
                var oADDTo = _mapper.Map<ADDto>(oDBADObject);

                return new ResultItem(true, oADDTo, "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Logged under the same code as the other ResultItem methods, with an empty
                // message returned.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8158, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }
        #endregion
    }
}

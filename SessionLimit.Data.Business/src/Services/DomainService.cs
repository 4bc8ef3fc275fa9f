/*
 * Handles domain work for two kinds of caller: agent heartbeats that resolve or create computer
 * and user rows, and administration calls that list, search, add, update, soft-delete and probe
 * Active Directory domains. Read-only domain lookups use the list from SetCacheDomain and keep
 * only rows whose IsDeleted equals IsDeleted.False. Agent paths first fetch the stored row. When
 * it is missing or stale they ask ADHelper to build it, sync its related AD objects, and then map
 * those objects to the computer or user Id, so the row must be saved before that mapping call. The
 * Cache variants send heartbeats through ICacheService instead of the repositories. Every method
 * except ConnectionTest catches exceptions and returns null or a failed ResultItem.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Extensions;
using System.Data;
using static System.String;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.Constants;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.Web.Domain;
using SessionLimit.Model.DTOs.Cache;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Keeps no per-call state of its own. The injected services, the LogService built in the
    /// constructor and the session read through SessionHelper are all it works with.
    /// </summary>
    public class DomainService : IDomainService
    {
        #region Constructor
        /// <summary>
        /// Used for entity and DTO conversions here, and also handed to every ADHelper call as a
        /// parameter.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IDomainsRepository _domainsRepository;
        private readonly IComputersRepository _computersRepository;
        private readonly IUsersRepository _usersRepository;
        /// <summary>
        /// Paired with _aDObjectsService: ADObjectSync stores the AD objects and returns them, and
        /// ADObjectMapUser then links them to one user Id or one computer Id, with the other Id
        /// passed as null.
        /// </summary>
        private readonly IADObjectMapsService _aDObjectMapsService;
        private readonly IADObjectsService _aDObjectsService;
        private readonly ISettingsRepository _settingsRepository;
        /// <summary>
        /// Read only when a new user is created, to match cached policy maps against that user's
        /// freshly synced AD objects.
        /// </summary>
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
        /// <summary>
        /// Used for existing users; its UserPolicies result decides whether a policy applies.
        /// </summary>
        private readonly IPolicyUserMapsService _policyUserMapsService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Supplies the stored PolicyUserMaps cache version that is compared with the in-process
        /// cached version in both user methods.
        /// </summary>
        private readonly ICacheVersionRepository _cacheVersionRepository;
        /// <summary>
        /// Receives heartbeat writes from GetComputerItemCache and GetUserItemCache instead of
        /// repository updates.
        /// </summary>
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Used only for the syslog entries that Add and Update write.
        /// </summary>
        private LogService _logService;

        public DomainService(IMapper mapper, IDomainsRepository domainsRepository, IComputersRepository computersRepository, IUsersRepository usersRepository, IADObjectMapsService adObjectMapsService, IADObjectsService adObjectsService, ISettingsRepository settingsRepository, IPolicyUserMapsRepository policyUserMapsRepository, IPolicyUserMapsService policyUserMapsService, ISettingsService settingsService, ICacheVersionRepository cacheVersionRepository, ICacheService cacheService)
        {
            _mapper = mapper;
            _domainsRepository = domainsRepository;
            _usersRepository = usersRepository;
            _computersRepository = computersRepository;
            _aDObjectMapsService = adObjectMapsService;
            _aDObjectsService = adObjectsService;
            _settingsRepository = settingsRepository;
            _policyUserMapsRepository = policyUserMapsRepository;
            _policyUserMapsService = policyUserMapsService;
            _settingsService = settingsService;
            _cacheVersionRepository = cacheVersionRepository;
            _cacheService = cacheService;
            // Built here from the same ISettingsService instance this class received, rather than
            // injected.
            _logService = new LogService(_settingsService);
        }

        #endregion

        #region Agent

        /// <summary>
        /// Turns the domain names an agent reports into stored domain Ids. Each name may match
        /// either the FQDN or the NetBIOS column. For example, a ComputerDomainFQDN of "CORP"
        /// matches a row whose NetBIOS is "CORP" even when its FQDN is "corp.example.com".
        /// </summary>
        public async Task<IdResponseDto> IdResult(ADUserComputerMapDto pADUserComputerMapDto, bool pIsUpdateLastHeartBeat)
        {
            try
            {
                // The IsDeleted filter is applied inside each lookup below, so soft-deleted rows
                // in this list never match.
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();

                t_Domains computerDomain = tNewDomains.FirstOrDefault(a => (a.FQDN == pADUserComputerMapDto.ComputerDomainFQDN || a.NetBIOS == pADUserComputerMapDto.ComputerDomainFQDN) && a.IsDeleted == (int)IsDeleted.False);

                // The computer domain is checked first, so an unknown computer domain returns null
                // before the user domain is looked up.
                if (computerDomain == null)
                {
                    return null;
                }

                // Looked up separately because a user may belong to a different domain than the
                // computer. Both lookups can also return the same row.
                t_Domains userDomain = tNewDomains.FirstOrDefault(a => (a.FQDN == pADUserComputerMapDto.UserDomainFQDN || a.NetBIOS == pADUserComputerMapDto.UserDomainFQDN) && a.IsDeleted == (int)IsDeleted.False);

                if (userDomain == null)
                {
                    return null;
                }

                return await Task.FromResult(new IdResponseDto
                {
                    UserDomainId = userDomain.Id,
                    ComputerDomainId = computerDomain.Id
                });
            }
            catch (Exception)
            {
                // Any exception gives the same null as "domain not found", so the caller cannot
                // tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// Returns the stored computer row for an agent request, creating it from AD when it does
        /// not exist yet. An existing row is refreshed from AD once the sync interval has passed,
        /// and otherwise gets only a heartbeat update. Returns null when a new computer cannot be
        /// built from AD or when any exception occurs.
        /// </summary>
        public async Task<t_Computers> GetComputerItem(ComputerCrudDto pComputerCrudDto)
        {
            try
            {
                // The key is ComputerUId together with the domain Id, so the same ComputerUId in
                // another domain is a separate row.
                t_Computers oComputerData = await _computersRepository.Get(a => a.ComputerUId == pComputerCrudDto.ADComputerRequestDto.ComputerUId && a.DomainId == pComputerCrudDto.Domains.Id);

                if (oComputerData == null)
                {
                    // No stored row is passed here, so ADHelper builds the computer from the
                    // request and the domain alone.
                    ADComputerGroupAndOUDto computerMapped = await ADHelper.Instance.CompleteComputerInformation(pComputerCrudDto.ADComputerRequestDto, pComputerCrudDto.Domains, _mapper, pComputerCrudDto.IsUpdateLastHeartBeat);

                    // Returning here means no computer row and no AD object rows are written for
                    // this request.
                    if (computerMapped == null)
                    {
                        return null;
                    }

                    // The OS and agent version reported by the agent overwrite whatever the AD
                    // data filled in, before the row is inserted.
                    computerMapped.Computer.OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem;
                    computerMapped.Computer.AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion;
                    // The insert happens before the AD objects are mapped, because ADObjectMapUser
                    // needs the new computer Id.
                    oComputerData = await _computersRepository.Add(computerMapped.Computer);

                    // Every related AD object is stamped with the request's domain Id before it is
                    // synced, so it is stored under that domain.
                    computerMapped.FullList.ForEach(a =>
                    {
                        a.DomainId = pComputerCrudDto.Domains.Id;
                    });

                    List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(computerMapped.FullList);
                    // The user Id is null, so these objects are linked to the computer only.
                    await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, null, oComputerData.Id);
                }
                else
                {
                    // The age of the last AD sync in seconds. For example, LastADSyncTime 45
                    // seconds ago gives 45.0.
                    double adSyncTimeDiffSec = (DateTime.UtcNow - oComputerData.LastADSyncTime).TotalSeconds;

                    // The agent settings can override the 30-second default resync interval.
                    ResultItem oresultItem = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                    int oadItemsSync = 30;

                    if (oresultItem != null)
                    {
                        // Data is cast straight to t_SettingsDto. A different type throws, and the
                        // catch below returns null.
                        t_SettingsDto oItem = (t_SettingsDto)oresultItem.Data;
                        AgentSettingResponseDto result = oItem.JSON.DeserializeObject<AgentSettingResponseDto>();
                        // When the JSON deserializes to null the default stays. JSON with
                        // AdItemsSync 120 sets the interval to 120 seconds.
                        oadItemsSync = result != null ? result.AdItemsSync : oadItemsSync;
                    }

                    // With 45 seconds elapsed, an interval of 30 triggers the AD refresh, while an
                    // interval of 120 falls through to the heartbeat-only branch.
                    if (adSyncTimeDiffSec >= oadItemsSync)
                    {
                        // The stored ObjectGUID is copied into the request, and the stored row is
                        // passed along, before the AD lookup runs.
                        pComputerCrudDto.ADComputerRequestDto.ObjectGuid = oComputerData.ObjectGUID.ToString();

                        ADComputerGroupAndOUDto computerMapped = await ADHelper.Instance.CompleteComputerInformation(pComputerCrudDto.ADComputerRequestDto, pComputerCrudDto.Domains, _mapper, pComputerCrudDto.IsUpdateLastHeartBeat, oComputerData);

                        // When the AD lookup fails for a known computer, the stored row is still
                        // returned. It is first given a heartbeat update only if the request asks
                        // for one.
                        if (computerMapped == null)
                        {
                            if (pComputerCrudDto.IsUpdateLastHeartBeat)
                            {
                                oComputerData.IsDeleted = (int)IsDeleted.False;
                                oComputerData.LastHeartBeat = DateTime.UtcNow;
                                oComputerData.OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem;
                                oComputerData.AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion;

                                oComputerData = await _computersRepository.Update(oComputerData);
                            }
                            return oComputerData;
                        }

                        // The same domain stamping as on the insert path, done before the sync.
                        computerMapped.FullList.ForEach(a =>
                        {
                            a.DomainId = pComputerCrudDto.Domains.Id;
                        });

                        // Here the sync runs before the row update, because the computer Id is
                        // already known from the stored row.
                        List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(computerMapped.FullList);
                        computerMapped.Computer.OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem;
                        computerMapped.Computer.AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion;
                        // A refreshed computer is always marked not deleted, so a soft-deleted
                        // computer comes back on its next refresh.
                        computerMapped.Computer.IsDeleted = (int)IsDeleted.False;

                        oComputerData = await _computersRepository.Update(computerMapped.Computer);
                        await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, null, oComputerData.Id);
                    }
                    else if (pComputerCrudDto.IsUpdateLastHeartBeat)
                    {
                        oComputerData.IsDeleted = (int)IsDeleted.False;
                        oComputerData.LastHeartBeat = DateTime.UtcNow;
                        oComputerData.OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem;
                        oComputerData.AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion;

                        oComputerData = await _computersRepository.Update(oComputerData);
                    }
                }
                // Holds the inserted or updated row. It is the unchanged stored row when no branch
                // wrote anything.
                return await Task.FromResult(oComputerData);
            }
            catch (Exception ex)
            {
                // The null-conditional makes the whole request part of the message null when
                // pComputerCrudDto itself is null.
                LogHelper.Instance.Write("Exception: " + ex.ToString() + " | Request: " + pComputerCrudDto?.ADComputerRequestDto.Serialize(), SysEventLogChildConstant.WebApiAgentService, true, null, MethodBase.GetCurrentMethod()!.DeclaringType!.Name);

                return null;
            }
        }

        /// <summary>
        /// Same insert path as GetComputerItem for unknown computers. An existing computer never
        /// gets an AD refresh here, and its heartbeat goes to the cache service instead of the
        /// database.
        /// </summary>
        public async Task<t_Computers> GetComputerItemCache(ComputerCrudDto pComputerCrudDto)
        {
            try
            {
                t_Computers oComputerData = await _computersRepository.Get(a => a.ComputerUId == pComputerCrudDto.ADComputerRequestDto.ComputerUId && a.DomainId == pComputerCrudDto.Domains.Id);

                if (oComputerData == null)
                {
                    ADComputerGroupAndOUDto computerMapped = await ADHelper.Instance.CompleteComputerInformation(pComputerCrudDto.ADComputerRequestDto, pComputerCrudDto.Domains, _mapper, pComputerCrudDto.IsUpdateLastHeartBeat);

                    if (computerMapped == null)
                    {
                        return null;
                    }

                    computerMapped.Computer.OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem;
                    computerMapped.Computer.AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion;
                    oComputerData = await _computersRepository.Add(computerMapped.Computer);

                    computerMapped.FullList.ForEach(a =>
                    {
                        a.DomainId = pComputerCrudDto.Domains.Id;
                    });

                    List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(computerMapped.FullList);
                    await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, null, oComputerData.Id);
                }
                else
                {
                    // Without the heartbeat flag an existing computer is returned with no write at
                    // all.
                    if (pComputerCrudDto.IsUpdateLastHeartBeat)
                    {
                        // Unlike the database path, this heartbeat also carries the agent's IP
                        // address.
                        ComputerCacheDto oComputerCacheDto = new ComputerCacheDto()
                        {
                            Id = oComputerData.Id,
                            DomainId = pComputerCrudDto.Domains.Id,
                            AgentVersion = pComputerCrudDto.ADComputerRequestDto.AgentVersion,
                            OperatingSystem = pComputerCrudDto.ADComputerRequestDto.OperatingSystem,
                            LastHeartBeat = DateTime.UtcNow,
                            IpAddress = pComputerCrudDto.ADComputerRequestDto.IPAddress,
                        };
                        // The stored row object is not modified, so the t_Computers returned still
                        // holds the previous LastHeartBeat, OS and agent version.
                        _cacheService.SetComputerHeartBeat(oComputerCacheDto);
                    }
                }
                return await Task.FromResult(oComputerData);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write("Exception: " + ex.ToString() + " | Request: " + pComputerCrudDto?.ADComputerRequestDto.Serialize(), SysEventLogChildConstant.WebApiAgentService, true, null, MethodBase.GetCurrentMethod()!.DeclaringType!.Name);

                return null;
            }
        }

        /// <summary>
        /// Returns the stored user for an agent request, creating it from AD and assigning its
        /// protection scope when it is new. For an existing user the cache-version gate decides
        /// whether anything happens; inside the gate the user is either refreshed from AD or only
        /// has its scope adjusted. Any exception returns null.
        /// </summary>
        public async Task<t_Users> GetUserItem(ADUserRequestDto pADUserRequestItem, t_Domains oDRow)
        {
            try
            {
                // A user matches on either SamAccountName or SID within the given domain, so a
                // renamed account can still be found by its SID.
                t_Users oUserData = await _usersRepository.Get(a => (a.SamAccountName == pADUserRequestItem.SamAccountName || a.ObjectSid == pADUserRequestItem.UserSID) && a.DomainId == oDRow.Id);

                if (oUserData == null)
                {
                    // Builds the new user together with the list of related AD objects from the
                    // domain.
                    ADUserGroupAndOUDto oUserAD = await ADHelper.Instance.CompleteUserInformation(pADUserRequestItem, oDRow, _mapper);
                    oUserAD.FullList.ForEach(a =>
                    {
                        a.DomainId = oDRow.Id;
                    });

                    // The Ids of the synced objects are what the cached policy maps are matched
                    // against just below.
                    List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(oUserAD.FullList);

                    List<t_PolicyUserMaps>? oUserpolicy = null;

                    // Keeps cached maps that are not deleted, have an AD object, belong to a
                    // policy that is not deleted and is enabled, and point at one of this user's
                    // synced AD objects.
                    oUserpolicy = (await _policyUserMapsRepository.GetCachePolicyUserMaps()).Where(a => a.IsDeleted == (int)IsDeleted.False && (a.ADObjectId != null && a.Policy.IsDeleted == (int)IsDeleted.False && a.Policy.EnableValue == true) && oADObjectAdded.Select(b => b.Id).ToList().Contains((long)a.ADObjectId)).ToList();

                    if (oUserpolicy != null && oUserpolicy.Count > 0)
                    {
                        // A user covered by an active policy is Protected, whether or not a matching
                        // map's AD object is itself Protected.
                        if (oUserpolicy.Any(a => a.ADObject.ProtectionScopeId == (int)UserTypeEnum.Protected))
                        {
                            oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.Protected;
                        }
                        else
                        {
                            oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.Protected;
                        }
                    }
                    else
                    {
                        // A new user that no active policy covers starts in the None (inherit) type.
                        oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.None;
                    }

                    // Every user created through this path is flagged as an agent user.
                    oUserAD.User.IsAgentUser = true;

                    // An empty or null phone is stored as it is. Any other value is encrypted with
                    // ProcudctGUIDStr as the key before saving.
                    if (!String.IsNullOrEmpty(oUserAD.User.Phone))
                    {
                        oUserAD.User.Phone = oUserAD.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }

                    // Inserted before mapping because ADObjectMapUser needs the new user Id. The
                    // computer Id is passed as null.
                    oUserData = await _usersRepository.Add(oUserAD.User);
                    await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, oUserData.Id, null);
                }
                else
                {
                    // Uses the same elapsed-seconds test and AgentSettings interval as
                    // GetComputerItem.
                    double adSyncTimeDiffSec = (DateTime.UtcNow - oUserData.LastADSyncTime).TotalSeconds;

                    ResultItem oresultItem = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                    int oadItemsSync = 30;

                    if (oresultItem != null)
                    {
                        t_SettingsDto oItem = (t_SettingsDto)oresultItem.Data;
                        AgentSettingResponseDto result = oItem.JSON.DeserializeObject<AgentSettingResponseDto>();
                        oadItemsSync = result != null ? result.AdItemsSync : oadItemsSync;
                    }

                    // Only whether this result is null is used below. Non-null means a policy
                    // applies to the user.
                    t_PolicyUserMaps? oUserPolicy = await _policyUserMapsService.UserPolicies(oUserData.Id);

                    // The stored PolicyUserMaps version row, compared with the version held in
                    // CacheHelper under a key built from ProcudctGUIDStr.
                    var oNewDomain = await _cacheVersionRepository.Get(p => p.CacheTypeScopeId == (int)CacheTypeEnum.PolicyUserMaps && p.IsDeleted == (int)IsDeleted.False);
                    var cVersion = CacheHelper.Get<int?>(ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMapsCatchVersion");

                    // The AD refresh and scope recalculation below run when no policy-map version
                    // is cached or the cached version equals the stored one; while the cache is
                    // stale the user row is returned unchanged.
                    if (cVersion == null || (oNewDomain != null && cVersion == oNewDomain.CacheVersion))
                    {
                        // Example of the gate: cached 5 and stored 5 passes, cached 4 and stored 5
                        // skips everything, and a cached value with no stored row also skips. An
                        // AD-disabled user is refreshed on every call that passes the gate,
                        // whatever its sync age.
                        if (adSyncTimeDiffSec >= oadItemsSync || oUserData.IsADEnabled == false)
                        {
                            // The stored row is passed so the refresh updates the existing user
                            // rather than building a new one.
                            ADUserGroupAndOUDto oUserAD = await ADHelper.Instance.CompleteUserInformation(pADUserRequestItem, oDRow, _mapper, oUserData);
                            // A refreshed user is always marked not deleted.
                            oUserAD.User.IsDeleted = (int)IsDeleted.False;
                            oUserAD.FullList.ForEach(a =>
                            {
                                a.DomainId = oDRow.Id;
                            });

                            List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(oUserAD.FullList);

                            if (oUserPolicy != null)
                            {
                                // The AD refresh rebuilds the user, so the policy rule is applied
                                // again to the refreshed object. A None user, or one that
                                // inherits from a group, becomes Protected when a policy applies.
                                if (oUserAD.User.UserTypeScopeId == (int)UserTypeEnum.None || (oUserAD.User.IsGroupInherit != null && oUserAD.User.IsGroupInherit == true))
                                {
                                    oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.Protected;
                                    oUserAD.User.ModifiedAt = DateTime.UtcNow;
                                    oUserAD.User.ModifiedBy = Guid.NewGuid();
                                }
                            }

                            // Refreshed users are flagged as agent users whether or not a policy
                            // applies.
                            oUserAD.User.IsAgentUser = true;

                            if (!String.IsNullOrEmpty(oUserAD.User.Phone))
                            {
                                oUserAD.User.Phone = oUserAD.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                            }

                            // Updated before mapping, so the AD object links use the saved user's
                            // Id.
                            oUserData = await _usersRepository.Update(oUserAD.User);
                            await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, oUserData.Id, null);
                        }
                        else
                        {
                            // A policy-covered user is written on every call inside the interval,
                            // even when its scope does not change.
                            if (oUserPolicy != null)
                            {
                                // An existing user who has an applicable policy moves from None
                                // to Protected, and so does any user whose IsGroupInherit is true. Any
                                // other scope (for example Unprotected) is kept.
                                oUserData.UserTypeScopeId = oUserData.UserTypeScopeId == (int)UserTypeEnum.None || oUserData.IsGroupInherit == true ? (int)UserTypeEnum.Protected : oUserData.UserTypeScopeId;
                                oUserData.ModifiedAt = DateTime.UtcNow;
                                oUserData.ModifiedBy = Guid.NewGuid();
                                oUserData.IsAgentUser = true;

                                // The return value is not kept. oUserData already holds the new
                                // values and is what the method returns.
                                await _usersRepository.Update(oUserData);
                            }
                            else
                            {
                                // The Protected check only runs when oUserPolicy is null. So a user
                                // with no applicable policy drops from Protected back to None, and
                                // a user not yet marked as an agent user is set to None on its
                                // first heartbeat.
                                if (!oUserData.IsAgentUser.GetValueOrDefault() || (oUserPolicy == null && oUserData.UserTypeScopeId == (int)UserTypeEnum.Protected))
                                {
                                    // For example, a Protected user whose policy was removed, or
                                    // any user with IsAgentUser null or false, ends up as None and
                                    // flagged as an agent user.
                                    oUserData.UserTypeScopeId = (int)UserTypeEnum.None;
                                    oUserData.IsAgentUser = true;
                                    oUserData.ModifiedAt = DateTime.UtcNow;
                                    oUserData.ModifiedBy = Guid.NewGuid();

                                    await _usersRepository.Update(oUserData);
                                }
                            }
                        }
                    }
                }
                // Holds the inserted or updated row. It is the stored row when the gate was closed
                // or nothing needed changing.
                return await Task.FromResult(oUserData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The new-user path is the same as in GetUserItem and writes to the database. An existing
        /// user gets no AD refresh and no sync-interval check; its scope change goes to the cache
        /// service, while the returned object is updated in memory.
        /// </summary>
        public async Task<t_Users> GetUserItemCache(ADUserRequestDto pADUserRequestItem, t_Domains oDRow)
        {
            try
            {
                // Same match as in GetUserItem: SamAccountName or SID within the domain.
                t_Users oUserData = await _usersRepository.Get(a => (a.SamAccountName == pADUserRequestItem.SamAccountName || a.ObjectSid == pADUserRequestItem.UserSID) && a.DomainId == oDRow.Id);

                if (oUserData == null)
                {
                    ADUserGroupAndOUDto oUserAD = await ADHelper.Instance.CompleteUserInformation(pADUserRequestItem, oDRow, _mapper);
                    oUserAD.FullList.ForEach(a =>
                    {
                        a.DomainId = oDRow.Id;
                    });

                    // The synced AD object Ids feed the policy match on the next statement.
                    List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(oUserAD.FullList);

                    List<t_PolicyUserMaps>? oUserpolicy = null;

                    // Same filter as in GetUserItem: active maps of enabled, non-deleted policies
                    // on this user's synced objects.
                    oUserpolicy = (await _policyUserMapsRepository.GetCachePolicyUserMaps()).Where(a => a.IsDeleted == (int)IsDeleted.False && (a.ADObjectId != null && a.Policy.IsDeleted == (int)IsDeleted.False && a.Policy.EnableValue == true) && oADObjectAdded.Select(b => b.Id).ToList().Contains((long)a.ADObjectId)).ToList();

                    // A new user under any matching policy becomes Protected. Without one it
                    // starts as None.
                    if (oUserpolicy != null && oUserpolicy.Count > 0)
                    {
                        if (oUserpolicy.Any(a => a.ADObject.ProtectionScopeId == (int)UserTypeEnum.Protected))
                        {
                            oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.Protected;
                        }
                        else
                        {
                            oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.Protected;
                        }
                    }
                    else
                    {
                        oUserAD.User.UserTypeScopeId = (int)UserTypeEnum.None;
                    }

                    // New users from this path are also flagged as agent users.
                    oUserAD.User.IsAgentUser = true;

                    // The phone is encrypted only when present.
                    if (!String.IsNullOrEmpty(oUserAD.User.Phone))
                    {
                        oUserAD.User.Phone = oUserAD.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }

                    // Inserted first so the AD objects can be mapped to the new user Id.
                    oUserData = await _usersRepository.Add(oUserAD.User);
                    await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, oUserData.Id, null);
                }
                else
                {
                    // As in GetUserItem, only whether this is null matters.
                    t_PolicyUserMaps? oUserPolicy = await _policyUserMapsService.UserPolicies(oUserData.Id);

                    // The same version comparison as the database path, against the same
                    // CacheHelper key.
                    var oNewDomain = await _cacheVersionRepository.Get(p => p.CacheTypeScopeId == (int)CacheTypeEnum.PolicyUserMaps && p.IsDeleted == (int)IsDeleted.False);
                    var cVersion = CacheHelper.Get<int?>(ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMapsCatchVersion");

                    // Same gate as the database path: a missing or current cached version passes,
                    // while a stale one skips the heartbeat update and returns the stored row as it is.
                    if (cVersion == null || (oNewDomain != null && cVersion == oNewDomain.CacheVersion))
                    {
                        // The cache entry always records AdminCreatedBy as the modifier, not the
                        // session user.
                        UserCacheDto oUserCache = new UserCacheDto()
                        {
                            Id = oUserData.Id,
                            IsAgentUser = true,
                            ModifiedAt = DateTime.UtcNow,
                            ModifiedBy = ApplicationConstants.AdminCreatedBy,
                        };

                        // For example, None becomes Protected, and Unprotected with IsGroupInherit
                        // false stays Unprotected. Either way a cache write happens on each call
                        // with a policy.
                        if (oUserPolicy != null)
                        {
                            oUserCache.UserTypeScopeId = oUserData.UserTypeScopeId == (int)UserTypeEnum.None || oUserData.IsGroupInherit == true ? (int)UserTypeEnum.Protected : oUserData.UserTypeScopeId;
                            // Copied onto the returned object so the caller sees the new scope
                            // without reading the cache.
                            oUserData.UserTypeScopeId = oUserCache.UserTypeScopeId;

                            _cacheService.SetUserHeartBeat(oUserCache);
                        }
                        else
                        {
                            // Inside this branch oUserPolicy is always null, so the
                            // Protected-to-None reset applies to every Protected user reaching this
                            // point. Users already marked as agent users in any other scope are
                            // left alone.
                            if (!oUserData.IsAgentUser.GetValueOrDefault() || (oUserPolicy == null && oUserData.UserTypeScopeId == (int)UserTypeEnum.Protected))
                            {
                                // The scope reset is mirrored onto the returned object as well.
                                oUserCache.UserTypeScopeId = (int)UserTypeEnum.None;
                                oUserData.UserTypeScopeId = oUserCache.UserTypeScopeId;

                                _cacheService.SetUserHeartBeat(oUserCache);
                            }
                        }

                        // Set only after the checks above have read the stored flag.
                        oUserData.IsAgentUser = true;
                    }
                }
                // A null is only returned from the catch. A closed gate returns the stored row
                // unchanged.
                return await Task.FromResult(oUserData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Lists the non-deleted cached domains for login. When there are none, the data is an
        /// empty list, not null.
        /// </summary>
        public async Task<ResultItem> GetDomains()
        {
            try
            {
                List<LoginDomainResponseDto> oDomainDto = new List<LoginDomainResponseDto>();
                var tNewDomains = await _domainsRepository.SetCacheDomain();
                var toDomainRows = tNewDomains.Where(a => a.IsDeleted == (int)IsDeleted.False).ToList();

                if (toDomainRows != null && toDomainRows.Any())
                {
                    // Mapped only when rows exist. Otherwise the empty list created above is
                    // returned.
                    oDomainDto = _mapper.Map<List<LoginDomainResponseDto>>(toDomainRows);
                }

                return new ResultItem(true, oDomainDto, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                // This failure uses BadRequest with code "-1", while the search methods below fail
                // with OK.
                LogHelper.Instance.Write(ex.Message, SysEventLogChildConstant.WebApiDomainService, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.DomainCouldNotBeFetched, HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Searches AD users and groups in one domain chosen by its ObjectGUID, using the request's
        /// search key.
        /// </summary>
        public async Task<ResultItem> GetDomainUserAndGroup(DomainRequestDto pDomainUserRequestDto)
        {
            try
            {
                var toDomain = (await _domainsRepository.SetCacheDomain()).FirstOrDefault(a => a.ObjectGUID == pDomainUserRequestDto.DomainObjectGuid && a.IsDeleted == (int)IsDeleted.False);

                // A row with an Id of zero or less is treated the same as a missing domain.
                if (toDomain == null || toDomain.Id <= 0)
                {
                    return await Task.FromResult(new ResultItem(false, null, MessageConstants.DomainCouldNotBeFetched, HttpStatusCode.OK, ""));
                }

                // The ADHelper result is passed back as the data without any changes.
                var toADUserList = await ADHelper.Instance.SearchUserAndGroupInformation(pDomainUserRequestDto.SearchKey, toDomain, _mapper);

                return await Task.FromResult(new ResultItem(true, toADUserList, string.Empty, HttpStatusCode.OK, string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, SysEventLogChildConstant.WebApiADJobService, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // The failure result has an empty message, unlike the not-found case above.
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Like GetDomainUserAndGroup, but the search also covers OUs, and each hit is tagged with
        /// its domain.
        /// </summary>
        public async Task<ResultItem> GetDomainUserAndGroupOrOU(DomainRequestDto pDomainUserRequestDto)
        {
            try
            {
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();
                var oDomainRow = tNewDomains.FirstOrDefault(a => a.ObjectGUID == pDomainUserRequestDto.DomainObjectGuid && a.IsDeleted == (int)IsDeleted.False);

                if (oDomainRow == null || oDomainRow.Id <= 0)
                {
                    return await Task.FromResult(new ResultItem(false, null, MessageConstants.DomainCouldNotBeFetched, HttpStatusCode.OK, ""));
                }

                // The domain row is passed to ADHelper as found in the cached list.
                var toADUserList = await ADHelper.Instance.SearchUserAndGroupOrOUInformation(pDomainUserRequestDto.SearchKey, oDomainRow, _mapper);

                if (toADUserList != null)
                {
                    // Data must be a List<ADSearchResponseDto>. Any other value makes the loop
                    // throw, and the catch returns a failure result.
                    foreach (var row in (toADUserList.Data as List<ADSearchResponseDto>)!)
                    {
                        // For example, "svc01" with DN "CN=svc01,OU=Staff,DC=example,DC=com" is
                        // shown as "svc01 (CN=svc01,OU=Staff,DC=example,DC=com)".
                        row.SamAccountName = row.SamAccountName + " (" + row.DistinguishedName + ")";
                        row.DomainId = oDomainRow.Id;
                        row.DomainName = oDomainRow.FQDN;
                    }
                }

                return await Task.FromResult(new ResultItem(true, toADUserList, string.Empty, HttpStatusCode.OK, string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8117, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// The computer counterpart of GetDomainUserAndGroupOrOU, with the same domain lookup and
        /// the same tagging of results.
        /// </summary>
        public async Task<ResultItem> GetDomainComputerAndGroupOrOU(DomainRequestDto pDomainUserRequestDto)
        {
            try
            {
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();
                var oDomainRow = tNewDomains.FirstOrDefault(a => a.ObjectGUID == pDomainUserRequestDto.DomainObjectGuid && a.IsDeleted == (int)IsDeleted.False);

                if (oDomainRow == null || oDomainRow.Id <= 0)
                {
                    return await Task.FromResult(new ResultItem(false, null, MessageConstants.DomainCouldNotBeFetched, HttpStatusCode.OK, ""));
                }

                var toADComputerList = await ADHelper.Instance.SearchComputerAndGroupOrOUInformation(pDomainUserRequestDto.SearchKey, oDomainRow, _mapper);

                if (toADComputerList != null)
                {
                    // The same precondition on Data as in the user search applies.
                    foreach (var row in (toADComputerList.Data as List<ADSearchResponseDto>)!)
                    {
                        row.DomainId = oDomainRow.Id;
                        row.DomainName = oDomainRow.FQDN;
                        // Computer hits show Name in SamAccountName, without the DN suffix that
                        // the user search adds.
                        row.SamAccountName = row.Name;
                        row.DistinguishedName = row.DistinguishedName;
                    }
                }

                return await Task.FromResult(new ResultItem(true, toADComputerList, string.Empty, HttpStatusCode.OK, string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8117, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Returns all non-deleted cached domains as t_DomainsDto. When there are none it succeeds
        /// with null data, unlike GetDomains, which returns an empty list.
        /// </summary>
        public async Task<ResultItem> GetAll()
        {
            try
            {
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();
                var toDomainRows = tNewDomains.Where(p => p.IsDeleted == (int)IsDeleted.False).ToList();

                if (toDomainRows == null || !toDomainRows.Any())
                {
                    return new ResultItem(true, null, string.Empty, HttpStatusCode.OK, string.Empty);
                }

                // The rows are copied into a new list before mapping, so the list from the cache
                // is not handed to the mapper.
                List<t_Domains> toDomainResultRows = new List<t_Domains>(toDomainRows);
                List<t_DomainsDto> tDomainDtos = _mapper.Map<List<t_DomainsDto>>(toDomainResultRows);

                return new ResultItem(true, tDomainDtos, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8051, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Finds one non-deleted cached domain by ObjectGUID. A miss returns DomainNotFound with
        /// IsOk false and status OK.
        /// </summary>
        public async Task<ResultItem> GetDomainByGuid(Guid objectGuid)
        {
            try
            {
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();
                var toDomainRow = tNewDomains.FirstOrDefault(p => p.ObjectGUID == objectGuid && p.IsDeleted == (int)IsDeleted.False);

                if (toDomainRow == null)
                {
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, string.Empty);
                }

                t_DomainsDto toDomainResultRow = _mapper.Map<t_DomainsDto>(toDomainRow);
                return new ResultItem(true, toDomainResultRow, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8052, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Adds a domain after an LDAP probe confirms the settings. A soft-deleted row with the
        /// same ObjectGUID is revived instead of inserting a duplicate. Both outcomes point the
        /// current session at the domain and return its ObjectGUID.
        /// </summary>
        public async Task<ResultItem> Add(ActiveDirectorySettingsDto obj, string pIpAddress)
        {
            try
            {
                // A missing or whitespace-only mobile attribute is rejected before any LDAP call
                // is made.
                if (obj.MobileAttribute.IsNullOrEmpty() || IsNullOrWhiteSpace(obj.MobileAttribute))
                {
                    return new ResultItem(false, null, MessageConstants.MobileAttributeNotNull, HttpStatusCode.OK, string.Empty);
                }

                // The probe supplies the NetBIOS name, ObjectGuid and ObjectSid that are stored
                // below. It runs with obj as received, before Password is decrypted.
                ActiveDirectoryConfigutionDto domainConfig = await LdapHelper.Instance.GetDomainConfiguration(obj);

                if (!domainConfig.IsValid)
                {
                    return new ResultItem(false, null, MessageConstants.DomainConnectionFail, HttpStatusCode.OK, string.Empty);
                }

                // As in Update, the incoming password is decrypted first and encrypted once below.
                obj.Password = obj.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);

                // A stored row with this ObjectGUID that is not deleted blocks the add. A
                // soft-deleted one goes down the revive path.
                ResultItem resultItem = await _domainsRepository.GetByObjectGuid(domainConfig.ObjectGuid);
                if (resultItem.IsOk && resultItem.Data != null)
                {
                    t_DomainsDto tDomains = (t_DomainsDto)resultItem.Data;

                    if (tDomains.IsDeleted == 0)
                    {
                        return new ResultItem(false, null, MessageConstants.DomainExist, HttpStatusCode.OK, string.Empty);
                    }

                    // The revived row starts from the stored values, and only the identifiers,
                    // credentials, audit fields and deleted flag are overwritten.
                    t_Domains domain1 = _mapper.Map<t_Domains>(tDomains);
                    domain1.NetBIOS = domainConfig.NetbiosName;
                    domain1.ObjectGUID = domainConfig.ObjectGuid;
                    domain1.ObjectSID = domainConfig.ObjectSid;
                    domain1.IsDeleted = (int)IsDeleted.False;

                    // Only the part after the first backslash is kept. For example, "CORP\admin"
                    // splits into ["CORP","admin"] and is stored as "admin".
                    if (obj.UserName != null && obj.UserName.Split("\\").Length > 1)
                    {
                        domain1.UserName = obj.UserName.Split("\\")[1];
                    }
                    else
                    {
                        domain1.UserName = obj.UserName;
                    }

                    // With no incoming password the revived row keeps the password mapped from the
                    // stored row.
                    if (obj.Password != null)
                    {
                        domain1.Password = obj.Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }

                    domain1.ModifiedAt = DateTime.Now;
                    // A session user with an empty Guid is recorded as AdminCreatedBy.
                    domain1.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                    domain1.IsDeleted = (int)IsDeleted.False;
                    t_Domains toDomain2 = await _domainsRepository.Update(domain1);

                    // The current session's DomainObjectGuid is switched to the revived domain.
                    var oHttpContext = ServiceHelper.GetHttpContextAccessor()?.HttpContext;
                    var oUser = SessionHelper.User;
                    oUser.DomainObjectGuid = toDomain2.ObjectGUID;
                    new UserSessionHelper().SetUser(oHttpContext, oUser);

                    // The revive path returns without writing a syslog entry.
                    return new ResultItem(true, toDomain2.ObjectGUID, MessageConstants.DomainConnectionSuccess, HttpStatusCode.OK, string.Empty);
                }

                // A brand-new domain is built from the request, with identifiers taken from the
                // probe.
                t_Domains domain = _mapper.Map<t_Domains>(obj);
                domain.NetBIOS = domainConfig.NetbiosName;
                domain.ObjectGUID = domainConfig.ObjectGuid;
                domain.ObjectSID = domainConfig.ObjectSid;

                // The same backslash rule: a name without a backslash is kept whole.
                if (domain.UserName != null && domain.UserName.Split("\\").Length > 1)
                {
                    domain.UserName = domain.UserName.Split("\\")[1];
                }

                if (domain.Password != null)
                {
                    domain.Password = domain.Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                }

                domain.CreatedAt = DateTime.UtcNow;
                // The same empty-Guid fallback to AdminCreatedBy as on the revive path.
                domain.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                domain.IsDeleted = (int)IsDeleted.False;
                t_Domains res = await _domainsRepository.Add(domain);

                var httpContext = ServiceHelper.GetHttpContextAccessor()?.HttpContext;
                var user = SessionHelper.User;
                // As with a revive, the current session now points at the domain just added.
                user.DomainObjectGuid = res.ObjectGUID;
                new UserSessionHelper().SetUser(httpContext, user);

                // A syslog entry is written only for a real session user. The name is NetBIOS, a
                // slash and the username as entered, for example "CORP/CORP\admin".
                if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                {
                    await _logService.AddSyslog(SysEventLogChildEnum.LogAddLDAPSettings, new SendSyslogMessageDto() { SamAccountName = domain.NetBIOS + "/" + obj.UserName, IpAddress = pIpAddress }, "DS-595");
                }

                return new ResultItem(true, res.ObjectGUID, MessageConstants.DomainConnectionSuccess, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8053, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                // Any exception, including a failed probe that throws, reports
                // DomainConnectionFail with BadRequest and code "-1".
                return new ResultItem(false, null, MessageConstants.DomainConnectionFail, HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Overwrites an existing domain with the request values after an LDAP probe. It keeps the
        /// stored Id, CreatedAt and CreatedBy, clears the deleted flag, and points the session at
        /// the domain.
        /// </summary>
        public async Task<ResultItem> Update(ActiveDirectorySettingsDto obj, string pIpAddress)
        {
            try
            {
                ActiveDirectoryConfigutionDto domainConfig = await LdapHelper.Instance.GetDomainConfiguration(obj);

                if (!domainConfig.IsValid)
                {
                    return new ResultItem(false, null, MessageConstants.DomainConnectionFail, HttpStatusCode.OK, string.Empty);
                }

                // Decrypted only after the probe has run, then encrypted again before the save.
                obj.Password = obj.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);

                ResultItem resultItem = await _domainsRepository.GetByObjectGuid(domainConfig.ObjectGuid);

                // Only Data is checked here. A null Data is treated as a missing domain, whatever
                // IsOk says.
                if (resultItem.Data == null)
                {
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, string.Empty);
                }

                // Every other column comes from the request as mapped, so fields that obj does not
                // carry take their mapped values.
                t_Domains domain = _mapper.Map<t_Domains>(obj);
                domain.Id = ((t_DomainsDto)resultItem.Data).Id;
                domain.NetBIOS = domainConfig.NetbiosName;
                domain.ObjectGUID = domainConfig.ObjectGuid;
                domain.ObjectSID = domainConfig.ObjectSid;

                if (domain.UserName != null && domain.UserName.Split("\\").Length > 1)
                {
                    domain.UserName = domain.UserName.Split("\\")[1];
                }

                if (domain.Password != null)
                {
                    domain.Password = domain.Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                }

                domain.CreatedAt = ((t_DomainsDto)resultItem.Data).CreatedAt;
                domain.CreatedBy = ((t_DomainsDto)resultItem.Data).CreatedBy;
                domain.ModifiedAt = DateTime.UtcNow;
                domain.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                domain.IsDeleted = (int)IsDeleted.False;

                // An empty string in either the incoming or the stored mobile attribute saves
                // "mobile". For example, an incoming "mobile2" with a stored "" is still saved as
                // "mobile". A null value does not trigger this.
                if (domain.MobileAttribute == string.Empty || (((t_DomainsDto)resultItem.Data).MobileAttribute) == string.Empty)
                {
                    domain.MobileAttribute = "mobile";
                }

                t_Domains res = await _domainsRepository.Update(domain);

                var httpContext = ServiceHelper.GetHttpContextAccessor()?.HttpContext;
                var user = SessionHelper.User;
                user.DomainObjectGuid = res.ObjectGUID;
                // The session is switched to the updated domain, as in Add.
                new UserSessionHelper().SetUser(httpContext, user);

                // The syslog entry uses the same name format and the same real-user condition as
                // in Add.
                if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                {
                    await _logService.AddSyslog(SysEventLogChildEnum.LogChangeLDAPSettings, new SendSyslogMessageDto() { SamAccountName = domain.NetBIOS + "/" + obj.UserName, IpAddress = pIpAddress }, "DS-672");
                }
                return new ResultItem(true, res.ObjectGUID, MessageConstants.UpdateSuccess, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8054, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Soft-deletes a domain by setting IsDeleted. The row stays in place, so a later Add with
        /// the same ObjectGUID revives it.
        /// </summary>
        public async Task<ResultItem> DeleteByGuid(Guid guid)
        {
            try
            {
                // Read from the repository rather than the cached list, and only a domain not yet
                // deleted matches. Deleting twice therefore fails the second time.
                t_Domains domain = await _domainsRepository.Get(x => x.ObjectGUID.Equals(guid) && x.IsDeleted == (int)IsDeleted.False);

                if (domain == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, "-1");
                }

                domain.IsDeleted = (int)IsDeleted.True;
                domain.ModifiedAt = DateTime.Now;
                // Unlike Add and Update, no AdminCreatedBy fallback is applied, so the session
                // Guid is stored as it is.
                domain.ModifiedBy = SessionHelper.User.User.ObjectGuid;
                var dom=await _domainsRepository.Update(domain);

                // A null from Update counts as a failed delete.
                if (dom != null)
                {
                    return await Task.FromResult(new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK, string.Empty));
                }

                return await Task.FromResult(new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, SysEventLogChildConstant.DomainService_DeleteDomainByGuid, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, "-1"));
            }
        }

        /// <summary>
        /// Probes LDAP with the supplied settings and saves nothing. It has no try/catch, so
        /// exceptions from decrypting or probing reach the caller.
        /// </summary>
        public async Task<ResultItem> ConnectionTest(ActiveDirectorySettingsDto obj)
        {
            // Overwrites obj.Password in place, so the caller's object holds the decrypted value
            // afterwards.
            obj.Password = obj.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);

            ActiveDirectoryConfigutionDto domainConfig = await LdapHelper.Instance.GetDomainConfiguration(obj);

            if (!domainConfig.IsValid)
            {
                return new ResultItem(false, null, MessageConstants.DomainConnectionFail, HttpStatusCode.OK, string.Empty);
            }

            return new ResultItem(true, null, MessageConstants.DomainConnectionSuccess, HttpStatusCode.OK, string.Empty);
        }

        /// <summary>
        /// Lists the AD attribute names of a stored, non-deleted domain as dropdown items.
        /// </summary>
        public async Task<ResultItem> GetAllAttributes(Guid ObjectGUID)
        {
            try
            {
                List<t_Domains> tNewDomains = await _domainsRepository.SetCacheDomain();
                t_Domains domain = tNewDomains.FirstOrDefault(p => p.ObjectGUID == ObjectGUID && p.IsDeleted == (int)IsDeleted.False);

                if (domain == null)
                {
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, string.Empty);
                }

                // The cached domain is passed as it is; ADHelper decrypts the password itself.
                List<string> attributes = await ADHelper.Instance.GetAllAttributes(domain);
                // Each name becomes an item whose Text and Value are both the name, for example
                // "mobile" and "mobile".
                List<ListItem> result = new List<ListItem>();

                foreach (string attribute in attributes)
                {
                    ListItem item = new ListItem()
                    {
                        Text = attribute,
                        Value = attribute
                    };

                    result.Add(item);
                }

                return new ResultItem(true, result, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8056, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                // Failures return IsOk false with an empty message and status OK.
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }

        /// <summary>
        /// Lists attribute names for settings that have not been saved yet, by building a temporary
        /// domain from the request and never storing it.
        /// </summary>
        public async Task<ResultItem> GetAllAttributesByDomainObj(DomainDtoForAdAttribute dto)
        {
            try
            {
                // Only these six fields are filled. Every other property keeps the default of a
                // new t_DomainsDto.
                t_DomainsDto domain = new t_DomainsDto()
                {
                    FQDN = dto.FQDN,
                    UserName = dto.UserName,
                    Password = dto.Password,
                    Port = dto.Port,
                    TLS = dto.TLS,
                    AdAuthentication = dto.AdAuthentication
                };

                // Mapped to t_Domains because ADHelper takes the entity type. The password is
                // passed exactly as the request supplied it.
                List<string> attributes = await ADHelper.Instance.GetAllAttributes(_mapper.Map<t_Domains>(domain));

                // A null attribute list is reported as NoRecordFound rather than as an error.
                if (attributes == null)
                {
                    return await Task.FromResult(new ResultItem(false, null, MessageConstants.NoRecordFound, HttpStatusCode.OK, string.Empty));
                }

                List<ListItem> result = new List<ListItem>();

                foreach (string attribute in attributes)
                {
                    // As in GetAllAttributes, Text and Value are both the attribute name.
                    ListItem item = new ListItem()
                    {
                        Text = attribute,
                        Value = attribute
                    };

                    result.Add(item);
                }

                return await Task.FromResult(new ResultItem(true, result, string.Empty, HttpStatusCode.OK, string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.Message, 8057, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }
    }
}

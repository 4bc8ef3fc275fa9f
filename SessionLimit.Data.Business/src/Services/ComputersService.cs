using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.DTOs.Web.Computer;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Business.Services
{
    public class ComputersService : IComputersService
    {
        private readonly IMapper _mapper;
        private readonly ISettingsRepository _settingsRepository;
        private readonly IComputersRepository _computersRepository;
        private readonly IDomainsRepository _domainRepository;
        private readonly ISessionsRepository _sessionsRepository;
        private readonly IActivityDeniedLogsRepository _activityDeniedLogsRepository;
        private readonly IEventsRepository _eventsRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly IActionsRepository _actionsRepository;
        private readonly IPolicyUserMapsService _policiesMapsService;
        private readonly IDomainService _domainsService;
        private readonly IADObjectMapsRepository _aDObjectMapsRepository;
        private readonly IMfaMapsService _mfaMapsService;
        private readonly ILicenseService _licenseService;
        private readonly ISettingsService _settingsService;
        private readonly IDomainControllersRepository _domainControllersRepository;
        private readonly IADObjectsService _aDObjectsService;
        private readonly IADObjectMapsService _aDObjectMapsService;
        private readonly IADObjectMapsRepository _adObjectMapsRepository;
        private LogService _logService;
        public ComputersService(IMapper mapper, ISettingsRepository settingsRepository, IDomainsRepository domainsRepository, ISessionsRepository sessionsRepository, IEventsRepository eventsRepository, IActivityDeniedLogsRepository activityDeniedLogsRepository, IUsersRepository usersRepository, IActionsRepository actionsRepository, IPolicyUserMapsService policiesMapsService, IDomainService domainsService, IADObjectMapsRepository aDObjectMapsRepository, IMfaMapsService mfaMapsService, IComputersRepository computersRepository, ILicenseService licenseService, ISettingsService settingsService, IDomainControllersRepository domainControllersRepository, IADObjectsService aDObjectsService, IADObjectMapsService aDObjectMapsService, IADObjectMapsRepository adObjectMapsRepository)
        {
            _mapper = mapper;
            _policiesMapsService = policiesMapsService;
            _domainsService = domainsService;
            _mfaMapsService = mfaMapsService;
            _settingsRepository = settingsRepository;
            _domainRepository = domainsRepository;
            _sessionsRepository = sessionsRepository;
            _eventsRepository = eventsRepository;
            _activityDeniedLogsRepository = activityDeniedLogsRepository;
            _usersRepository = usersRepository;
            _actionsRepository = actionsRepository;
            _aDObjectMapsRepository = aDObjectMapsRepository;
            _computersRepository = computersRepository;
            _licenseService = licenseService;
            _settingsService = settingsService;
            _domainControllersRepository = domainControllersRepository;
            _logService = new LogService(settingsService);
            _aDObjectsService = aDObjectsService;
            _aDObjectMapsService = aDObjectMapsService;
            _adObjectMapsRepository = adObjectMapsRepository;
        }

        /// <summary>
        /// Handles an agent heartbeat. It closes sessions the agent no longer reports, applies
        /// per-user limits and returns settings, limit decisions and pending actions. Steps run in
        /// this order because the limit check counts only sessions still open after the close step.
        /// </summary>
        public async Task<ResultItem> SendHeartBeat(HeartBeatRequestDto pHeartBeatRequestDto)
        {
            try
            {
                List<t_Domains> resCatcheDomainData = await _domainRepository.SetCacheDomain();
                var computerHeartBeatResponse = new HeartBeatResponseDto();
                // The computer's domain must match on FQDN exactly, unlike user domains, which
                // also accept NetBIOS.
                var oComputerDomainData = resCatcheDomainData.FirstOrDefault(a => a.FQDN == pHeartBeatRequestDto.DomainFQDN);
                if (oComputerDomainData == null)
                {
                    Singleton<LogHelper>.Instance.Write("Domian bilgisi temin edilemedi.", 9008, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.BadRequest, "-1");
                }

                t_Computers oComputer = await _domainsService.GetComputerItem(new ComputerCrudDto() { ADComputerRequestDto = new ADComputerRequestDto() { AgentVersion = pHeartBeatRequestDto.AgentVersion, ComputerName = pHeartBeatRequestDto.ComputerName, ComputerUId = pHeartBeatRequestDto.ComputerUId, IPAddress = pHeartBeatRequestDto.IPAddress, OperatingSystem = pHeartBeatRequestDto.OperatingSystem }, Domains = oComputerDomainData, IsUpdateLastHeartBeat = true });


                var oAgentSettings = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                if (oAgentSettings == null)
                {
                    Singleton<LogHelper>.Instance.Write("Agent ayarları temin edilemedi.", 9010, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.AgentSettingsException, HttpStatusCode.BadRequest, "-1");
                }

                t_SettingsDto oAgentSettingsData = (t_SettingsDto)oAgentSettings.Data;
                var oAgentSettingResponseDto = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(oAgentSettingsData.JSON);
                computerHeartBeatResponse.AgentSetting = oAgentSettingResponseDto;

                // An unknown computer still gets the agent settings, but no session, limit or
                // action processing.
                if (oComputer != null)
                {
                    var oLastHeartBeat = oComputer.LastHeartBeat;
                    // Loads every open session on this computer, with its user, because the event
                    // hash below needs the user's ObjectGUID.
                    List<t_Sessions> oComputerSessions = await _sessionsRepository.GetList(a => a.IsDeleted == 0 && a.ComputerId == oComputer.Id && a.SessionEnd == null, new string[] { nameof(t_Sessions.User) });
                    if (oComputerSessions != null && oComputerSessions.Any())
                    {
                        bool oEventAdd = false;
                        bool oOfflineSession = true;
                        foreach (var session in oComputerSessions)
                        {
                            // An empty active list means nobody is logged on, so every open
                            // session is closed. It uses the previous heartbeat time as the end,
                            // taken before the GetComputerItem update, not the current time.
                            if (!pHeartBeatRequestDto.ActiveUserList.Any())
                            {
                                session.SessionEnd = oLastHeartBeat;
                                if (session.IsOffline)
                                {
                                    session.IsOffline = false;
                                    oOfflineSession = false;
                                }
                                oEventAdd = true;
                                await _sessionsRepository.Update(session);
                            }
                            else if (!pHeartBeatRequestDto.ActiveUserList.Any(a => a.LogonUniqueId == session.LogonUniqueId))
                            {
                                session.SessionEnd = oLastHeartBeat;
                                if (session.IsOffline)
                                {
                                    session.IsOffline = false;
                                    oOfflineSession = false;
                                }
                                oEventAdd = true;
                                await _sessionsRepository.Update(session);
                            }

                            // Sessions still open but flagged offline come back online. The flag
                            // reset at the end of each pass makes this apply to every session, not
                            // only the first.
                            if (oOfflineSession && session.IsOffline)
                            {
                                session.IsOffline = false;
                                oOfflineSession = false;
                                await _sessionsRepository.Update(session);
                            }

                            if (oEventAdd)
                            {
                                // Reuses the domain controller from any earlier event of the
                                // session that has one, so the logoff event keeps the same
                                // controller.
                                var oEventItem = await _eventsRepository.Get(p => p.SessionId == session.Id && p.DomainControllerId != null, null);
                                var oLockUnLockDataTime = DateTime.UtcNow;
                                var eventTypeScopeIdParam = session.IsRemote ? (long)UserActivityEnum.UnexpectedShutDownRemoteLogoff : (long)UserActivityEnum.UnexpectedShutDownInteractiveLogoff;
                                await _eventsRepository.Add(new t_Events
                                {
                                    ActivityTypeScopeId = eventTypeScopeIdParam,
                                    CreatedAt = oLockUnLockDataTime,
                                    IsRemote = session.IsRemote,
                                    CreatedBy = Guid.NewGuid(),
                                    SessionId = session.Id,
                                    IPAddress = pHeartBeatRequestDto.IPAddress,
                                    Id = 0,
                                    IsDeleted = 0,
                                    DomainControllerId = oEventItem?.DomainControllerId ?? null,
                                    EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new string[] { session.SessionGUID.ToString().ToLowerEng(), eventTypeScopeIdParam.ToString(), oComputer.ObjectGUID.ToString().ToLower(), session.User.ObjectGUID.ToString().ToLower(), oLockUnLockDataTime.ToString("yyyyMMddHHmmss") }, "»")
                                });
                            }

                            oEventAdd = false;
                            oOfflineSession = true;
                        }
                    }
                }
                else
                {
                    return new ResultItem(true, computerHeartBeatResponse, "", HttpStatusCode.OK, "");
                }

                // The limit check runs only when users are logged on. A null result fails the
                // whole heartbeat, even though settings and closed sessions are already saved.
                if (pHeartBeatRequestDto.ActiveUserList.Count > 0)
                {
                    var oHeartBeatMultiSessionResponseList = await HBMultiSessionCheck(new HeartBeatSessionCheckRequestDto() { ComputerId = oComputer.Id, UserItemList = pHeartBeatRequestDto.ActiveUserList, ComputerUId = pHeartBeatRequestDto.ComputerUId, IpAddress = pHeartBeatRequestDto.IPAddress, DomainId = oComputerDomainData.Id, Name = pHeartBeatRequestDto.ComputerName, IPAddresses = pHeartBeatRequestDto.IPAddresses, OperatingSystem = pHeartBeatRequestDto.OperatingSystem, AgentVersion = pHeartBeatRequestDto.AgentVersion }, oComputerDomainData);
                    if (oHeartBeatMultiSessionResponseList == null)
                    {
                        Singleton<LogHelper>.Instance.Write("Multi Session Check kontrol edilirken hata meydana geldi.", 9011, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                        return new ResultItem(false, null, MessageConstants.HBSessionCheckException, HttpStatusCode.BadRequest, "-1");
                    }
                    computerHeartBeatResponse.HBMultiSessionList = oHeartBeatMultiSessionResponseList;
                }
                var oHBActionItemList = await ActionCheck(new ActionCheckRequestDto() { ComputerUId = pHeartBeatRequestDto.ComputerUId, UserItemList = pHeartBeatRequestDto.ActiveUserList });
                if (oHBActionItemList == null)
                {
                    Singleton<LogHelper>.Instance.Write("Multi Session Check kontrol edilirken hata meydana geldi.", 9012, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.HBActionDataException, HttpStatusCode.BadRequest, "-1");
                }
                computerHeartBeatResponse.AgentActionsList = oHBActionItemList;

                return new ResultItem(true, computerHeartBeatResponse, "", HttpStatusCode.OK, "");
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), 9014, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return new ResultItem(false, default, exc.Message, HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Same flow as SendHeartBeat, except that the computer is resolved through the cached
        /// lookup.
        /// </summary>
        public async Task<ResultItem> SendHeartBeatCache(HeartBeatRequestDto pHeartBeatRequestDto)
        {
            try
            {
                List<t_Domains> resCatcheDomainData = await _domainRepository.SetCacheDomain();
                var computerHeartBeatResponse = new HeartBeatResponseDto();
                var oComputerDomainData = resCatcheDomainData.FirstOrDefault(a => a.FQDN == pHeartBeatRequestDto.DomainFQDN);
                if (oComputerDomainData == null)
                {
                    Singleton<LogHelper>.Instance.Write("Domian bilgisi temin edilemedi.", 9008, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.BadRequest, "-1");
                }

                t_Computers oComputer = await _domainsService.GetComputerItemCache(new ComputerCrudDto() { ADComputerRequestDto = new ADComputerRequestDto() { AgentVersion = pHeartBeatRequestDto.AgentVersion, ComputerName = pHeartBeatRequestDto.ComputerName, ComputerUId = pHeartBeatRequestDto.ComputerUId, IPAddress = pHeartBeatRequestDto.IPAddress, OperatingSystem = pHeartBeatRequestDto.OperatingSystem }, Domains = oComputerDomainData, IsUpdateLastHeartBeat = true });


                var oAgentSettings = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                if (oAgentSettings == null)
                {
                    Singleton<LogHelper>.Instance.Write("Agent ayarları temin edilemedi.", 9010, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.AgentSettingsException, HttpStatusCode.BadRequest, "-1");
                }

                t_SettingsDto oAgentSettingsData = (t_SettingsDto)oAgentSettings.Data;
                var oAgentSettingResponseDto = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(oAgentSettingsData.JSON);
                computerHeartBeatResponse.AgentSetting = oAgentSettingResponseDto;

                if (oComputer != null)
                {
                    var oLastHeartBeat = oComputer.LastHeartBeat;
                    List<t_Sessions> oComputerSessions = await _sessionsRepository.GetList(a => a.IsDeleted == 0 && a.ComputerId == oComputer.Id && a.SessionEnd == null, new string[] { nameof(t_Sessions.User) });
                    if (oComputerSessions != null && oComputerSessions.Any())
                    {
                        bool oEventAdd = false;
                        bool oOfflineSession = true;
                        foreach (var session in oComputerSessions)
                        {
                            if (!pHeartBeatRequestDto.ActiveUserList.Any())
                            {
                                session.SessionEnd = oLastHeartBeat;
                                if (session.IsOffline)
                                {
                                    session.IsOffline = false;
                                    oOfflineSession = false;
                                }
                                oEventAdd = true;
                                await _sessionsRepository.Update(session);
                            }
                            else if (!pHeartBeatRequestDto.ActiveUserList.Any(a => a.LogonUniqueId == session.LogonUniqueId))
                            {
                                session.SessionEnd = oLastHeartBeat;
                                if (session.IsOffline)
                                {
                                    session.IsOffline = false;
                                    oOfflineSession = false;
                                }
                                oEventAdd = true;
                                await _sessionsRepository.Update(session);
                            }

                            if (oOfflineSession && session.IsOffline)
                            {
                                session.IsOffline = false;
                                oOfflineSession = false;
                                await _sessionsRepository.Update(session);
                            }

                            if (oEventAdd)
                            {
                                var oEventItem = await _eventsRepository.Get(p => p.SessionId == session.Id && p.DomainControllerId != null, null);
                                var oLockUnLockDataTime = DateTime.UtcNow;
                                var eventTypeScopeIdParam = session.IsRemote ? (long)UserActivityEnum.UnexpectedShutDownRemoteLogoff : (long)UserActivityEnum.UnexpectedShutDownInteractiveLogoff;
                                await _eventsRepository.Add(new t_Events
                                {
                                    ActivityTypeScopeId = eventTypeScopeIdParam,
                                    CreatedAt = oLockUnLockDataTime,
                                    IsRemote = session.IsRemote,
                                    CreatedBy = Guid.NewGuid(),
                                    SessionId = session.Id,
                                    IPAddress = pHeartBeatRequestDto.IPAddress,
                                    Id = 0,
                                    IsDeleted = 0,
                                    DomainControllerId = oEventItem?.DomainControllerId ?? null,
                                    EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new string[] { session.SessionGUID.ToString().ToLowerEng(), eventTypeScopeIdParam.ToString(), oComputer.ObjectGUID.ToString().ToLower(), session.User.ObjectGUID.ToString().ToLower(), oLockUnLockDataTime.ToString("yyyyMMddHHmmss") }, "»")
                                });
                            }

                            oEventAdd = false;
                            oOfflineSession = true;
                        }
                    }
                }
                else
                {
                    return new ResultItem(true, computerHeartBeatResponse, "", HttpStatusCode.OK, "");
                }

                if (pHeartBeatRequestDto.ActiveUserList.Count > 0)
                {
                    var oHeartBeatMultiSessionResponseList = await HBMultiSessionCheck(new HeartBeatSessionCheckRequestDto() { ComputerId = oComputer.Id, UserItemList = pHeartBeatRequestDto.ActiveUserList, ComputerUId = pHeartBeatRequestDto.ComputerUId, IpAddress = pHeartBeatRequestDto.IPAddress, DomainId = oComputerDomainData.Id, Name = pHeartBeatRequestDto.ComputerName, IPAddresses = pHeartBeatRequestDto.IPAddresses, OperatingSystem = pHeartBeatRequestDto.OperatingSystem, AgentVersion = pHeartBeatRequestDto.AgentVersion }, oComputerDomainData);
                    if (oHeartBeatMultiSessionResponseList == null)
                    {
                        Singleton<LogHelper>.Instance.Write("Multi Session Check kontrol edilirken hata meydana geldi.", 9011, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                        return new ResultItem(false, null, MessageConstants.HBSessionCheckException, HttpStatusCode.BadRequest, "-1");
                    }
                    computerHeartBeatResponse.HBMultiSessionList = oHeartBeatMultiSessionResponseList;
                }
                var oHBActionItemList = await ActionCheck(new ActionCheckRequestDto() { ComputerUId = pHeartBeatRequestDto.ComputerUId, UserItemList = pHeartBeatRequestDto.ActiveUserList });
                if (oHBActionItemList == null)
                {
                    Singleton<LogHelper>.Instance.Write("Multi Session Check kontrol edilirken hata meydana geldi.", 9012, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return new ResultItem(false, null, MessageConstants.HBActionDataException, HttpStatusCode.BadRequest, "-1");
                }
                computerHeartBeatResponse.AgentActionsList = oHBActionItemList;

                return new ResultItem(true, computerHeartBeatResponse, "", HttpStatusCode.OK, "");
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), 9014, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return new ResultItem(false, default, exc.Message, HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Works out, per active user, whether each session may stay logged on, and records denials
        /// and syslog events. Returns null on any lookup or write failure, and the caller treats
        /// that as a failed heartbeat.
        /// </summary>
        public async Task<List<HBMultiSessionResponseDto>> HBMultiSessionCheck(HeartBeatSessionCheckRequestDto pRequestDto, t_Domains pComputerDomains)
        {
            try
            {
                var licenseResult = await _licenseService.CheckLicenseAsync();
                var computerHeartBeatResponseList = new List<HBMultiSessionResponseDto>();
                IdResponseDto oUserIdData = new IdResponseDto();
                List<t_Domains> resCatcheDomainData = await _domainRepository.SetCacheDomain();

                foreach (var activeUser in pRequestDto.UserItemList)
                {
                    // A user domain can match on either FQDN or NetBIOS, since agents can report
                    // either form. A single unknown domain stops the whole check with null, and
                    // the heartbeat is then reported as failed.
                    var oUserDomain = resCatcheDomainData.FirstOrDefault(a => a.IsDeleted == 0 && (a.FQDN == activeUser.Domain || a.NetBIOS == activeUser.Domain));
                    if (oUserDomain == null)
                    {
                        Singleton<LogHelper>.Instance.Write("User ve Domian bilgisi temin edilemedi.", 9015, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                        return null;
                    }

                    var oUserData = await _usersRepository.Get(a => a.ObjectSid == activeUser.UserSID && a.IsDeleted == 0 && a.DomainId == oUserDomain.Id, new string[] { nameof(t_Users.Domain) });
                    // The stored SamAccountName is passed on when it is known; on a first logon
                    // only the SID is given. The returned item replaces the lookup result.
                    oUserData = await _domainsService.GetUserItemCache(new ADUserRequestDto() { SamAccountName = oUserData?.SamAccountName, UserSID = activeUser.UserSID }, oUserDomain);
                    if (oUserData == null)
                    {
                        Singleton<LogHelper>.Instance.Write("User ve Domian bilgisi temin edilemedi.", 9015, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                        return null;
                    }
                    oUserData.Domain = oUserDomain;

                    oUserIdData.UserId = oUserData.Id;
                    oUserIdData.UserDomainId = oUserDomain.Id;

                    // A user disabled in the directory is always allowed, gets no logon event and
                    // no MFA. This is decided before any policy is applied.
                    if (oUserData.IsADEnabled != null && oUserData.IsADEnabled == false)
                    {
                        computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = true, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() });
                        continue;
                    }

                    long oUserStatus = await _policiesMapsService.CurrentUserStatus(oUserData.Id);
                    var currentPolicyItem = await _policiesMapsService.UserPolicies(oUserData.Id);
                    var oPolicyStatusItem = currentPolicyItem != null && currentPolicyItem.Policy != null && currentPolicyItem.Policy.EnableValue ? currentPolicyItem.Policy : null;
                    var oMfaSettings = await _mfaMapsService.UserMfas(new MfaInfoDto() { UserId = oUserIdData.UserId, ComputerId = pRequestDto.ComputerId, DomainId = oUserIdData.UserDomainId, IsRemote = activeUser.IsRemote, LogonUniqueId = activeUser.LogonUniqueId });

                    // Matches an open session of this user on this computer by ComputerUId and
                    // SID, with no IsDeleted filter. A null result means no session row exists
                    // yet, which is why SendLogonEvent depends on it.
                    var oSessionAllActive = await _sessionsRepository.Get(b => b.SessionEnd == null && b.Computer.ComputerUId == pRequestDto.ComputerUId && b.User.ObjectSid == activeUser.UserSID, new string[] { nameof(t_Sessions.Computer), nameof(t_Sessions.User) });


                    // An explicit Unprotected status, from the user with no policy or from the
                    // policy's user or AD object, lets the logon through without any limit. It is
                    // checked before the limit logic.
                    if (currentPolicyItem == null && oUserStatus == (long)UserTypeEnum.Unprotected
                        || currentPolicyItem != null && ((currentPolicyItem.User != null && currentPolicyItem.User.UserTypeScopeId == (long)UserTypeEnum.Unprotected)
                        || (currentPolicyItem.ADObject != null && currentPolicyItem.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected)))
                    {
                        // MFA is always on when the option for this logon kind equals 2. Otherwise
                        // it applies only when IsOpenSessionEffect also holds.
                        computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = true, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = oSessionAllActive == null, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                        continue;
                    }
                    else if (oPolicyStatusItem == null)
                    {
                        if (oSessionAllActive == null)
                        {
                            computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = true, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                            continue;
                        }

                        oSessionAllActive.SessionEnd = DateTime.UtcNow;
                        oSessionAllActive.ModifiedAt = DateTime.UtcNow;
                        oSessionAllActive.ModifiedBy = Guid.NewGuid();
                        var oDomainControllerData = (t_DomainControllers)null;
                        if (activeUser.LastDcItem != null)
                        {
                            // A non-GUID domain controller id is treated as a cached logon and
                            // mapped to the fixed CacheLogonGuid record.
                            var oDcGuid = activeUser.LastDcItem.ObjectGuid.IsValidGuid(true) ? activeUser.LastDcItem.ObjectGuid : ApplicationConstants.CacheLogonGuid;
                            oDomainControllerData = await _domainControllersRepository.Get(a => a.ObjectGuid == oDcGuid, null);

                            // An unknown domain controller is added on first sight. The reported
                            // ObjectGuid is also stored as CreatedBy.
                            if (oDomainControllerData == null)
                            {
                                oDomainControllerData = await _domainControllersRepository.Add(new t_DomainControllers()
                                {
                                    ObjectGuid = oDcGuid,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = activeUser.LastDcItem.ObjectGuid,
                                    IsDeleted = 0,
                                    Name = activeUser.LastDcItem.Name
                                });
                            }
                        }

                        var oEventDateTime = DateTime.UtcNow;
                        var oEventTypeScopeId = oSessionAllActive.IsRemote ? (long)UserActivityEnum.RemoteLogoff : (long)UserActivityEnum.InteractiveLogoff;
                        var oEvent = new t_Events
                        {
                            ActivityTypeScopeId = oEventTypeScopeId,
                            IPAddress = pRequestDto.IpAddress,
                            CreatedAt = oEventDateTime,
                            CreatedBy = Guid.NewGuid(),
                            IsDeleted = 0,
                            IsRemote = oSessionAllActive.IsRemote,
                            SessionId = oSessionAllActive.Id,
                            DomainControllerId = oDomainControllerData?.Id,
                            EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new string[] { oSessionAllActive.SessionGUID.ToString().ToLowerEng(), oEventTypeScopeId.ToString(), oSessionAllActive.Computer.ObjectGUID.ToString().ToLower(), oSessionAllActive.User.ObjectGUID.ToString().ToLower(), oEventDateTime.ToString("yyyyMMddHHmmss") }, "»")
                        };
                        // The session is updated before the event is added. If the update fails,
                        // the event row has already been written when this returns null.
                        oSessionAllActive = await _sessionsRepository.Update(oSessionAllActive);
                        oEvent = await _eventsRepository.Add(oEvent);
                        if (oSessionAllActive == null)
                        {
                            Singleton<LogHelper>.Instance.Write("Oturum bilgisi kapatılamadı.", 9016, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                            return null;
                        }

                        if (oEvent == null)
                        {
                            Singleton<LogHelper>.Instance.Write("Oturum bilgisi kapatılırken event bilgisi eklenemedi.", 9017, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                            return null;
                        }

                        continue;
                    }

                    // Limit for this logon kind: the policy's remote or interactive limit when
                    // that side is enabled, otherwise Int16.MaxValue so the count never blocks.
                    // Convert.ToInt16 throws on a stored limit above 32767, and the outer catch
                    // then makes the whole check return null.
                    short oRequestLimit = activeUser.IsRemote && oPolicyStatusItem.RemoteLimitEnabled ? Convert.ToInt16(oPolicyStatusItem.RemoteLimit) : !activeUser.IsRemote && oPolicyStatusItem.InteractiveLimitEnabled ? Convert.ToInt16(oPolicyStatusItem.InteractiveLimit) : Int16.MaxValue;

                    // Counts only the user's online, open, undeleted sessions on undeleted
                    // computers and undeleted user rows. Sessions already carrying a live
                    // MaximumOpenSessionReached denial are left out, so a blocked session does not
                    // take up one of the allowed slots.
                    var oSessionList = await _sessionsRepository.GetList(a => !a.IsOffline && a.UserId == oUserData.Id && a.SessionEnd == null && a.IsDeleted == 0 && a.Computer.IsDeleted == 0 && a.User.IsDeleted == 0 && !a.Events.Any(b => b.ActivityDeniedLogs.Count > 0 && b.ActivityDeniedLogs.Any(c => c.ActivityTypeScopeId == (long)AccessDeniedEnum.MaximumOpenSessionReached && c.IsDeleted == 0)), new[] { nameof(t_Sessions.Computer), nameof(t_Sessions.Events) + "." + nameof(t_Events.ActivityDeniedLogs), nameof(t_Sessions.User) });

                    // A limit of zero means no logon of this kind is allowed. With a valid license
                    // the session is refused; without one it is allowed, and no MFA is asked for
                    // either way.
                    if (oRequestLimit == 0)
                    {
                        if (licenseResult.IsLicenseValid)
                        {
                            computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = false, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = true, MfaSettings = new MfaSettingsResponseDto() { Authenticator = false, MfaEnabled = false, Sms = false } });

                            // One denial row per LogonUniqueId. The agent reports the same logon
                            // on every heartbeat, so without this check a new denial and syslog
                            // line would be written each cycle.
                            var oExistingDeniedLog = await _activityDeniedLogsRepository.Get(a => a.IsDeleted == 0 && a.LogonUniqueId == activeUser.LogonUniqueId, null);
                            if (oExistingDeniedLog != null)
                            {
                                continue;
                            }

                            var lastEventId = (long?)null;
                            if (oSessionList != null && oSessionList.Count > 0)
                            {
                                // Ties the denial to the newest event of the open session with the
                                // same Windows session id. EventId stays null when no such session
                                // or event exists.
                                var oLastEvent = oSessionList.FirstOrDefault(a => a.WinSessionId == activeUser.SessionId)?.Events.OrderByDescending(a => a.CreatedAt).FirstOrDefault();
                                if (oLastEvent != null)
                                {
                                    lastEventId = oLastEvent.Id;
                                }
                            }

                            await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                            {
                                ActivityTypeScopeId = (long)AccessDeniedEnum.MaximumOpenSessionReached,
                                ComputerId = pRequestDto.ComputerId,
                                IsDeleted = 0,
                                CreatedBy = Guid.NewGuid(),
                                CreatedAt = DateTime.UtcNow,
                                UserId = oUserIdData.UserId,
                                EventId = lastEventId,
                                LogonUniqueId = activeUser.LogonUniqueId,
                                IsRemote = activeUser.IsRemote,
                                IPAddress = pRequestDto.IpAddress
                            });

                            await _logService.AddSyslog(SysEventLogChildEnum.LogMultilogonOperations, new SendSyslogMessageDto() { ScopeId = ((long)AccessDeniedEnum.MaximumOpenSessionReached).ToString("D"), IpAddress = pRequestDto.IpAddress, ComputerName = pComputerDomains.NetBIOS + "/" + pRequestDto.Name, LogonType = activeUser.IsRemote ? "Remote" : "Interactive", SamAccountName = activeUser.Domain + "/" + activeUser.UserName }, "CS-560");
                            continue;
                        }

                        computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = true, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = false, MfaEnabled = false, Sms = false } });
                        continue;
                    }

                    if (oSessionList?.FirstOrDefault() == null)
                    {
                        computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = true, ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = true, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                        continue;
                    }

                    var oDeniedLog = await _activityDeniedLogsRepository.Get(a => a.LogonUniqueId == activeUser.LogonUniqueId && a.IsDeleted == 0, null);
                    // A logon not yet known as a session and not yet denied is ranked by start
                    // time against the open sessions of the same kind, remote or interactive, as
                    // oRequestLimit is that kind's limit. It is allowed only if it falls within the
                    // first oRequestLimit. Example: limit 2, open sessions started 09:00 and
                    // 09:05, new logon at 09:10 gives Take(2) = {09:00, 09:05}, so the new logon
                    // is refused.
                    if (!oSessionList.Any(a => a.LogonUniqueId == activeUser.LogonUniqueId) && oDeniedLog == null)
                    {
                        var oLogonTimes = new Dictionary<DateTime, string>();
                        foreach (var session in oSessionList.Where(a => a.IsRemote == activeUser.IsRemote))
                        {
                            // Dictionary.Add throws on a duplicate key, so two sessions with the
                            // same SessionStart (or the new LogonTime matching one) end in the
                            // outer catch. The check then returns null.
                            oLogonTimes.Add(session.SessionStart, session.LogonUniqueId);
                        }
                        oLogonTimes.Add(activeUser.LogonTime, activeUser.LogonUniqueId);
                        // Take with a limit of Int16.MaxValue keeps every entry, which allows the
                        // logon whenever no limit is enabled.
                        var oAllowedLogons = oLogonTimes.OrderBy(a => a.Key).Take(oRequestLimit).ToList();

                        computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = activeUser.SessionId, IsLogonAllowed = oAllowedLogons.Any(b => b.Value == activeUser.LogonUniqueId), ComputerUId = pRequestDto.ComputerUId, SendLogonEvent = true, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                        continue;
                    }

                    var oComputerData = await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.Computer.Id == pRequestDto.ComputerId && a.Computer.IsDeleted == 0, new string[] { nameof(t_ADObjectMaps.Computer) });
                    // Applies only when the computer has directory maps and the policy has
                    // computer rules. The computer-rule path is used when no rule on the computer
                    // itself or on one of its mapped AD objects enables the limit for this logon
                    // kind.
                    if (oComputerData.Count > 0 && oPolicyStatusItem.PolicyComputerMaps.Count > 0)
                    {
                        if (!(oPolicyStatusItem.PolicyComputerMaps.Where(a => a.Computer != null).Any(a => a.ComputerId == oComputerData.FirstOrDefault().Computer.Id && (activeUser.IsRemote && a.RemoteLimitEnabled || !activeUser.IsRemote && a.InteractiveLimitEnabled)) || oPolicyStatusItem.PolicyComputerMaps.Where(a => a.ADObject != null).Any(a => oComputerData.Any(c => c.ADObjectId == a.ADObjectId) && (activeUser.IsRemote && a.RemoteLimitEnabled || !activeUser.IsRemote && a.InteractiveLimitEnabled))))
                        {
                            // Takes the user's open session on this computer. If none is in
                            // oSessionList, oSession is null, and the lines below throw into the
                            // outer catch.
                            var oSession = oSessionList.FirstOrDefault(a => a.UserId == oUserData.Id && a.ComputerId == oComputerData.FirstOrDefault().Computer.Id && a.SessionEnd == null);
                            if (licenseResult.IsLicenseValid)
                            {
                                computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = oSession.WinSessionId, IsLogonAllowed = false, ComputerUId = oComputerData.FirstOrDefault().Computer.ComputerUId, SessionId = oSession.Id, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = false, MfaEnabled = false, Sms = false } });

                                // An existing UserInOtherSessionsOpen denial on the session's
                                // events means it was already recorded, so no second row or syslog
                                // line is written. Unlike the zero-limit check, this one does not
                                // filter on IsDeleted.
                                if (oSessionList.FirstOrDefault(a => a.Id == oSession.Id).Events.Any(b => b.ActivityDeniedLogs.Count > 0 && b.ActivityDeniedLogs.Any(c => c.ActivityTypeScopeId == (long)AccessDeniedEnum.UserInOtherSessionsOpen)))
                                {
                                    continue;
                                }
                                await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                                {
                                    ActivityTypeScopeId = (long)AccessDeniedEnum.UserInOtherSessionsOpen,
                                    ComputerId = oSessionList.FirstOrDefault(a => a.WinSessionId == oSession.WinSessionId).ComputerId,
                                    IsDeleted = 0,
                                    CreatedBy = Guid.NewGuid(),
                                    CreatedAt = DateTime.UtcNow,
                                    UserId = oSessionList.FirstOrDefault(a => a.WinSessionId == oSession.WinSessionId).UserId,
                                    EventId = oSessionList.FirstOrDefault(a => a.WinSessionId == oSession.WinSessionId).Events.OrderByDescending(a => a.CreatedAt).FirstOrDefault().Id,
                                    LogonUniqueId = activeUser.LogonUniqueId,
                                    IsRemote = activeUser.IsRemote,
                                    IPAddress = pRequestDto.IpAddress
                                });

                                await _logService.AddSyslog(SysEventLogChildEnum.LogComputerRestrictionOperations, new SendSyslogMessageDto() { ScopeId = ((long)AccessDeniedEnum.UserInOtherSessionsOpen).ToString("D"), IpAddress = pRequestDto.IpAddress, ComputerName = pComputerDomains.NetBIOS + "/" + pRequestDto.Name, LogonType = activeUser.IsRemote ? "Remote" : "Interactive", SamAccountName = activeUser.Domain + "/" + activeUser.UserName }, "CS-705");
                                continue;
                            }

                            computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = oSession.WinSessionId, IsLogonAllowed = true, ComputerUId = oComputerData.FirstOrDefault().Computer.ComputerUId, SessionId = oSession.Id, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = false, MfaEnabled = false, Sms = false } });
                            continue;
                        }
                    }

                    // Ranks the open sessions of the same kind, remote or interactive, by start
                    // time. The first oRequestLimit stay allowed and the later ones are refused.
                    // Without a valid license every session is allowed.
                    var oCounter = 0;
                    foreach (var session in oSessionList.Where(a => a.IsRemote == activeUser.IsRemote).OrderBy(a => a.SessionStart))
                    {
                        oCounter++;

                        if (licenseResult.IsLicenseValid)
                        {
                            computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = session.WinSessionId, IsLogonAllowed = oRequestLimit != 0 && oCounter <= oRequestLimit, ComputerUId = session.Computer.ComputerUId, SessionId = session.Id, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                        }
                        else
                        {
                            computerHeartBeatResponseList.Add(new HBMultiSessionResponseDto() { UserSID = activeUser.UserSID, WinSessionId = session.WinSessionId, IsLogonAllowed = true, ComputerUId = session.Computer.ComputerUId, SessionId = session.Id, SendLogonEvent = false, MfaSettings = new MfaSettingsResponseDto() { Authenticator = oMfaSettings.Authenticator, MfaEnabled = activeUser.IsRemote && oMfaSettings.RemoteOption == 2 || !activeUser.IsRemote && oMfaSettings.InteractiveOption == 2 ? oMfaSettings.MfaEnabled : oMfaSettings.MfaEnabled && oMfaSettings.IsOpenSessionEffect, Sms = oMfaSettings.Sms } });
                        }
                    }

                    // The first refused entry on the requesting computer for this user gets a
                    // MaximumOpenSessionReached denial. It matches on ObjectSid, so it can also
                    // pick an entry added for this user by an earlier branch of this heartbeat.
                    var currentSession = computerHeartBeatResponseList.Where(a => !a.IsLogonAllowed && a.ComputerUId == pRequestDto.ComputerUId && a.UserSID == oUserData.ObjectSid).FirstOrDefault();

                    if (currentSession != null)
                    {
                        // Skips users whose session already has this denial. Like the query above,
                        // this keeps the check from adding a denial on every heartbeat.
                        if (oSessionList.FirstOrDefault(a => a.Id == currentSession.SessionId).Events.Any(b => b.ActivityDeniedLogs.Count > 0 && b.ActivityDeniedLogs.Any(c => c.ActivityTypeScopeId == (long)AccessDeniedEnum.MaximumOpenSessionReached)))
                        {
                            continue;
                        }

                        await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                        {
                            ActivityTypeScopeId = (long)AccessDeniedEnum.MaximumOpenSessionReached,
                            ComputerId = oSessionList.FirstOrDefault(a => a.WinSessionId == currentSession.WinSessionId && a.Computer.ComputerUId == currentSession.ComputerUId).ComputerId,
                            IsDeleted = 0,
                            CreatedBy = Guid.NewGuid(),
                            CreatedAt = DateTime.UtcNow,
                            UserId = oSessionList.FirstOrDefault(a => a.WinSessionId == currentSession.WinSessionId && a.Computer.ComputerUId == currentSession.ComputerUId).UserId,
                            EventId = oSessionList.FirstOrDefault(a => a.WinSessionId == currentSession.WinSessionId && a.Computer.ComputerUId == currentSession.ComputerUId).Events.OrderByDescending(a => a.CreatedAt).FirstOrDefault().Id,
                            LogonUniqueId = activeUser.LogonUniqueId,
                            IsRemote = activeUser.IsRemote,
                            IPAddress = pRequestDto.IpAddress
                        });

                        await _logService.AddSyslog(SysEventLogChildEnum.LogMultilogonOperations, new SendSyslogMessageDto() { ScopeId = ((long)AccessDeniedEnum.MaximumOpenSessionReached).ToString("D"), IpAddress = pRequestDto.IpAddress, ComputerName = pComputerDomains.NetBIOS + "/" + pRequestDto.Name, LogonType = activeUser.IsRemote ? "Remote" : "Interactive", SamAccountName = activeUser.Domain + "/" + activeUser.UserName }, "CS-806");
                    }

                    if (licenseResult.IsLicenseValid)
                    {
                        // IP rules are checked only for this user's logon (its Windows session)
                        // while it is still allowed on the requesting computer. The logon stays
                        // allowed only if one of the agent's addresses matches a rule that enables
                        // the limit for this logon kind.
                        var computerHeartBeatResponse = computerHeartBeatResponseList.Where(a => a.IsLogonAllowed && pRequestDto.ComputerUId == a.ComputerUId && a.UserSID == activeUser.UserSID && a.WinSessionId == activeUser.SessionId).FirstOrDefault();
                        if (computerHeartBeatResponse != null && oPolicyStatusItem.IPPolicies != null && oPolicyStatusItem.IPPolicies.Count > 0)
                        {
                            var whoCantMultipleLogon = computerHeartBeatResponse.IsLogonAllowed;

                            foreach (var ipRange in oPolicyStatusItem.IPPolicies)
                            {
                                // An IPv4 rule compares the address exactly against IPRangeStart.
                                // IPRangeEnd and the subnet are not used in this branch.
                                if (ipRange.IPTypeScopeId == (long)IPAddressTypeEnum.IPv4)
                                {
                                    whoCantMultipleLogon = computerHeartBeatResponse.IsLogonAllowed && pRequestDto.IPAddresses.Any(a => a == ipRange.IPRangeStart) && (activeUser.IsRemote && ipRange.RemoteLimitEnabled || !activeUser.IsRemote && ipRange.InteractiveLimitEnabled);
                                    if (whoCantMultipleLogon == true)
                                    {
                                        break;
                                    }
                                }
                                else if (ipRange.IPTypeScopeId == (long)IPAddressTypeEnum.IPv6)
                                {
                                    // An IPv6 rule tests each address against the start and end
                                    // range.
                                    foreach (string IPAddress in pRequestDto.IPAddresses)
                                    {
                                        whoCantMultipleLogon = computerHeartBeatResponse.IsLogonAllowed && IPAddress.IsInRange(ipRange.IPRangeStart, ipRange.IPRangeEnd) && (activeUser.IsRemote && ipRange.RemoteLimitEnabled || !activeUser.IsRemote && ipRange.InteractiveLimitEnabled);
                                        if (whoCantMultipleLogon == true)
                                        {
                                            break;
                                        }
                                    }
                                    if (whoCantMultipleLogon == true)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    foreach (string IPAddress in pRequestDto.IPAddresses)
                                    {
                                        whoCantMultipleLogon = computerHeartBeatResponse.IsLogonAllowed && IPAddress.IsInRange($"{ipRange.IPRangeStart}/{ipRange.IPSubnetRange}") && (activeUser.IsRemote && ipRange.RemoteLimitEnabled || !activeUser.IsRemote && ipRange.InteractiveLimitEnabled);
                                        if (whoCantMultipleLogon == true)
                                        {
                                            break;
                                        }
                                    }
                                    if (whoCantMultipleLogon == true)
                                    {
                                        break;
                                    }
                                }
                            }
                            // No rule matched, so the allowed entry is turned into a refusal. The
                            // result is written to the entry in the list, which changes what goes
                            // back to the agent.
                            if (!whoCantMultipleLogon)
                            {
                                computerHeartBeatResponse.IsLogonAllowed = whoCantMultipleLogon;
                                var lastEventId = (long?)null;
                                if (computerHeartBeatResponse.SessionId != null)
                                {
                                    var getEventItem = await _eventsRepository.GetSessionLastEvent(computerHeartBeatResponse.SessionId.GetValueOrDefault());
                                    lastEventId = ((t_Events)getEventItem.Data)?.Id ?? null;
                                }

                                // One IP denial per LogonUniqueId. This lookup, unlike the others,
                                // does not filter on IsDeleted.
                                var checkActivityDenry = await _activityDeniedLogsRepository.Get(a => a.ActivityTypeScopeId == (long)AccessDeniedEnum.InteractiveSessionIPIncorrect && a.LogonUniqueId == activeUser.LogonUniqueId, null);
                                if (checkActivityDenry == null)
                                {
                                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                                    {
                                        ActivityTypeScopeId = (long)AccessDeniedEnum.InteractiveSessionIPIncorrect,
                                        ComputerId = pRequestDto.ComputerId,
                                        IsDeleted = 0,
                                        CreatedBy = Guid.NewGuid(),
                                        CreatedAt = DateTime.UtcNow,
                                        UserId = oUserIdData.UserId,
                                        EventId = lastEventId,
                                        LogonUniqueId = activeUser.LogonUniqueId,
                                        IsRemote = activeUser.IsRemote,
                                        IPAddress = pRequestDto.IpAddress
                                    });

                                    await _logService.AddSyslog(SysEventLogChildEnum.LogIPRestrictionOperations, new SendSyslogMessageDto() { ScopeId = ((long)AccessDeniedEnum.InteractiveSessionIPIncorrect).ToString("D"), IpAddress = pRequestDto.IpAddress, ComputerName = pComputerDomains.NetBIOS + "/" + pRequestDto.Name, LogonType = activeUser.IsRemote ? "Remote" : "Interactive", SamAccountName = activeUser.Domain + "/" + activeUser.UserName }, "CS-885");
                                }
                            }
                        }
                    }
                }

                return await Task.FromResult<List<HBMultiSessionResponseDto>>(computerHeartBeatResponseList);
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), 9018, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return null;
            }
        }

        /// <summary>
        /// Hands out pending actions. A computer-wide action in Waiting state takes precedence, and
        /// then session actions are not looked at. Each action handed out is moved to Sent so that
        /// it is not sent twice.
        /// </summary>
        private async Task<List<AgentActionsResponseDto>> ActionCheck(ActionCheckRequestDto pRequestDto)
        {
            try
            {
                var oActionItemList = new List<AgentActionsResponseDto>();
                var oTransactionOwner = string.Empty;
                var oComputerActionData = await _actionsRepository.Get(a => a.IsDeleted == 0 && a.Computer.ComputerUId == pRequestDto.ComputerUId && a.SessionId == null && a.ActionStatusScopeId == (long)ActionStatusEnum.Waiting, new string[] { nameof(t_Actions.Computer) });

                if (oComputerActionData != null)
                {
                    var oUser = await _usersRepository.Get(a => a.ObjectGUID == oComputerActionData.CreatedBy, null);
                    if (oUser != null)
                    {
                        oTransactionOwner = oUser.DisplayName;
                    }
                    // A message action (5004) is sent once per logged-on user with its message. Other
                    // computer actions are sent as a single entry with no message.
                    if (oComputerActionData.ActionTypeScopeId == (long)ActionTypeScope.Message)
                    {
                        foreach (var user in pRequestDto.UserItemList)
                        {
                            oActionItemList.Add(new AgentActionsResponseDto()
                            {
                                ActionId = oComputerActionData.Id,
                                ActionTypeScopeId = oComputerActionData.ActionTypeScopeId,
                                Message = oComputerActionData.Message,
                                WinSessionId = user.SessionId,
                                TransactionOwner = oTransactionOwner
                            });
                        }
                    }
                    else
                    {
                        oActionItemList.Add(
                            new AgentActionsResponseDto()
                            {
                                ActionId = oComputerActionData.Id,
                                ActionTypeScopeId = oComputerActionData.ActionTypeScopeId,
                                Message = string.Empty,
                                TransactionOwner = oTransactionOwner
                            });
                    }

                    oComputerActionData.ActionStatusScopeId = (long)ActionStatusEnum.Sent;
                    oComputerActionData.ModifiedAt = DateTime.UtcNow;
                    oComputerActionData.ModifiedBy = Guid.NewGuid();

                    if (await _actionsRepository.Update(oComputerActionData) == null)
                    {
                        Singleton<LogHelper>.Instance.Write("Action bilgisi güncellenemedi.", 9019, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                        return null;
                    }

                }
                else
                {
                    var includedAction = new string[] { nameof(t_Actions.Session) + "." + nameof(t_Sessions.User), nameof(t_Actions.Session) + "." + nameof(t_Sessions.Computer) };
                    foreach (var user in pRequestDto.UserItemList)
                    {
                        // A session action must match the user's SID, the Windows session id and
                        // an open session on this computer. Only actions still in Waiting state
                        // are taken, so one already sent is not sent again.
                        var oSessionActionData = await _actionsRepository.Get(a => a.IsDeleted == 0 && a.ComputerId == null && a.Session.Computer.ComputerUId == pRequestDto.ComputerUId && a.Session.User.ObjectSid == user.UserSID && a.Session.SessionEnd == null && a.Session.WinSessionId == user.SessionId && a.ActionStatusScopeId == (long)ActionStatusEnum.Waiting, includedAction);

                        if (oSessionActionData != null)
                        {
                            var oUser = await _usersRepository.Get(a => a.ObjectGUID == oSessionActionData.CreatedBy, null);
                            if (oUser != null)
                            {
                                // oTransactionOwner is shared across the loop, so an action whose
                                // creator is not found keeps the previous owner's name.
                                oTransactionOwner = oUser.DisplayName;
                            }
                            oActionItemList.Add(new AgentActionsResponseDto()
                            {
                                ActionId = oSessionActionData.Id,
                                ActionTypeScopeId = oSessionActionData.ActionTypeScopeId,
                                SessionGUID = oSessionActionData.Session.SessionGUID,
                                UserSID = oSessionActionData.Session.User.ObjectSid,
                                WinSessionId = oSessionActionData.Session.WinSessionId,
                                Message = oSessionActionData.ActionTypeScopeId == (long)ActionTypeScope.Message ? oSessionActionData.Message : string.Empty,
                                TransactionOwner = oTransactionOwner
                            });
                            oSessionActionData.ActionStatusScopeId = (long)ActionStatusEnum.Sent;
                            oSessionActionData.ModifiedAt = DateTime.UtcNow;
                            oSessionActionData.ModifiedBy = Guid.NewGuid();

                            if (await _actionsRepository.Update(oSessionActionData) == null)
                            {
                                Singleton<LogHelper>.Instance.Write("Oturum bilgisine atanan action bilgisi güncellenemedi.", 9020, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                                return null;
                            }
                        }
                    }
                }

                return await Task.FromResult<List<AgentActionsResponseDto>>(oActionItemList);
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), 9021, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return null;
            }
        }

        public async Task<ResultItem> GetTotalAgentsInfo()
        {
            return await _computersRepository.GetTotalAgentsInfo();
        }

        public async Task<ResultItem> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem)
        {
            return await _computersRepository.GetAgentDashboardPaginationData(pItem);
        }

        /// <summary>
        /// Marks the listed computers deleted. Ids that are unknown or already deleted are ignored.
        /// </summary>
        public async Task<ResultItem> SoftDeleteAgents(List<long> computerIdList)
        {
            try
            {
                var allComputerList = await _computersRepository.GetList(p => computerIdList.Contains(p.Id) && p.IsDeleted == 0, null);
                foreach (var computer in allComputerList)
                {
                    computer.IsDeleted = 1;
                }
                var dbComputerList = await _computersRepository.UpdateRange(allComputerList);
                return new ResultItem(dbComputerList != null, null, dbComputerList == null ? MessageConstants.DeletedFail : MessageConstants.DeletedSuccess, HttpStatusCode.OK, "");

            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), (int)ErrorLogEnumList.service_sessions_8026, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, default, "", HttpStatusCode.OK, ""));
            }
        }

        public async Task<ResultItem> GetComputerOpenSessions(long computerId)
        {
            try
            {
                var oSessions = await _sessionsRepository.GetList(p => p.ComputerId == computerId && p.SessionEnd == null && p.IsDeleted == 0, new string[] { nameof(t_Sessions.Events) + "." + nameof(t_Events.ActivityTypeScope), nameof(t_Sessions.User) + "." + nameof(t_Users.UsersTypeScope), nameof(t_Sessions.Domain) });
                if (!oSessions.Any())
                {
                    return new ResultItem(false, null, MessageConstants.OpenSessionNotfound, HttpStatusCode.OK, "");
                }

                var oCurrentDate = DateTime.UtcNow;
                var oList = new List<OpenSessionStatusDto>();
                foreach (var session in oSessions)
                {
                    oList.Add(new OpenSessionStatusDto
                    {
                        IsRemote = session.IsRemote,
                        UserName = session.User.SamAccountName,
                        UserType = session.User.UsersTypeScope.ScopeName,
                        SessionLastEvent = session.Events.OrderByDescending(p => p.CreatedAt).FirstOrDefault().ActivityTypeScope.ScopeName,
                        SessionTime = Convert.ToInt32((oCurrentDate - session.SessionStart).TotalMinutes),
                        SessionStart = session.SessionStart,
                        DomainFqdn = session.Domain.FQDN
                    });
                }

                return new ResultItem(true, oList, "", HttpStatusCode.OK, "");
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), (int)ErrorLogEnumList.service_sessions_8028, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, default, "", HttpStatusCode.OK, ""));
            }
        }

        public async Task<ResultItem> GetAgentDetail(long computerId)
        {
            try
            {
                var resComputers = await _computersRepository.Get(p => p.Id == computerId && p.IsDeleted == 0, null);

                if (resComputers == null)
                {
                    return await Task.FromResult(new ResultItem(true, null, MessageConstants.ComputerNotFound, HttpStatusCode.OK, ""));
                }

                var resAgentDetail = _mapper.Map<AgentInfoDto>(resComputers);

                return new ResultItem(true, resAgentDetail, "", HttpStatusCode.OK, "");
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), (int)ErrorLogEnumList.service_sessions_8028, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, default, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Re-reads directory data for computers not synced within the AdItemsSync window, default
        /// 30 seconds. All changes are then written in bulk at the end.
        /// </summary>
        public async Task<ResultItem> ComputerAdSync()
        {
            try
            {
                var resCatcheDomainData = await _domainRepository.SetCacheDomain();
                var resAgentSettings = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                int AdSyncDatetimeValueSecond = 30;

                if (resAgentSettings?.Data != null)
                {
                    t_SettingsDto oAgentSettingsData = (t_SettingsDto)resAgentSettings.Data;
                    var oAgentSettingResponseDto = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(oAgentSettingsData.JSON);
                    // The settings value replaces the default only when the settings JSON can be
                    // read.
                    AdSyncDatetimeValueSecond = (oAgentSettingResponseDto != null) ? oAgentSettingResponseDto.AdItemsSync : AdSyncDatetimeValueSecond;
                }

                var AdSyncDatetime = DateTime.UtcNow.AddSeconds(AdSyncDatetimeValueSecond * -1);
                var oConputerList = await _computersRepository.GetList(p => p.IsDeleted == 0 && p.LastADSyncTime < AdSyncDatetime, null);
                var computers = new List<t_Computers>();
                var addedADObjectMapsList = new List<t_ADObjectMaps>();
                var updatedADObjectMapsList = new List<t_ADObjectMaps>();
                foreach (var item in oConputerList)
                {
                    var computerDomain = resCatcheDomainData.FirstOrDefault(a => a.IsDeleted == 0 && a.Id == item.DomainId);
                    if (computerDomain != null)
                    {
                        var computerMapped = await Singleton<ADHelper>.Instance.CompleteComputerInformation(new ADComputerRequestDto() { AgentVersion = item.AgentVersion, ComputerName = item.Name, ComputerUId = item.ComputerUId, IPAddress = item.IpAddress, ObjectGuid = item.ObjectGUID.ToString(), OperatingSystem = item.OperatingSystem }, computerDomain, _mapper, false, item);
                        if (computerMapped != null)
                        {
                            // Each synced directory object takes the computer's domain, so the
                            // maps are bound to the correct domain.
                            computerMapped.FullList.ForEach(a =>
                            {
                                a.DomainId = computerDomain.Id;
                            });

                            var resADObjectSyncList = await _aDObjectsService.ADObjectSync(computerMapped.FullList);

                            computerMapped.Computer.IsDeleted = 0;
                            computerMapped.Computer.AgentVersion = item.AgentVersion;
                            computerMapped.Computer.OperatingSystem = item.OperatingSystem;
                            computers.Add(computerMapped.Computer);
                            var resADObjectMapsList = await _aDObjectMapsService.ADObjectMapUserForAdSync(resADObjectSyncList, pComputerId: item.Id);
                            addedADObjectMapsList.AddRange(resADObjectMapsList.Item1);
                            updatedADObjectMapsList.AddRange(resADObjectMapsList.Item2);
                        }
                    }
                }
                // Bulk writes run only after the loop, so a failure part way through saves nothing
                // from this run.
                if (computers.Count > 0)
                {
                    await _computersRepository.BulkUpdateAsync(computers);
                }

                if (addedADObjectMapsList.Count > 0)
                {
                    await _adObjectMapsRepository.BulkInsertAsync(addedADObjectMapsList);
                }

                if (updatedADObjectMapsList.Count > 0)
                {
                    await _adObjectMapsRepository.BulkUpdateAsync(updatedADObjectMapsList);
                }

                return new ResultItem(true, null, "", HttpStatusCode.OK, "");
            }
            catch (Exception exc)
            {
                Singleton<LogHelper>.Instance.Write(exc.ToString(), (int)ErrorLogEnumList.service_computers_8165, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }
    }
}

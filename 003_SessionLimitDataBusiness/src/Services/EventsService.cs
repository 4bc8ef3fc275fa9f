using AutoMapper;
using Newtonsoft.Json;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Reports;
using SessionLimit.Web.Common.Extensions;
using System.Reflection;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model;

namespace SessionLimit.Data.Business.Services
{
    public partial class EventsService : IEventsService
    {
        private readonly AutoMapper.IMapper _mapper;
        private readonly IEventsRepository _eventsRepository;
        private readonly ISessionsRepository _sessionRepository;
        private readonly IComputersRepository _computersRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly IActivityDeniedLogsRepository _activityDeniedLogsRepository;
        private readonly IPolicyUserMapsService _policiesMapsService;
        private readonly IActionsService _actionsService;
        private readonly ISessionService _sessionService;
        private readonly Interfaces.IDomainService _domainsService;
        private readonly IMfaValidationsService _mfaValidationsService;
        private readonly IDomainsRepository _domainsRepository;
        private readonly ISettingsService _settingsService;
        private readonly IDomainControllersRepository _domainControllersRepository;
        private readonly ILicenseService _licenseService;
        private readonly IMfaValidationsRepository _mfaValidationsRepository;
        private readonly IEventFaluresRepository _eventFailuresRepository;
        private LogService _logService;


        public EventsService(
            AutoMapper.IMapper mapper,
            IEventsRepository eventsRepository,
            ISessionsRepository sessionRepository,
            IComputersRepository computersRepository,
            IUsersRepository usersRepository,
            IActionsService actionsService,
            ISessionService sessionService,
            IActivityDeniedLogsRepository activityDeniedLogsRepository,
            IPolicyUserMapsService policiesMapsService,
            IDomainService domainsService,
            IMfaValidationsService mfaValidationsService,
            IDomainsRepository domainRepository,
            ISettingsService settingsService,
            IDomainControllersRepository domainControllersRepository,
            ILicenseService licenseService,
            IMfaValidationsRepository mfaValidationsRepository,
            IEventFaluresRepository eventFailuresRepository
            )
        {
            _mapper = mapper;
            _eventsRepository = eventsRepository;
            _sessionRepository = sessionRepository;
            _computersRepository = computersRepository;
            _usersRepository = usersRepository;
            _actionsService = actionsService;
            _sessionService = sessionService;
            _activityDeniedLogsRepository = activityDeniedLogsRepository;
            _policiesMapsService = policiesMapsService;
            _domainsService = domainsService;
            _mfaValidationsService = mfaValidationsService;
            _domainsRepository = domainRepository;
            _settingsService = settingsService;
            _domainControllersRepository = domainControllersRepository;
            _licenseService = licenseService;
            _mfaValidationsRepository = mfaValidationsRepository;
            _logService = new LogService(_settingsService);
            _eventFailuresRepository = eventFailuresRepository;
        }

        /// <summary>
        /// Handles one live agent event: stores it, opens, updates or rolls the user's session on
        /// this computer, and on logon-type events (1000, 2000, 3000, 3001) enforces MFA,
        /// membership expiry, remote-desktop and logon-hour rules. The first rule that fails
        /// disables the account, force-closes the user's sessions and returns at once, so later
        /// rules are not checked. Any exception is logged and turned into a SystemError result
        /// rather than thrown.
        /// </summary>
        public async Task<ResultItem> EventAdd(SessionPolicyDto pSessionPolicyDto)
        {
            try
            {
                t_Computers oComputerData = null;
                t_Users oUserData = null;
                var oNewSession = new t_Sessions();
                var oOldSession = new t_Sessions();
                List<t_Domains> lDomains;
                t_Domains domain = null;

                var pEvent = _mapper.Map<t_Events>(pSessionPolicyDto);
                // The event hash is built from session GUID, activity code, computer SID, user SID
                // and creation time to the second, joined with "»". Two events that share all five
                // in the same second get the same hash, so changing the time format or the field
                // order changes every hash produced from here on.
                pEvent.EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new[] { pSessionPolicyDto.SessionGUID.ToString().ToLowerEng(), pEvent.ActivityTypeScopeId.ToString(), pSessionPolicyDto.ComputerItem.COBJSid.ToString().ToLowerEng(), pSessionPolicyDto.UserInformation.UNIOSid.ToString().ToLowerEng(), pEvent.CreatedAt.ToString("yyyyMMddHHmmss") }, "»");

                // The domain found by FQDN/NetBIOS only seeds DomainControllerId. When the
                // computer record is found, the domain is replaced below by the computer's own
                // domain.
                var resultOfDomain = await _domainsRepository.GetByFQDNNetBIOS(pSessionPolicyDto.ComputerItem.DomainFQDN, pSessionPolicyDto.ComputerItem.DomainName);

                if (resultOfDomain.IsOk)
                {
                    domain = (t_Domains)resultOfDomain.Data;
                    pEvent.DomainControllerId = domain.DomainControllerId;
                }

                var oResultComputerData = await _computersRepository.GetByGUID(pSessionPolicyDto.ComputerItem.COBJSid.ToString());
                var oResultUserData = await _usersRepository.GetByGUID(pSessionPolicyDto.UserInformation.UNIOSid.ToString());

                if (oResultComputerData.IsOk)
                {
                    oComputerData = (t_Computers)oResultComputerData.Data;

                    // The computer's linked domain takes precedence. When it is missing, the
                    // domain is looked up by the computer's DomainId and written back to the
                    // computer, so later events skip this lookup.
                    domain = oComputerData.t_Domain;

                    if (domain == null)
                    {

                        lDomains = await _domainsRepository.GetDomainWitChild();

                        domain = lDomains.FirstOrDefault(x => x.Id == oComputerData.DomainId);

                        if (domain != null)
                        {
                            pEvent.DomainControllerId = domain.DomainControllerId;

                            oComputerData.t_Domain = domain;

                            await _computersRepository.Update(oComputerData);
                        }
                    }
                }

                if (oResultUserData.IsOk)
                {
                    oUserData = (t_Users)oResultUserData.Data;

                    // This runs only when the computer is known but still has no domain. In that
                    // case the user's domain is used, and DomainControllerId is set only when
                    // nothing earlier filled it.
                    if (oComputerData != null && oComputerData.t_Domain == null)
                    {
                        lDomains = await _domainsRepository.GetDomainWitChild();

                        domain = lDomains.FirstOrDefault(x => x.Id == oUserData.DomainId);

                        if (pEvent.DomainControllerId == null)
                        {

                            if (domain != null)
                            {
                                pEvent.DomainControllerId = domain.DomainControllerId;

                                oComputerData.t_Domain = domain;

                                await _computersRepository.Update(oComputerData);
                            }
                        }
                    }
                }

                // The event row is stored before any session or policy work, so it is kept even
                // when a rule below disables the account and returns early.
                await _eventsRepository.Add(pEvent);

                /// 1. Computer Check
                if (oResultComputerData.IsOk)
                {
                    var oResultComputerSession = await _sessionRepository.GetSessionByComputerReturnList(oComputerData.Id);

                    List<t_Sessions> qList = (List<t_Sessions>)oResultComputerSession.Data;

                    string ipAdress = pSessionPolicyDto.IpAddress;

                    // A new session is opened only when the user is known and has no session on
                    // this computer in the list. Otherwise the event updates the existing session.
                    if ((pSessionPolicyDto.UserInformation != null && oResultUserData.IsOk) && (qList.Count == 0 || !qList.Any(x => x.ComputerId == oComputerData.Id && x.UserId == oUserData.Id)))
                    {
                        if (pSessionPolicyDto.UserActivity == 1000 || pSessionPolicyDto.UserActivity == 2000 || (pSessionPolicyDto.UserActivity == 3000 || pSessionPolicyDto.UserActivity == 3001))
                        {
                            // The license check result is not read, so it does not stop the
                            // session from being created.
                            var resultLicense = _licenseService.CheckLicense(new LicenseCheckItem()
                            {
                                Action = new List<LicenseActionDto>
                        {
                            new LicenseActionDto
                            {
                                activation = LicenseActivationEnum.Tek,
                                RequestedModule = LicenseModuelsEnum.SessionLimit
                            }
                        }
                            });

                            // Sessions this user still has open on this computer are ended at the
                            // event time before the new one is added, so at most one stays open
                            // per user and computer.
                            await _sessionRepository.UpdateSessionEndForUser(pSessionPolicyDto.CreateDate, oUserData.Id, oComputerData.Id);

                            oNewSession = new t_Sessions()
                            {
                                UserId = oUserData.Id,
                                ComputerId = oComputerData.Id,
                                SessionGUID = pSessionPolicyDto.SessionGUID,
                                SessionStart = pSessionPolicyDto.CreateDate,
                                LastHeartbeatTime = pSessionPolicyDto.CreateDate,
                                CreatedBy = pSessionPolicyDto.CreatedByGuid,
                                ModifiedBy = pSessionPolicyDto.CreatedByGuid,
                                CreatedAt = pSessionPolicyDto.CreateDate,
                                ModifiedAt = pSessionPolicyDto.CreateDate,
                                SessionTime = 1
                            };

                            // The logon IP is recorded only for local logons. Remote sessions keep
                            // LogonComputerIp empty.
                            if (!pSessionPolicyDto.UserInformation.IsRemote)
                            {
                                oNewSession.LogonComputerIp = ipAdress;
                            }
                            await _sessionRepository.Add(oNewSession);

                        }
                    }
                    else
                    {
                        // This branch is also reached when the user is unknown (oUserData null).
                        // First() then throws, and the outer catch turns that into a SystemError
                        // result. It also throws when the list holds no session for this user.
                        if (pSessionPolicyDto.UserActivity == 3002 || pSessionPolicyDto.UserActivity == 2003 || pSessionPolicyDto.UserActivity == 1003 || pSessionPolicyDto.UserActivity == 3003)
                        {
                            var currentSession = qList.First(x => (x.ComputerId == oComputerData.Id && x.UserId == oUserData.Id));

                            // Codes 1003 and 2003 end the session. Codes 3002 and 3003 count as
                            // heartbeats that only advance LastHeartbeatTime.
                            if (pSessionPolicyDto.UserActivity == 1003 || pSessionPolicyDto.UserActivity == 2003)
                            {
                                currentSession.SessionEnd = pSessionPolicyDto.CreateDate;
                                currentSession.ModifiedBy = pSessionPolicyDto.CreatedByGuid;
                                currentSession.ModifiedAt = DateTime.UtcNow;
                                // SessionTime is in whole seconds from the agent's logon time,
                                // converted to UTC, up to the event time. For example, a logon at
                                // 08:00:00 UTC and an event at 08:30:15 gives 1815.
                                currentSession.SessionTime = (int)(pSessionPolicyDto.CreateDate - pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
                            }
                            else
                            {
                                if (pSessionPolicyDto.UserInformation != null && oResultUserData.IsOk)
                                {
                                    currentSession.LastHeartbeatTime = pSessionPolicyDto.CreateDate;
                                    currentSession.ModifiedBy = pSessionPolicyDto.CreatedByGuid;
                                    currentSession.ModifiedAt = DateTime.UtcNow;
                                    currentSession.SessionTime = (int)(pSessionPolicyDto.CreateDate - pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
                                }
                            }

                            if (!pSessionPolicyDto.UserInformation.IsRemote)
                            {
                                currentSession.LogonComputerIp = ipAdress;
                            }

                            await _sessionRepository.Update(currentSession);
                        }



                        // Code 3002 also refreshes idle and lock state. This needs a resolved
                        // domain, because the check interval and screen-lock limits come from it.
                        if (pSessionPolicyDto.UserActivity == 3002)
                        {
                            if (domain != null)
                            {
                                IdleTimeCalculationHelper idleMachineData;
                                ScreenLockRemainingTimeCalculationHelper screenLockRemainingTimeCalculationHelper;

                                var currentSession = qList.First(x => (x.ComputerId == oComputerData.Id && x.UserId == oUserData.Id));

                                if (pSessionPolicyDto.UserInformation != null && oResultUserData.IsOk)
                                {
                                    int lastActivityTime;
                                    int currentTimeInSeconds;
                                    // When the event's timestamp is ahead of the server clock, the
                                    // server clock bounds the activity time, so a skewed agent
                                    // clock cannot push idle values into the future.
                                    if (DateTime.UtcNow < pSessionPolicyDto.CreateDate)
                                    {
                                        lastActivityTime = Convert.ToInt32((DateTime.UtcNow - pSessionPolicyDto.UserInformation.LogonTime).TotalMilliseconds) / 1000;

                                        currentTimeInSeconds = (int)((pSessionPolicyDto.CreateDate - pSessionPolicyDto.UserInformation.LogonTime).TotalMilliseconds / 1000);
                                    }
                                    else
                                    {
                                        lastActivityTime = (int)(pSessionPolicyDto.UserActivityLastInteractionTime - pSessionPolicyDto.UserInformation.LogonTime).TotalSeconds;
                                        currentTimeInSeconds = (int)(pSessionPolicyDto.CurrentTime - pSessionPolicyDto.UserInformation.LogonTime).TotalSeconds;
                                    }

                                    // Idle time is measured in seconds since logon. The domain's
                                    // status-check interval, in minutes, is passed into the
                                    // calculation.
                                    idleMachineData = GetMachineIdleTime(new IdleTimeCalculationHelper(domain.UserSessionStatusCheckInterval, 0), lastActivityTime, currentTimeInSeconds);

                                    // The idle seconds are rounded up before the lock state is
                                    // derived. For example, 59.2 becomes 60. Remote sessions use
                                    // the remote lock limit and local ones the closed limit.
                                    screenLockRemainingTimeCalculationHelper = GetMachineScreenLockTime(new ScreenLockRemainingTimeCalculationHelper(domain.AutomaticScreenLockTimeWhenClosed, domain.AutomaticScreenLockTimeWhenRemote, 0), (int)Math.Ceiling(idleMachineData.IdleTime), pSessionPolicyDto.UserInformation.IsRemote ? ActiveStatusEnum.REMOTE : ActiveStatusEnum.ACTIVE);

                                    // Once a full check interval has passed since the last
                                    // heartbeat, the current session row is closed and a new one
                                    // is started. For example, with a 5-minute interval and a last
                                    // heartbeat at 10:00, any heartbeat at 10:05 or later rolls
                                    // the session.
                                    if (currentSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval) <= DateTime.UtcNow)
                                    {
                                        oOldSession = qList.First(x => x.ComputerId == oComputerData.Id && x.UserId == oUserData.Id);

                                        oOldSession.ModifiedBy = Guid.NewGuid();
                                        oOldSession.ModifiedAt = DateTime.UtcNow;
                                        // SessionEnd is set to DateTime's default value (year 1),
                                        // not the current time.
                                        oOldSession.SessionEnd = new DateTime();
                                        oOldSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                        oOldSession.IdleTime = idleMachineData.IdleTime;

                                        oOldSession.SessionTime = (int)(DateTime.UtcNow - pSessionPolicyDto.UserInformation.LogonTime).TotalSeconds;

                                        oNewSession = new t_Sessions()
                                        {
                                            UserId = oUserData.Id,
                                            ComputerId = oComputerData.Id,
                                            SessionGUID = Guid.NewGuid(),
                                            SessionStart = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            LastHeartbeatTime = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            CreatedBy = Guid.NewGuid(),
                                            ModifiedBy = Guid.NewGuid(),
                                            CreatedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            ModifiedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            SessionTime = 0,
                                            SessionComputerStatusId = (byte)(oOldSession.SessionComputerStatusId == 0 ? 1 : oOldSession.SessionComputerStatusId)
                                        };

                                        // The old row must be updated before the new one is added,
                                        // so the old row is no longer treated as the current
                                        // session when the new one appears.
                                        await _sessionRepository.Update(oOldSession);
                                        await _sessionRepository.Add(oNewSession);
                                    }
                                    else
                                    {
                                        currentSession.ModifiedBy = pSessionPolicyDto.CreatedByGuid;
                                        currentSession.ModifiedAt = DateTime.UtcNow;
                                        currentSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                        currentSession.IdleTime = idleMachineData.IdleTime;

                                        currentSession.SessionTime = (int)(DateTime.UtcNow - pSessionPolicyDto.UserInformation.LogonTime).TotalSeconds;


                                        await _sessionRepository.Update(currentSession);
                                    }
                                }
                                else
                                {
                                    // When user information is missing, idle time is instead built
                                    // up from the stored session. The previous IdleTime is added
                                    // to the seconds since the last heartbeat. For example, a
                                    // stored 120 plus 45 s since the heartbeat gives 165.
                                    int lastActivityTime;

                                    int currentTimeInSeconds;

                                    var lastActivityDiff = (int)Math.Ceiling((DateTime.UtcNow - currentSession.LastHeartbeatTime).TotalSeconds);
                                    if (DateTime.UtcNow < pSessionPolicyDto.CreateDate)
                                    {
                                        lastActivityTime = (int)((DateTime.UtcNow - currentSession.LastHeartbeatTime).TotalMilliseconds / 1000);

                                        currentTimeInSeconds = (int)((pSessionPolicyDto.CreateDate - currentSession.LastHeartbeatTime).TotalMilliseconds / 1000);
                                    }
                                    else
                                    {
                                        lastActivityTime = (currentSession.IdleTime.HasValue ? (int)currentSession.IdleTime : 0) + lastActivityDiff;
                                        currentTimeInSeconds = (int)Math.Ceiling((pSessionPolicyDto.CreateDate - currentSession.LastHeartbeatTime).TotalSeconds);
                                    }

                                    idleMachineData = GetMachineIdleTime(new IdleTimeCalculationHelper(domain.UserSessionStatusCheckInterval, 0), lastActivityTime, currentTimeInSeconds);


                                    // Here the lock mode comes from the stored status: 1 is
                                    // active, 2 is inactive, and any other value is treated as
                                    // remote.
                                    screenLockRemainingTimeCalculationHelper = GetMachineScreenLockTime(new ScreenLockRemainingTimeCalculationHelper(domain.AutomaticScreenLockTimeWhenClosed, domain.AutomaticScreenLockTimeWhenRemote, 0), (int)Math.Ceiling(idleMachineData.IdleTime), currentSession.SessionComputerStatusId == 1 ? ActiveStatusEnum.ACTIVE : (currentSession.SessionComputerStatusId == 2 ? ActiveStatusEnum.INACTIVE : ActiveStatusEnum.REMOTE));

                                    if (currentSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval) <= DateTime.UtcNow)
                                    {
                                        oOldSession = qList.First(x => x.ComputerId == oComputerData.Id && x.UserId == oUserData.Id);

                                        oOldSession.ModifiedBy = Guid.NewGuid();
                                        oOldSession.ModifiedAt = DateTime.UtcNow;


                                        oOldSession.SessionEnd = new DateTime();
                                        oOldSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                        oOldSession.IdleTime = idleMachineData.IdleTime;


                                        // In this path SessionTime is counted from the session
                                        // row's own start, not from the agent's logon time.
                                        oOldSession.SessionTime = (int)(DateTime.UtcNow - oOldSession.SessionStart).TotalSeconds;

                                        oNewSession = new t_Sessions()
                                        {
                                            UserId = oUserData.Id,
                                            ComputerId = oComputerData.Id,
                                            SessionGUID = Guid.NewGuid(),
                                            SessionStart = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            LastHeartbeatTime = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            CreatedBy = Guid.NewGuid(),
                                            ModifiedBy = Guid.NewGuid(),
                                            CreatedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            ModifiedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                            SessionTime = 0,
                                            SessionComputerStatusId = (byte)(oOldSession.SessionComputerStatusId == 0 ? 1 : oOldSession.SessionComputerStatusId)
                                        };


                                        await _sessionRepository.Update(oOldSession);
                                        await _sessionRepository.Add(oNewSession);
                                    }
                                    else
                                    {
                                        currentSession.ModifiedBy = pSessionPolicyDto.CreatedByGuid;
                                        currentSession.ModifiedAt = DateTime.UtcNow;
                                        currentSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                        currentSession.IdleTime = idleMachineData.IdleTime;
                                        currentSession.SessionTime = (int)(DateTime.UtcNow - currentSession.SessionStart).TotalSeconds;
                                        await _sessionRepository.Update(currentSession);
                                    }
                                }
                            }
                        }
                    }
                }


                /// 2. User Check
                // Computer boot up or login (kilit ekranı üzerinden kullanıcı girişi) - 0.8.18.2 sonrasında store procedure update event eklendi
                if (pSessionPolicyDto.UserActivity == 1000 || pSessionPolicyDto.UserActivity == 2000 || (pSessionPolicyDto.UserActivity == 3000 || pSessionPolicyDto.UserActivity == 3001))
                {
                    if (pSessionPolicyDto.UserInformation != null && oResultUserData.IsOk)
                    {
                        //parametre real-time allow real-time olsun diye gonderildi.
                        var mfaPasswordResult = await _mfaValidationsService.MfaValidationControl(new MfaControlItem
                        {
                            deviceId = pSessionPolicyDto.UserInformation.HardwareUniqueId,
                            userId = oUserData.Id,
                            domainId = (int)oUserData.DomainId,
                            validatorType = 0,
                            mfaValidateType = 3
                        }, false, false, true);


                        // The first MFA record decides the check. The list is cast directly from
                        // Data, so a null Data throws and falls to the catch.
                        var hashCheckMfa = IsMfaValid(((List<t_MfaValidations>)mfaPasswordResult.Data).FirstOrDefault());

                        // A failed MFA check disables the account, finds the user's newest
                        // session, which is used only for the denied-activity log, then
                        // force-closes all of the user's sessions with expiration type 11.
                        if (!hashCheckMfa)
                        {
                            await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                            var oResultMFAApprovedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                            List<t_Sessions> oList = (List<t_Sessions>)oResultMFAApprovedUserSession.Data;
                            t_Sessions oSession = null;

                            if (oResultMFAApprovedUserSession.IsOk && oList.Count > 0)
                            {
                                oSession = ((List<t_Sessions>)oResultMFAApprovedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                            }

                            await _sessionService.CloseSessionForUser(new SessionClosingItem
                            {
                                UserId = oUserData.Id,
                                DomainId = (int)oUserData.DomainId,
                                ExpirationType = 11,
                                EndDate = DateTime.UtcNow,
                                ExpirationDescription = MessageConstants.MfaConstraintsViolation,
                                IsForce = true
                            }, false);

                            if (oSession != null)
                            {
                                // Denied activity is always logged as scope 3003 and is linked to
                                // the newest session by CreatedAt. Nothing is logged when the user
                                // has no sessions.
                                await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                {
                                    ActivityTypeScopeId = 3003,
                                    ComputerId = oComputerData.Id,
                                    IPAddress = pSessionPolicyDto.IpAddress,
                                    IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                    SessionGUID = oSession.SessionGUID,
                                    UserId = oUserData.Id,
                                    DomainControllerId = pEvent.DomainControllerId,
                                    EventId = null
                                });
                            }

                            return await Task.FromResult(new ResultItem());
                        }
                        else
                        {

                            // MFA is rejected even after the hash check passes when the first
                            // record is marked invalid or its PasswordChangeDate lies in the
                            // future.
                            if ((mfaPasswordResult.Data != null && ((List<t_MfaValidations>)mfaPasswordResult.Data).Count > 0 && !((List<t_MfaValidations>)mfaPasswordResult.Data).First().IsValid)
                            || (mfaPasswordResult.Data != null && ((List<t_MfaValidations>)mfaPasswordResult.Data).Count > 0 && ((List<t_MfaValidations>)mfaPasswordResult.Data).First().PasswordChangeDate > DateTime.UtcNow))
                            {

                                // This branch closes the sessions before disabling the account,
                                // which is the reverse of the branch above.
                                await _sessionService.CloseSessionForUser(new SessionClosingItem
                                {
                                    UserId = oUserData.Id,
                                    DomainId = (int)oUserData.DomainId,
                                    ExpirationType = 11,
                                    EndDate = DateTime.UtcNow,
                                    ExpirationDescription = MessageConstants.MfaConstraintsViolation,
                                    IsForce = true
                                }, false);

                                await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                var oResultMFAApprovedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                List<t_Sessions> oList = (List<t_Sessions>)oResultMFAApprovedUserSession.Data;
                                t_Sessions oSession = null;

                                if (oResultMFAApprovedUserSession.IsOk && oList.Count > 0)
                                {
                                    oSession = ((List<t_Sessions>)oResultMFAApprovedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                                }

                                if (oSession != null)
                                {
                                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                    {
                                        ActivityTypeScopeId = 3003,
                                        ComputerId = oComputerData.Id,
                                        IPAddress = pSessionPolicyDto.IpAddress,
                                        IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                        SessionGUID = oSession.SessionGUID,
                                        UserId = oUserData.Id,
                                        DomainControllerId = pEvent.DomainControllerId,
                                        EventId = null
                                    });
                                }


                                return await Task.FromResult(new ResultItem());
                            }

                        }

                        // Expiry is enforced only when the user has an expire date defined. A
                        // linked policy can switch the check off through its KP flag, and with no
                        // policy the check applies.
                        if (oUserData.IsExpireDateDefined)
                        {
                            var condition = true;

                            if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                            {

                                var result = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.MembershipType);

                                if (result.Data != null)
                                {
                                    // A null KP throws here and falls to the catch.
                                    condition = (bool)((PolicyUserMapsQueryItem)result.Data).KP;
                                }

                            }

                            if (condition)
                            {
                                // The expiry date is compared as UTC. An account that has already
                                // expired is disabled and its sessions closed with expiration type
                                // 8.
                                if (oUserData.ExpireDate != null && oUserData.ExpireDate < DateTime.UtcNow)
                                {

                                    await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                    var oResultExpiredUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                    List<t_Sessions> oList = (List<t_Sessions>)oResultExpiredUserSession.Data;
                                    t_Sessions oSession = null;

                                    if (oResultExpiredUserSession.IsOk && oList.Count > 0)
                                        oSession = ((List<t_Sessions>)oResultExpiredUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();

                                    await _sessionService.CloseSessionForUser(new SessionClosingItem
                                    {
                                        UserId = oUserData.Id,
                                        DomainId = (int)oUserData.DomainId,
                                        ExpirationType = 8,
                                        EndDate = DateTime.UtcNow,
                                        ExpirationDescription = MessageConstants.MembershipExpiredAndAccountDisabled,
                                        IsForce = true
                                    }, false);


                                    if (oSession != null)
                                    {
                                        await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                        {
                                            ActivityTypeScopeId = 3003,
                                            ComputerId = oComputerData.Id,
                                            IPAddress = pSessionPolicyDto.IpAddress,
                                            IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                            SessionGUID = oSession.SessionGUID,
                                            UserId = oUserData.Id,
                                            DomainControllerId = pEvent.DomainControllerId
                                        });
                                    }

                                    return await Task.FromResult(new ResultItem());
                                }
                            }


                        }


                        if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                        {
                            var resultSetting = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.LogonRights);


                            if (resultSetting.Data != null)
                            {
                                var oMemberRightsSettings = (PolicyUserMapsQueryItem)resultSetting.Data;

                                // A remote logon is blocked only when the policy explicitly sets
                                // RDP to false. A null RDP value allows it.
                                if (oMemberRightsSettings != null && oMemberRightsSettings.RDP != null && oMemberRightsSettings.RDP == false && pSessionPolicyDto.UserInformation.IsRemote)
                                {

                                    await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                    // The user's sessions are read before they are closed, so the
                                    // newest session is still available for the denied-activity
                                    // log.
                                    var oResultRdpClosedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                    await _sessionService.CloseSessionForUser(new SessionClosingItem
                                    {
                                        UserId = oUserData.Id,
                                        DomainId = (int)oUserData.DomainId,
                                        ExpirationType = 9,
                                        EndDate = DateTime.UtcNow,
                                        ExpirationDescription = MessageConstants.RemoteDesktopServiceClosed,
                                        IsForce = true
                                    }, false);


                                    List<t_Sessions> oList = (List<t_Sessions>)oResultRdpClosedUserSession.Data;
                                    t_Sessions oSession = null;

                                    if (oResultRdpClosedUserSession.IsOk && oList.Count > 0)

                                        oSession = ((List<t_Sessions>)oResultRdpClosedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();

                                    if (oSession != null)
                                    {
                                        await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                        {
                                            ActivityTypeScopeId = 3003,
                                            ComputerId = oComputerData.Id,
                                            IPAddress = pSessionPolicyDto.IpAddress,
                                            IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                            SessionGUID = oSession.SessionGUID,
                                            UserId = oUserData.Id,
                                            DomainControllerId = pEvent.DomainControllerId
                                        });
                                    }

                                    return await Task.FromResult(new ResultItem());
                                }
                            }

                        }

                        if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                        {
                            var resultSetting = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.LogonHours);

                            // The offset is applied with its sign flipped to turn UTC into the
                            // computer's local time. For example, an offset of -180 adds 180
                            // minutes and an offset of +60 subtracts 60.
                            var currentTimeForUser = DateTime.UtcNow.AddMinutes(pSessionPolicyDto.ComputerTimezoneOffset > 0 ? (int)-Math.Abs(pSessionPolicyDto.ComputerTimezoneOffset) : (int)Math.Abs(pSessionPolicyDto.ComputerTimezoneOffset));

                            if (resultSetting.Data != null)
                            {
                                var LogonHours = Singleton<JsonHelper>.Instance.DeserializeObject<LogonHoursMergedItem[]>(((LogonHoursMergedJsonItem)resultSetting.Data).LH);

                                var LogonHoursSpecialSettings = Singleton<JsonHelper>.Instance.DeserializeObject<LogonHoursMergedSpecialSettingsItem[]>(((LogonHoursMergedJsonItem)resultSetting.Data).lHSS);
                                // The special settings are checked first, matched on weekday
                                // (DistinguishedId + 1 must equal DayOfWeek) and on the hour as a
                                // whole number equal to ci.Id. The hour comes from whole minutes
                                // divided by 60, so 14:xx gives 14.
                                var isAllowed = Array.Find(LogonHoursSpecialSettings, ci => ((int)currentTimeForUser.DayOfWeek == (int)ci.DistinguishedId + 1 && (decimal)new TimeSpan(currentTimeForUser.Hour, 00, 00).TotalMinutes / 60 == ci.Id)) != null;
                                if (!isAllowed)
                                {
                                    // The regular logon-hour entries are checked only when no
                                    // special setting matched.
                                    isAllowed = Array.Find(LogonHours, ci => (int)currentTimeForUser.DayOfWeek == (int)ci.Id + 1 && (decimal)new TimeSpan(currentTimeForUser.Hour, 00, 00).TotalMinutes / 60 == ci.Id) != null;
                                }


                                // A logon outside the allowed hours disables the account and
                                // force-closes its sessions with expiration type 7. No
                                // denied-activity log is written for this rule.
                                if (!isAllowed)
                                {
                                    await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                    await _sessionService.CloseSessionForUser(new SessionClosingItem
                                    {
                                        UserId = oUserData.Id,
                                        DomainId = (int)oUserData.DomainId,
                                        ExpirationType = 7,
                                        EndDate = DateTime.UtcNow,
                                        ExpirationDescription = MessageConstants.LogonHoursPolicyViolationAndAccountDisabled,
                                        IsForce = true

                                    }, false);

                                    return await Task.FromResult(new ResultItem());
                                }

                            }



                        }
                    }
                }



                return await Task.FromResult(new ResultItem());

            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 11016, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, code: 0, description: null));
            }
        }

        /// <summary>
        /// With pagination off, the full result is exported to Excel and Data becomes the file
        /// bytes, with Message cleared. With pagination on, the repository result is returned
        /// unchanged.
        /// </summary>
        public async Task<ResultItem> GetPaginationData(PaginationItem<EventsSearchDto> pItem, bool pagination, int? timezone)
        {
            try
            {
                var result = (ResultItem)await _eventsRepository.GetPaginationData(pItem, pagination, timezone);

                if (!pagination)
                {
                    // Columns are written in this order. An entry of the form "Name:Label" maps a
                    // field to a header, and empty cells are shown as "-".
                    string[] columns = { "DomainController", "SamAccountName:User", "ComputerName", "IpAddress", "LogonType", "ActivityTypeScopeName", "EventDate", "LastLogonTime" };

                    var excel = FileExportHelper.ExportExcel(((PaginationItem<EventsSearchDto>)result.Data).Rows.ToList(), columns, "-");

                    result.Data = excel.ToArray();

                    result.Message = null;
                }

                return result;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8061, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, code: 0, description: null));
            }
        }

        /// <summary>
        /// Emails the unpaginated Excel export of the search to the requested address using the
        /// stored notification SMTP settings. Every failure is reported as NotificationControl with
        /// BadRequest.
        /// </summary>
        public async Task<ResultItem> SendEmailAttachment(SendReportEmailItem<EventsSearchDto> sendReport)
        {
            try
            {
                var settings = await _settingsService.GetSettingsByGuid(SettingsType.NotificationSettings);

                if (!settings.IsOk)
                {
                    return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, code: System.Net.HttpStatusCode.BadRequest, description: null);
                }

                var settingsJson = (t_SettingsDto)settings.Data;

                var notifSettings = Singleton<JsonHelper>.Instance.DeserializeObject<NotificationSettingsDto>(settingsJson.JSON);

                var emailItem = new EmailItem
                {
                    Host = notifSettings.ServerName,
                    EnableSSL = notifSettings.TLS,
                    Port = notifSettings.Port,
                    FromUser = notifSettings.UserMail,
                    Password = notifSettings.UserPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                    ToUser = sendReport.Email,
                    EmailAuthenticationType = Model.Enums.EmailSettingsAuthenticationTypeEnum.CRAMMD5
                };

                var resultPagination = await GetPaginationData(sendReport.tableSearchItem, false, sendReport.Timezone);
                // This cast assumes the export succeeded. On failure Data is null and the
                // attachment ends up null.
                var attachFileByte = (byte[])resultPagination.Data;
                emailItem.AttachmentFile = attachFileByte;

                var resultEmail = await Singleton<EmailHelper>.Instance.SendEmailAttachment(emailItem);

                if (resultEmail.IsOk)
                {
                    return new ResultItem(isOk: true, data: null, message: MessageConstants.Success, System.Net.HttpStatusCode.OK, description: null);
                }

                return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, code: System.Net.HttpStatusCode.BadRequest, description: null);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8064, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, code: System.Net.HttpStatusCode.BadRequest, description: null);
            }

        }

        /// <summary>
        /// Replays a batch of events that an agent queued while offline. When the admin or the
        /// domain cannot be found, or preparing the batch fails, the whole packet is stored as an
        /// event failure and an empty successful result is returned, so the agent does not resend
        /// it.
        /// </summary>
        public async Task<ResultItem> OfflineEventAdd(List<SessionPolicyDto> pSessionPolicyDto, string pIpAddress)
        {
            SessionPolicyDto offlineEvent = null;
            var result = new ResultItem();

            try
            {
                var getEventFailures = await _eventFailuresRepository.GetByFailureAdmin(pIpAddress);

                if (!getEventFailures.IsOk)
                {
                    await _eventFailuresRepository.Add(new t_EventFailures()
                    {
                        FailureReason = EventFailureReasonsConstants.AdminNotFound,
                        IPAddress = pIpAddress,
                        EventPacket = JsonConvert.SerializeObject(pSessionPolicyDto),
                        ExceptionDescription = null
                    });

                    return new ResultItem();
                }

                // The domain is resolved from the first event only, and an empty list throws here
                // and is recorded as a failure.
                var getDomainName = await _domainsService.GetDomainNameByFQDN(pSessionPolicyDto.FirstOrDefault().ComputerItem.DomainFQDN);

                if (!getDomainName.IsOk)
                {
                    await _eventFailuresRepository.Add(new t_EventFailures()
                    {
                        FailureReason = EventFailureReasonsConstants.InvalidDomainControllerData,
                        IPAddress = pIpAddress,
                        EventPacket = JsonConvert.SerializeObject(pSessionPolicyDto),
                        ExceptionDescription = null
                    });

                    return new ResultItem();
                }

                // For each logon ID that appears more than once, the logon event takes the user
                // information of its matching logoff event. beginSession is not null-checked, so a
                // group with a logoff but no logon throws.
                foreach (var item in pSessionPolicyDto.GroupBy(x => x.UserInformation.LogonUniqueId).Where(x => x.Count() > 1))
                {
                    var closedSession = pSessionPolicyDto.FirstOrDefault(x => x.UserInformation.LogonUniqueId == item.Key && (x.UserActivity == 1003 || x.UserActivity == 2003));

                    var beginSession = pSessionPolicyDto.FirstOrDefault(x => x.UserInformation.LogonUniqueId == item.Key && (x.UserActivity == 1000 || x.UserActivity == 2000));

                    if (closedSession != null)
                    {
                        beginSession.UserInformation = closedSession.UserInformation;
                    }
                }

                // The logoff event of each such group is then removed, so the paired logon and
                // logoff become a single logon. The copy step above must run first.
                foreach (var item in pSessionPolicyDto.GroupBy(x => x.UserInformation.LogonUniqueId).Where(x => x.Count() > 1))
                {
                    var closedSession = pSessionPolicyDto.FirstOrDefault(x => x.UserInformation.LogonUniqueId == item.Key && (x.UserActivity == 1003 || x.UserActivity == 2003));

                    if (closedSession != null)
                    {
                        pSessionPolicyDto.RemoveAt(pSessionPolicyDto.IndexOf(closedSession));
                    }
                }
            }
            catch (Exception ex)
            {
                await _eventFailuresRepository.Add(new t_EventFailures()
                {
                    FailureReason = null,
                    IPAddress = pIpAddress,
                    EventPacket = JsonConvert.SerializeObject(pSessionPolicyDto),
                    ExceptionDescription = ex.Message
                });

                return new ResultItem();
            }

            try
            {
                // Events are processed from the end of the list back to the start. Each one is
                // removed after it is handled, so when an error stops the batch, only unprocessed
                // events remain in the list.
                for (int i = pSessionPolicyDto.Count - 1; i >= 0; i--)
                {
                    var item = pSessionPolicyDto[i];

                    offlineEvent = item;

                    t_Computers oComputerData = null;
                    t_Users oUserData = null;
                    var oNewSession = new t_Sessions();
                    var oOldSession = new t_Sessions();
                    List<t_Domains> lDomains;
                    t_Domains domain = null;

                    var pEvent = _mapper.Map<t_Events>(item);
                    pEvent.EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new[] { item.SessionGUID.ToString().ToLowerEng(), pEvent.ActivityTypeScopeId.ToString(), item.ComputerItem.COBJSid.ToString().ToLowerEng(), item.UserInformation.UNIOSid.ToString().ToLowerEng(), pEvent.CreatedAt.ToString("yyyyMMddHHmmss") }, "»");

                    // The domain is taken from the first event in the list rather than the current
                    // one, then looked up by the user's domain as an FQDN and then as a NetBIOS
                    // name.
                    domain = pSessionPolicyDto.FirstOrDefault().ComputerItem.t_Domain;

                    if (domain == null)
                    {
                        domain = _domainsService.GetDomainByFQDN(offlineEvent.UserInformation.Domain).Data as t_Domains;
                    }

                    if (domain == null)
                    {
                        domain = _domainsService.GetDomainByNetBios(offlineEvent.UserInformation.Domain).Data as t_Domains;
                    }

                    if (domain != null)
                    {
                        pEvent.DomainControllerId = domain.DomainControllerId;
                    }

                    var oResultComputerData = await _computersRepository.GetByGUID(item.ComputerItem.COBJSid.ToString());

                    var oResultUserData = await _usersRepository.GetByGUID(item.UserInformation.UNIOSid.ToString());

                    if (oResultComputerData.IsOk)
                    {
                        oComputerData = (t_Computers)oResultComputerData.Data;

                        domain = oComputerData.t_Domain;

                        if (domain == null)
                        {
                            lDomains = await _domainsRepository.GetDomainWitChild();

                            // Unlike the live path, deleted domains are skipped here.
                            domain = lDomains.FirstOrDefault(x => x.IsDeleted == 0 && x.Id == oComputerData.DomainId);

                            if (domain != null)
                            {
                                oComputerData.t_Domain = domain;

                                await _computersRepository.Update(oComputerData);
                            }

                            if (pEvent.DomainControllerId == null)
                            {
                                if (domain != null)
                                {
                                    pEvent.DomainControllerId = domain.DomainControllerId;
                                }
                            }
                        }
                    }

                    if (oResultUserData.IsOk)
                    {
                        oUserData = (t_Users)oResultUserData.Data;

                        // This domain is used only for DomainControllerId and is not written back
                        // to the computer.
                        if (oComputerData != null && oComputerData.t_Domain == null)
                        {
                            lDomains = await _domainsRepository.GetDomainWitChild();

                            domain = lDomains.FirstOrDefault(x => x.IsDeleted == 0 && x.Id == oUserData.DomainId);

                            if (pEvent.DomainControllerId == null)
                            {
                                if (domain != null)
                                {
                                    pEvent.DomainControllerId = domain.DomainControllerId;
                                }
                            }
                        }
                    }

                    result = await _eventsRepository.Add(pEvent);

                    /// 1. Computer Check
                    if (oResultComputerData.IsOk)
                    {
                        var oResultComputerSession = await _sessionRepository.GetSessionByComputerReturnList(oComputerData.Id);

                        List<t_Sessions> qList = (List<t_Sessions>)oResultComputerSession.Data;

                        string ipAdress = pIpAddress;

                        if ((item.UserInformation != null && oResultUserData.IsOk) && (qList.Count == 0 || !qList.Any(x => x.UserId == oUserData.Id && x.ComputerId == oComputerData.Id)))
                        {
                            if (item.UserActivity == 1000 || item.UserActivity == 2000 || (item.UserActivity == 3000 || item.UserActivity == 3001))
                            {

                                var resultLicense = _licenseService.CheckLicense(new LicenseCheckItem()
                                {
                                    Action = new List<LicenseActionDto>
                        {
                            new LicenseActionDto
                            {
                                activation = LicenseActivationEnum.Tek,
                                RequestedModule = LicenseModuelsEnum.SessionLimit
                            }
                        }
                                });

                                await _sessionRepository.UpdateSessionEndForUser(item.CreateDate, oUserData.Id, oComputerData.Id);

                                oNewSession = new t_Sessions()
                                {
                                    UserId = oUserData.Id,
                                    ComputerId = oComputerData.Id,
                                    SessionGUID = item.SessionGUID,
                                    SessionStart = item.CreateDate,
                                    LastHeartbeatTime = item.CreateDate,
                                    CreatedBy = item.CreatedByGuid,
                                    ModifiedBy = item.CreatedByGuid,
                                    CreatedAt = item.CreateDate,
                                    ModifiedAt = item.CreateDate,
                                    SessionTime = 0
                                };


                                if (!item.UserInformation.IsRemote)
                                {
                                    oNewSession.LogonComputerIp = ipAdress;
                                }

                                await _sessionRepository.Add(oNewSession);

                            }
                        }
                        else
                        {
                            if (item.UserActivity == 3002 || item.UserActivity == 2003 || item.UserActivity == 1003 || item.UserActivity == 3003)
                            {
                                var currentSession = qList.First(x => x.UserId == oUserData.Id && x.ComputerId == oComputerData.Id);

                                if (item.UserActivity == 1003 || item.UserActivity == 2003)
                                {
                                    currentSession.SessionEnd = item.CreateDate;
                                    currentSession.ModifiedBy = item.CreatedByGuid;
                                    currentSession.ModifiedAt = DateTime.UtcNow;

                                    currentSession.SessionTime = (int)(item.CreateDate - item.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
                                }
                                else
                                {
                                    if (item.UserInformation != null && oResultUserData.IsOk)
                                    {
                                        currentSession.LastHeartbeatTime = item.CreateDate;
                                        currentSession.ModifiedBy = item.CreatedByGuid;
                                        currentSession.ModifiedAt = DateTime.UtcNow;

                                        currentSession.SessionTime = (int)(item.CreateDate - item.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
                                    }
                                }

                                if (!item.UserInformation.IsRemote)
                                {
                                    currentSession.LogonComputerIp = ipAdress;
                                }

                                await _sessionRepository.Update(currentSession);
                            }



                            if (item.UserActivity == 3002)
                            {
                                if (domain != null)
                                {
                                    IdleTimeCalculationHelper idleMachineData;
                                    ScreenLockRemainingTimeCalculationHelper screenLockRemainingTimeCalculationHelper;

                                    var currentSession = qList.First(x => x.UserId == oUserData.Id && x.ComputerId == oComputerData.Id);

                                    if (item.UserInformation != null && oResultUserData.IsOk)
                                    {
                                        int lastActivityTime;
                                        int currentTimeInSeconds;
                                        if (DateTime.UtcNow < item.CreateDate)
                                        {
                                            lastActivityTime = Convert.ToInt32((DateTime.UtcNow - item.UserInformation.LogonTime).TotalMilliseconds) / 1000;

                                            currentTimeInSeconds = (int)((item.CreateDate - item.UserInformation.LogonTime).TotalMilliseconds / 1000);
                                        }
                                        else
                                        {
                                            lastActivityTime = (int)(item.UserActivityLastInteractionTime - item.UserInformation.LogonTime).TotalSeconds;
                                            currentTimeInSeconds = (int)(item.CurrentTime - item.UserInformation.LogonTime).TotalSeconds;
                                        }

                                        idleMachineData = GetMachineIdleTime(new IdleTimeCalculationHelper(domain.UserSessionStatusCheckInterval, 0), lastActivityTime, currentTimeInSeconds);

                                        screenLockRemainingTimeCalculationHelper = GetMachineScreenLockTime(new ScreenLockRemainingTimeCalculationHelper(domain.AutomaticScreenLockTimeWhenClosed, domain.AutomaticScreenLockTimeWhenRemote, 0), (int)Math.Ceiling(idleMachineData.IdleTime), item.UserInformation.IsRemote ? ActiveStatusEnum.REMOTE : ActiveStatusEnum.ACTIVE);

                                        if (currentSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval) <= DateTime.UtcNow)
                                        {
                                            oOldSession = qList.First(x => x.UserId == oUserData.Id && x.ComputerId == oComputerData.Id);

                                            oOldSession.ModifiedBy = Guid.NewGuid();
                                            oOldSession.ModifiedAt = DateTime.UtcNow;
                                            oOldSession.SessionEnd = new DateTime();
                                            oOldSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                            oOldSession.IdleTime = idleMachineData.IdleTime;

                                            oOldSession.SessionTime = (int)(DateTime.UtcNow - item.UserInformation.LogonTime).TotalSeconds;


                                            oNewSession = new t_Sessions()
                                            {
                                                UserId = oUserData.Id,
                                                ComputerId = oComputerData.Id,
                                                SessionGUID = Guid.NewGuid(),
                                                SessionStart = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                LastHeartbeatTime = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                CreatedBy = Guid.NewGuid(),
                                                ModifiedBy = Guid.NewGuid(),
                                                CreatedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                ModifiedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                SessionTime = 0,
                                                SessionComputerStatusId = (byte)(oOldSession.SessionComputerStatusId == 0 ? 1 : oOldSession.SessionComputerStatusId)
                                            };

                                            await _sessionRepository.Update(oOldSession);
                                            await _sessionRepository.Add(oNewSession);
                                        }
                                        else
                                        {
                                            currentSession.ModifiedBy = item.CreatedByGuid;
                                            currentSession.ModifiedAt = DateTime.UtcNow;
                                            currentSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                            currentSession.IdleTime = idleMachineData.IdleTime;
                                            currentSession.SessionTime = (int)(DateTime.UtcNow - item.UserInformation.LogonTime).TotalSeconds;

                                            await _sessionRepository.Update(currentSession);
                                        }
                                    }
                                    else
                                    {
                                        int lastActivityTime;

                                        int currentTimeInSeconds;

                                        var lastActivityDiff = (int)Math.Ceiling((DateTime.UtcNow - currentSession.LastHeartbeatTime).TotalSeconds);
                                        if (DateTime.UtcNow < item.CreateDate)
                                        {
                                            lastActivityTime = (int)((DateTime.UtcNow - currentSession.LastHeartbeatTime).TotalMilliseconds / 1000);

                                            currentTimeInSeconds = (int)((item.CreateDate - currentSession.LastHeartbeatTime).TotalMilliseconds / 1000);
                                        }
                                        else
                                        {
                                            lastActivityTime = (currentSession.IdleTime.HasValue ? (int)currentSession.IdleTime : 0) + lastActivityDiff;
                                            currentTimeInSeconds = (int)Math.Ceiling((item.CreateDate - currentSession.LastHeartbeatTime).TotalSeconds);
                                        }

                                        idleMachineData = GetMachineIdleTime(new IdleTimeCalculationHelper(domain.UserSessionStatusCheckInterval, 0), lastActivityTime, currentTimeInSeconds);


                                        screenLockRemainingTimeCalculationHelper = GetMachineScreenLockTime(new ScreenLockRemainingTimeCalculationHelper(domain.AutomaticScreenLockTimeWhenClosed, domain.AutomaticScreenLockTimeWhenRemote, 0), (int)Math.Ceiling(idleMachineData.IdleTime), currentSession.SessionComputerStatusId == 1 ? ActiveStatusEnum.ACTIVE : (currentSession.SessionComputerStatusId == 2 ? ActiveStatusEnum.INACTIVE : ActiveStatusEnum.REMOTE));

                                        if (currentSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval) <= DateTime.UtcNow)
                                        {
                                            oOldSession = qList.First(x => x.UserId == oUserData.Id && x.ComputerId == oComputerData.Id);

                                            oOldSession.ModifiedBy = Guid.NewGuid();
                                            oOldSession.ModifiedAt = DateTime.UtcNow;


                                            oOldSession.SessionEnd = new DateTime();
                                            oOldSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                            oOldSession.IdleTime = idleMachineData.IdleTime;


                                            oOldSession.SessionTime = (int)(DateTime.UtcNow - item.UserInformation.LogonTime).TotalSeconds;

                                            oNewSession = new t_Sessions()
                                            {
                                                UserId = oUserData.Id,
                                                ComputerId = oComputerData.Id,
                                                SessionGUID = Guid.NewGuid(),
                                                SessionStart = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                LastHeartbeatTime = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                CreatedBy = Guid.NewGuid(),
                                                ModifiedBy = Guid.NewGuid(),
                                                CreatedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                ModifiedAt = oOldSession.LastHeartbeatTime.AddMinutes(domain.UserSessionStatusCheckInterval),
                                                SessionTime = 0,
                                                SessionComputerStatusId = (byte)(oOldSession.SessionComputerStatusId == 0 ? 1 : oOldSession.SessionComputerStatusId)
                                            };

                                            await _sessionRepository.Update(oOldSession);
                                            await _sessionRepository.Add(oNewSession);
                                        }
                                        else
                                        {
                                            currentSession.ModifiedBy = item.CreatedByGuid;
                                            currentSession.ModifiedAt = DateTime.UtcNow;
                                            currentSession.SessionComputerStatusId = (byte)screenLockRemainingTimeCalculationHelper.SessionComputerStatusId;
                                            currentSession.IdleTime = idleMachineData.IdleTime;
                                            currentSession.SessionTime = (int)(DateTime.UtcNow - currentSession.SessionStart).TotalSeconds;

                                            await _sessionRepository.Update(currentSession);
                                        }
                                    }
                                }
                            }
                        }
                    }


                    /// 2. User Check
                    // Computer boot up or login (kilit ekranı üzerinden kullanıcı girişi) - 0.8.18.2 sonrasında store procedure update event eklendi
                    if (item.UserActivity == 1000 || item.UserActivity == 2000 || (item.UserActivity == 3000 || item.UserActivity == 3001))
                    {
                        if (item.UserInformation != null && oResultUserData.IsOk)
                        {
                            //parametre real-time allow real-time olsun diye gonderildi.
                            var mfaPasswordResult = await _mfaValidationsService.MfaValidationControl(new MfaControlItem
                            {
                                deviceId = item.UserInformation.HardwareUniqueId,
                                userId = oUserData.Id,
                                domainId = (int)oUserData.DomainId,
                                validatorType = 0,
                                mfaValidateType = 3
                            }, false, false, true);


                            var hashCheckMfa = IsMfaValid(((List<t_MfaValidations>)mfaPasswordResult.Data).FirstOrDefault());

                            if (!hashCheckMfa)
                            {
                                await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                var oResultMFAApprovedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                List<t_Sessions> oList = (List<t_Sessions>)oResultMFAApprovedUserSession.Data;
                                t_Sessions oSession = null;

                                if (oResultMFAApprovedUserSession.IsOk && oList.Count > 0)
                                {
                                    oSession = ((List<t_Sessions>)oResultMFAApprovedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                                }

                                await _sessionService.CloseSessionForUser(new SessionClosingItem
                                {
                                    UserId = oUserData.Id,
                                    DomainId = (int)oUserData.DomainId,
                                    ExpirationType = 11,
                                    EndDate = DateTime.UtcNow,
                                    ExpirationDescription = MessageConstants.MfaConstraintsViolation,
                                    IsForce = true
                                }, false);

                                if (oSession != null)
                                {
                                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                    {
                                        ActivityTypeScopeId = 3003,
                                        ComputerId = oComputerData.Id,
                                        IPAddress = pIpAddress,
                                        IsRemote = item.UserInformation.IsRemote,
                                        SessionGUID = oSession.SessionGUID,
                                        UserId = oUserData.Id,
                                        DomainControllerId = pEvent.DomainControllerId,
                                        EventId = null
                                    });
                                }

                                // A policy violation returns from inside the loop. The current
                                // event and all earlier ones in the list are never processed or
                                // recorded as failures.
                                return await Task.FromResult(new ResultItem());
                            }
                            else
                            {

                                if ((mfaPasswordResult.Data != null && ((List<t_MfaValidations>)mfaPasswordResult.Data).Count > 0 && !((List<t_MfaValidations>)mfaPasswordResult.Data).First().IsValid)
                                    || (mfaPasswordResult.Data != null && ((List<t_MfaValidations>)mfaPasswordResult.Data).Count > 0 && ((List<t_MfaValidations>)mfaPasswordResult.Data).First().PasswordChangeDate > DateTime.UtcNow))
                                {

                                    await _sessionService.CloseSessionForUser(new SessionClosingItem
                                    {
                                        UserId = oUserData.Id,
                                        DomainId = (int)oUserData.DomainId,
                                        ExpirationType = 11,
                                        EndDate = DateTime.UtcNow,
                                        ExpirationDescription = MessageConstants.MfaConstraintsViolation,
                                        IsForce = true
                                    }, false);

                                    await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                    var oResultMFAApprovedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                    List<t_Sessions> oList = (List<t_Sessions>)oResultMFAApprovedUserSession.Data;
                                    t_Sessions oSession = null;

                                    if (oResultMFAApprovedUserSession.IsOk && oList.Count > 0)
                                    {
                                        oSession = ((List<t_Sessions>)oResultMFAApprovedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                                    }

                                    if (oSession != null)
                                    {
                                        await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                        {
                                            ActivityTypeScopeId = 3003,
                                            ComputerId = oComputerData.Id,
                                            IPAddress = pIpAddress,
                                            IsRemote = item.UserInformation.IsRemote,
                                            SessionGUID = oSession.SessionGUID,
                                            UserId = oUserData.Id,
                                            DomainControllerId = pEvent.DomainControllerId,
                                            EventId = null
                                        });
                                    }


                                    return await Task.FromResult(new ResultItem());
                                }

                            }

                            if (oUserData.IsExpireDateDefined)
                            {
                                var condition = true;

                                if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                                {

                                    var membershipResult = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.MembershipType);

                                    if (membershipResult.Data != null)
                                    {
                                        condition = (bool)((PolicyUserMapsQueryItem)membershipResult.Data).KP;
                                    }

                                }

                                if (condition)
                                {
                                    if (oUserData.ExpireDate != null && oUserData.ExpireDate < DateTime.UtcNow)
                                    {

                                        await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                        var oResultExpiredUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                        List<t_Sessions> oList = (List<t_Sessions>)oResultExpiredUserSession.Data;
                                        t_Sessions oSession = null;

                                        if (oResultExpiredUserSession.IsOk && oList.Count > 0)
                                            oSession = ((List<t_Sessions>)oResultExpiredUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();

                                        await _sessionService.CloseSessionForUser(new SessionClosingItem
                                        {
                                            UserId = oUserData.Id,
                                            DomainId = (int)oUserData.DomainId,
                                            ExpirationType = 8,
                                            EndDate = DateTime.UtcNow,
                                            ExpirationDescription = MessageConstants.MembershipExpiredAndAccountDisabled,
                                            IsForce = true
                                        }, false);


                                        if (oSession != null)
                                        {
                                            await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                            {
                                                ActivityTypeScopeId = 3003,
                                                ComputerId = oComputerData.Id,
                                                IPAddress = pIpAddress,
                                                IsRemote = item.UserInformation.IsRemote,
                                                SessionGUID = oSession.SessionGUID,
                                                UserId = oUserData.Id,
                                                DomainControllerId = pEvent.DomainControllerId
                                            });
                                        }

                                        return await Task.FromResult(new ResultItem());
                                    }
                                }


                            }

                            if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                            {
                                var resultSetting = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.LogonRights);

                                if (resultSetting.Data != null)
                                {
                                    var oMemberRightsSettings = (PolicyUserMapsQueryItem)resultSetting.Data;

                                    if (oMemberRightsSettings != null && oMemberRightsSettings.RDP != null && oMemberRightsSettings.RDP == false && item.UserInformation.IsRemote)
                                    {

                                        await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                        var oResultRdpClosedUserSession = await _sessionRepository.GetSessionByUser(oUserData.Id);

                                        await _sessionService.CloseSessionForUser(new SessionClosingItem
                                        {
                                            UserId = oUserData.Id,
                                            DomainId = (int)oUserData.DomainId,
                                            ExpirationType = 9,
                                            EndDate = DateTime.UtcNow,
                                            ExpirationDescription = MessageConstants.RemoteDesktopServiceClosed,
                                            IsForce = true
                                        }, false);


                                        List<t_Sessions> oList = (List<t_Sessions>)oResultRdpClosedUserSession.Data;
                                        t_Sessions oSession = null;

                                        if (oResultRdpClosedUserSession.IsOk && oList.Count > 0)

                                            oSession = ((List<t_Sessions>)oResultRdpClosedUserSession.Data).OrderByDescending(x => x.CreatedAt).FirstOrDefault();

                                        if (oSession != null)
                                        {
                                            await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                            {
                                                ActivityTypeScopeId = 3003,
                                                ComputerId = oComputerData.Id,
                                                IPAddress = pIpAddress,
                                                IsRemote = item.UserInformation.IsRemote,
                                                SessionGUID = oSession.SessionGUID,
                                                UserId = oUserData.Id,
                                                DomainControllerId = pEvent.DomainControllerId
                                            });
                                        }

                                        return await Task.FromResult(new ResultItem());
                                    }
                                }

                            }

                            if (oUserData.UserSessionInfoId != null && oUserData.UserSessionInfoId != 0)
                            {
                                var resultSetting = await _policiesMapsService.GetUserAllSettings((long)oUserData.UserSessionInfoId, ADTypeEnum.LogonHours);

                                var currentTimeForUser = DateTime.UtcNow.AddMinutes(item.ComputerTimezoneOffset > 0 ? (int)-Math.Abs(item.ComputerTimezoneOffset) : (int)Math.Abs(item.ComputerTimezoneOffset));

                                if (resultSetting.Data != null)
                                {
                                    var LogonHours = Singleton<JsonHelper>.Instance.DeserializeObject<LogonHoursMergedItem[]>(((LogonHoursMergedJsonItem)resultSetting.Data).LH);

                                    var LogonHoursSpecialSettings = Singleton<JsonHelper>.Instance.DeserializeObject<LogonHoursMergedSpecialSettingsItem[]>(((LogonHoursMergedJsonItem)resultSetting.Data).lHSS);

                                    var isAllowed = Array.Find(LogonHoursSpecialSettings, ci => ((int)currentTimeForUser.DayOfWeek == (int)ci.DistinguishedId + 1 && (decimal)new TimeSpan(currentTimeForUser.Hour, 00, 00).TotalMinutes / 60 == ci.Id)) != null;
                                    if (!isAllowed)
                                    {
                                        isAllowed = Array.Find(LogonHours, ci => (int)currentTimeForUser.DayOfWeek == (int)ci.Id + 1 && (decimal)new TimeSpan(currentTimeForUser.Hour, 00, 00).TotalMinutes / 60 == ci.Id) != null;
                                    }

                                    if (!isAllowed)
                                    {
                                        await _actionsService.DisableUserAccount(oUserData.DomainId, oUserData.Id);

                                        await _sessionService.CloseSessionForUser(new SessionClosingItem
                                        {
                                            UserId = oUserData.Id,
                                            DomainId = (int)oUserData.DomainId,
                                            ExpirationType = 7,
                                            EndDate = DateTime.UtcNow,
                                            ExpirationDescription = MessageConstants.LogonHoursPolicyViolationAndAccountDisabled,
                                            IsForce = true
                                        }, false);

                                        return await Task.FromResult(new ResultItem());
                                    }

                                }



                            }
                        }
                    }

                    // The event is removed only after every step succeeds, so the failure record
                    // in the catch points at the event that failed.
                    pSessionPolicyDto.RemoveAt(i);
                }

                return await Task.FromResult(new ResultItem());
            }
            catch (Exception ex)
            {
                await _eventFailuresRepository.Add(new t_EventFailures()
                {
                    FailureReason = null,
                    IPAddress = pIpAddress,
                    EventPacket = JsonConvert.SerializeObject(offlineEvent),
                    ExceptionDescription = ex.Message
                });

                return await Task.FromResult(new ResultItem());
            }

        }

        /// <summary>
        /// Ends every session in the list at the event time and writes a matching end event for
        /// each. The end code is chosen from the start code: 1000 maps to 1003, 3000 to 3002, 2000
        /// to 2003, and any other code to 3003. Returns false when either bulk write returns null
        /// or an exception occurs.
        /// </summary>
        private async Task<bool> CloseSessionThatRemainsOpen(SessionPolicyDto pSessionPolicyDto, List<t_Sessions> pSessionList, Guid computerObjectGuid, Guid userObjectGuid, long? DomainControllerId)
        {
            try
            {
                var lOpenedSession = new List<t_Sessions>();
                var lClosedEvent = new List<t_Events>();

                foreach (var item in pSessionList)
                {
                    item.SessionEnd = pSessionPolicyDto.CreateDate;
                    item.ModifiedBy = Guid.NewGuid();
                    item.ModifiedAt = DateTime.UtcNow;
                    item.SessionTime = (int)(pSessionPolicyDto.CreateDate - pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;

                    lOpenedSession.Add(item);

                    var endEventType = pSessionPolicyDto.UserActivity == 1000 ? 1003 : pSessionPolicyDto.UserActivity == 3000 ? 3002 : pSessionPolicyDto.UserActivity == 2000 ? 2003 : 3003;

                    var createEventTime = DateTime.UtcNow;

                    var t_Event = new t_Events
                    {
                        ActivityTypeScopeId = endEventType,
                        IPAddress = pSessionPolicyDto.IpAddress,
                        CreatedAt = createEventTime,
                        CreatedBy = Guid.NewGuid(),
                        IsDeleted = 0,
                        IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                        SessionId = item.Id,
                        DomainControllerId = DomainControllerId,
                        EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new[] { item.SessionGUID.ToString().ToLowerEng(), endEventType.ToString(), computerObjectGuid.ToString().ToLower(), userObjectGuid.ToString().ToLower(), createEventTime.ToString("yyyyMMddHHmmss") }, "»")
                    };

                    lClosedEvent.Add(t_Event);
                }

                // The sessions are updated before the end events are added. If adding the events
                // fails, the sessions stay ended without their events.
                if (await _sessionRepository.UpdateRange(lOpenedSession) == null)
                {
                    return await Task.FromResult(false);
                }

                if (await _eventsRepository.AddRange(lClosedEvent) == null)
                {
                    return await Task.FromResult(false);
                }

                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 2055, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, false);

                return await Task.FromResult(false);
            }
        }

        public async Task<ResultItem> GetUserLast20Event(long id)
        {
            try
            {
                var result = (ResultItem)await _eventsRepository.GetUserLast20Event(id);

                return result;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8062, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, code: 0, description: null));
            }
        }

        public async Task<ResultItem> GetComputerLast20Event(long id)
        {
            try
            {
                var result = (ResultItem)await _eventsRepository.GetComputerLast20Event(id);

                return result;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8063, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, code: 0, description: null));
            }
        }

        /// <summary>
        /// Unlike the other readers, this method has no catch, so repository errors reach the
        /// caller. The export replaces Data with Excel bytes and clears Message.
        /// </summary>
        public async Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, bool exportData, int timezone)
        {
            var result = (ResultItem)await _eventsRepository.GetUsersLastEventList(pItem, pagination, timezone);

            if (exportData)
            {
                string[] columns = { "Username:User", "ComputerName", "LogonComputerIp", "SessionStart", "LastHeartBeat", "LastEventName" };

                var excel = FileExportHelper.ExportExcel(((PaginationItem<DasboardSessionDto>)result.Data).Rows.ToList(), columns, "-");

                result.Data = excel.ToArray();
                result.Message = null;
            }

            return result;
        }

        public async Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi)
        {
            try
            {
                return await _eventsRepository.GetUserAllEventPaginationData(pi);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8065, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, code: 0, description: null));
            }
        }
    }


}

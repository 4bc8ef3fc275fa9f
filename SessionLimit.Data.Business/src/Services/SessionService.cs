/*
 * Decides whether a user may log on to a computer. It resolves the user, the computer and their
 * domains, loads the user's policy, and then applies in turn a license check, a computer
 * restriction, a zero-limit rule, a concurrent-session limit, an IP restriction and an
 * account-disabled check. SessionCheck drives this flow and returns a ResultItem whose Data is a
 * MultiSessionResponseDto holding the verdict, a user-facing message, MFA settings and sometimes
 * the denial type. GetSessionList holds the session-count rule; SessionCheck calls it with the
 * user's open sessions on other computers. When IsCPUsed is set, limit and restriction denials are
 * stored as activity-denied rows; otherwise the denial type is returned in the response.
 * GetTotalSessionsInfo and GetPaginationData pass reporting queries through to the sessions
 * repository, and the latter turns rows into an Excel export when pagination is off.
 */
namespace SessionLimit.Data.Business.Services;

using System.Net;
using AutoMapper;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using SessionLimit.Web.Common.Extensions;
using Newtonsoft.Json;

public class SessionService : ISessionService
{
    private readonly IMapper _mapper;
    private readonly IComputersRepository _computersRepository;
    private readonly ISessionsRepository _sessionsRepository;
    private readonly IActivityDeniedLogsRepository _activityDeniedLogsRepository;
    /// <summary>
    /// Its UserPolicies result carries the effective Policy plus the User or ADObject it came from,
    /// which SessionCheck reads to decide whether limits apply at all.
    /// </summary>
    private readonly IPolicyUserMapsService _policiesMapsService;
    private readonly IUsersRepository _usersRepository;
    /// <summary>
    /// Serves as the fallback source for users and computers missing from the repositories, and
    /// builds the id set (IdResult) that MFA lookups need.
    /// </summary>
    private readonly IDomainService _domainsService;
    private readonly IADObjectMapsRepository _aDObjectMapsRepository;
    private readonly IMfaMapsService _mfaMapsService;
    private readonly IDomainsRepository _domainsRepository;
    private readonly IMfaValidationsService _mfaValidationsService;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Not injected: the constructor builds it from the settings service, and it sends the syslog
    /// entries written on denial paths.
    /// </summary>
    private LogService _logService;

    private readonly ISettingsService _settingsService;

    public SessionService(IMapper mapper,
        IComputersRepository computersRepository,
        ISessionsRepository sessionsRepository,
        IActivityDeniedLogsRepository activityDeniedLogsRepository,
        IPolicyUserMapsService policiesMapsService,
        IUsersRepository usersRepository,
        IDomainService domainsService,
        IADObjectMapsRepository aDObjectMapsRepository,
        IMfaMapsService mfaMapsService,
        IDomainsRepository domainsRepository,
        IMfaValidationsService mfaValidationsService,
        ILicenseService licenseService,
        ISettingsService settingsService)
    {
        _mapper = mapper;
        _computersRepository = computersRepository;
        _sessionsRepository = sessionsRepository;
        _activityDeniedLogsRepository = activityDeniedLogsRepository;
        _policiesMapsService = policiesMapsService;
        _usersRepository = usersRepository;
        _domainsService = domainsService;
        _aDObjectMapsRepository = aDObjectMapsRepository;
        _mfaMapsService = mfaMapsService;
        _domainsRepository = domainsRepository;
        _mfaValidationsService = mfaValidationsService;
        _licenseService = licenseService;
        _settingsService = settingsService;
        // This line must run after _settingsService is assigned, because it reads that field.
        _logService = new LogService(_settingsService);
    }

    /// <summary>
    /// Returns IsOk false only when the user, the computer domain or the id set cannot be resolved,
    /// or when an exception occurs; the status code is OK in every case. The logon verdict is in
    /// Data.IsLogonAllowed. If pIdResponseItem is supplied, it is used as is and the IdResult
    /// lookup is skipped.
    /// </summary>
    public async Task<ResultItem> SessionCheck(MultiLogonRequestDto pMultiLogonRequestDto, IdResponseDto? pIdResponseItem = null)
    {
        // The result starts as not-ok, and each path that reaches a verdict sets IsOk to true
        // before it returns.
        ResultItem result = new ResultItem(false, null, "", HttpStatusCode.OK, "");
        MultiSessionResponseDto resSessionList = new MultiSessionResponseDto();
        // This is set only on paths where IsCPUsed is false, so that the denial type reaches the
        // caller in the response instead of being stored as a denied-activity row.
        long? oAccessDeniedTypeScopeId = null;
        try
        {
            #region Lisans kontrolü
            // An invalid license turns enforcement off rather than locking users out: the logon is
            // allowed with MFA disabled and no policy is read.
            var licenseResult = await _licenseService.CheckLicenseAsync();

            if (!licenseResult.IsLicenseValid)
            {
                result.Data = new MultiSessionResponseDto(new MfaSettingsResponseDto
                {
                    Authenticator = false,
                    Sms = false,
                    MfaEnabled = false
                },
                 isLogonAllowed: true,
                 pMessage: string.Empty);

                result.IsOk = true;

                return result;
            }
            #endregion

            IdResponseDto oItem = new IdResponseDto();

            string[] includes = ["Domain"];
            // The user is matched by SID among rows that are not deleted.
            t_Users oUserData = await _usersRepository.Get(a => a.IsDeleted == 0 && a.ObjectSid == pMultiLogonRequestDto.UserSid, includes);

            // Each domain is matched against both FQDN and NetBIOS, so the request may carry
            // either form; the first non-deleted match wins.
            List<t_Domains> lDomain = await _domainsRepository.SetCacheDomain();
            t_Domains oComputerDomain = lDomain.FirstOrDefault(a => a.IsDeleted == 0
            && (a.FQDN == pMultiLogonRequestDto.ComputerDomainFQDN || a.NetBIOS == pMultiLogonRequestDto.ComputerDomainFQDN));

            t_Domains oUserDomain = lDomain.FirstOrDefault(a => a.IsDeleted == 0
            && (a.FQDN == pMultiLogonRequestDto.UserDomainFQDN || a.NetBIOS == pMultiLogonRequestDto.UserDomainFQDN));

            // A user missing locally is fetched through the domain service using the user's
            // domain; if that also fails, no verdict is produced.
            if (oUserData == null)
            {
                oUserData = await _domainsService.GetUserItemCache(new ADUserRequestDto { UserSID = pMultiLogonRequestDto.UserSid }, oUserDomain);

                if (oUserData == null)
                {
                    LogHelper.Instance.Write($"User ve Domian bilgisi temin edilemedi.", 9015, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    return new ResultItem(false, null, "oUserData", HttpStatusCode.OK, "");
                }
            }

            string[] includes7 = ["ADObjectMaps"];

            // The computer domain is required because the computer lookup below filters by its Id.
            if (oComputerDomain == null)
                return new ResultItem(false, null, "oComputerDomain null", HttpStatusCode.OK, "");

            // ComputerUId is matched only inside the computer's domain, so the same UId in another
            // domain does not count.
            t_Computers oComputerData = await _computersRepository.Get(a => a.ComputerUId == pMultiLogonRequestDto.ComputerUId && a.IsDeleted == 0 && a.DomainId == oComputerDomain.Id, includes7);

            if (oComputerData == null)
            {
                // IsUpdateLastHeartBeat is false, so this fallback lookup does not record a
                // heartbeat.
                oComputerData = await _domainsService.GetComputerItemCache(new ComputerCrudDto
                {
                    ADComputerRequestDto = new ADComputerRequestDto
                    {
                        ComputerName = pMultiLogonRequestDto.ComputerName,
                        ComputerUId = pMultiLogonRequestDto.ComputerUId,
                    },
                    IsUpdateLastHeartBeat = false,
                    Domains = oComputerDomain
                });

                // A computer that still cannot be resolved gets a verdict that allows the logon
                // with MFA off, and IsOk is true so that the caller acts on it.
                if (oComputerData == null)
                {
                    result.IsOk = true;

                    // The conditional operator binds more loosely than +, so the blank lines and
                    // AgentLoggedOut are appended only in the branch where IsCPUsed is false.
                    string message = pMultiLogonRequestDto.IsCPUsed ? MessageConstants.AgentComputerInformationNotRetrieved : MessageConstants.AgentComputerInformationNotRetrieved
                    + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                    var mfaSettings = new MfaSettingsResponseDto
                    {
                        Authenticator = false,
                        Sms = false,
                        MfaEnabled = false
                    };

                    result.Data = new MultiSessionResponseDto(
                        mfaSettings,
                        isLogonAllowed: true,
                        pMessage: message
                    );


                    return await Task.FromResult(result);
                }
            }

            // The notification settings are fetched once here and reused by every message override
            // further down.
            var generalMessageItem = await _settingsService.GetSettingsByGuid(SettingsType.GeneralNotificationSettings);

            // The id set supplies UserDomainId and UserId to each UserMfas call below; a null
            // result ends the check without a verdict.
            if (pIdResponseItem == null)
            {
                oItem = await _domainsService.IdResult(new ADUserComputerMapDto
                {
                    ComputerInfo = new ADComputerRequestDto
                    {
                        ComputerName = oComputerData.Name,
                        ComputerUId = oComputerData.ComputerUId,
                        IPAddress = oComputerData.IpAddress
                    },

                    UserInfo = new ADUserRequestDto
                    {
                        SamAccountName = oUserData.SamAccountName
                    },

                    UserDomainFQDN = oUserDomain.FQDN,
                    ComputerDomainFQDN = oComputerDomain.FQDN
                }, false);

                if (oItem == null)
                {
                    return new ResultItem(false, null, "oItem", HttpStatusCode.OK, "");
                }

                // UserId is overwritten with the local user row's Id, whatever IdResult returned.
                oItem.UserId = oUserData.Id;
            }
            else
            {
                oItem = pIdResponseItem;
            }

            // When the agent sends both a logon id and a positive MfaValidationId, the validation
            // is tied to that logon before any policy check, so this happens even if the logon is
            // later denied.
            if (pMultiLogonRequestDto.LogonUniqueId.IsNotNullOrEmpty())
            {
                if (pMultiLogonRequestDto.MfaValidationId != null && pMultiLogonRequestDto.MfaValidationId > 0)
                    await _mfaValidationsService.MfaSessionSet(pMultiLogonRequestDto.MfaValidationId.GetValueOrDefault(), null, pMultiLogonRequestDto.LogonUniqueId);
            }

            var oUserPolicy = await _policiesMapsService.UserPolicies(oUserData.Id);

            // With no policy, a disabled policy, or a user or directory object marked unprotected,
            // limits are not enforced. The logon is allowed, MFA settings still apply, and the
            // DisableUser message is returned.
            if (oUserPolicy == null || (oUserPolicy != null && (!oUserPolicy.Policy.EnableValue
                || (oUserPolicy.User != null && oUserPolicy.User.UserTypeScopeId == (long)UserTypeEnum.Unprotected)
                || (oUserPolicy.ADObject != null && oUserPolicy.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected))))
            {
                MfaSettingsResponseDto userMfa = await _mfaMapsService.UserMfas(new MfaInfoDto
                {
                    ComputerId = oComputerData.Id,
                    DomainId = oItem.UserDomainId,
                    UserId = oItem.UserId,
                    IsRemote = pMultiLogonRequestDto.IsRemote,
                    LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                    MfaValidationId = pMultiLogonRequestDto.MfaValidationId
                });

                result.IsOk = true;

                bool isLogonAllowed = true;
                result.Data = new MultiSessionResponseDto(
                            mfaSettingsResponseDto: userMfa,
                            isLogonAllowed: isLogonAllowed,
                            pMessage: MessageConstants.DisableUser);

                return await Task.FromResult(result);
            }

            // From here on oUserPolicy is known to be non-null, enabled and protected.
            t_Policies oPolicyData = oUserPolicy.Policy;

            string[] includes3 = ["Computer"];
            // Directory-object maps are matched by ComputerUId only, not by domain, and they give
            // the computer's group memberships used by the computer restriction below.
            List<t_ADObjectMaps> oComputerData2 = await _aDObjectMapsRepository.GetList(
                a => a.IsDeleted == 0 && a.Computer.IsDeleted == 0 && a.Computer.ComputerUId == pMultiLogonRequestDto.ComputerUId, includes3);

            // Unlike the earlier unresolved-computer case, this response denies the logon, again
            // with MFA off.
            if (oComputerData2 == null || !oComputerData2.Any())
            {
                result.IsOk = true;

                string message = pMultiLogonRequestDto.IsCPUsed ? MessageConstants.AgentComputerInformationNotRetrieved : MessageConstants.AgentComputerInformationNotRetrieved
                + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                var mfaSettings = new MfaSettingsResponseDto
                {
                    Authenticator = false,
                    Sms = false,
                    MfaEnabled = false
                };

                result.Data = new MultiSessionResponseDto(
                    mfaSettings,
                    isLogonAllowed: false,
                    pMessage: message
                );

                return await Task.FromResult(result);
            }

            // The logon is denied when any map lacks its Computer, or when the policy lists
            // computer maps and none of them grants the current logon type, either to the first
            // map's computer directly or to one of its directory objects. For example, if the
            // policy maps computer 7 with only InteractiveLimitEnabled and no matching directory
            // object exists, a remote logon to computer 7 is denied; a policy with no computer
            // maps skips this restriction.
            if (oComputerData == null || oComputerData2.Any(a => a.Computer == null) || (oUserPolicy.Policy.PolicyComputerMaps.Count > 0
            && !oUserPolicy.Policy.PolicyComputerMaps.Where(a => a.Computer != null).Any(b => b.ComputerId == oComputerData2.FirstOrDefault().Computer.Id
            && ((pMultiLogonRequestDto.IsRemote && b.RemoteLimitEnabled)
            || (!pMultiLogonRequestDto.IsRemote && b.InteractiveLimitEnabled)))
            && !oUserPolicy.Policy.PolicyComputerMaps.Where(a => a.ADObject != null).Any(b => oComputerData2.Any(c => c.ADObjectId == b.ADObjectId
            && ((pMultiLogonRequestDto.IsRemote && b.RemoteLimitEnabled)
            || (!pMultiLogonRequestDto.IsRemote && b.InteractiveLimitEnabled))))))
            {
                // With IsCPUsed the denial is stored as a row; otherwise only its type is returned
                // in the response. The syslog entry below is sent in both cases.
                if (pMultiLogonRequestDto.IsCPUsed)
                {
                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                    {
                        ActivityTypeScopeId = (long)AccessDeniedEnum.CannotLogin,
                        ComputerId = oComputerData.Id,
                        IsDeleted = 0,
                        CreatedBy = Guid.NewGuid(),
                        CreatedAt = DateTime.UtcNow,
                        UserId = oUserData.Id,
                        IPAddress = pMultiLogonRequestDto.IpAddress,
                        LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                        IsRemote = pMultiLogonRequestDto.IsRemote
                    });
                }
                else
                {
                    oAccessDeniedTypeScopeId = (long)AccessDeniedEnum.CannotLogin;
                }

                await _logService.AddSyslog(SysEventLogChildEnum.LogComputerRestrictionOperations, new SendSyslogMessageDto
                {
                    ScopeId = AccessDeniedEnum.CannotLogin.ToString("D"),
                    IpAddress = pMultiLogonRequestDto.IpAddress,
                    ComputerName = oComputerDomain.NetBIOS + "/" + oComputerData.Name,
                    LogonType = pMultiLogonRequestDto.IsRemote ? "Remote" : "Interactive",
                    SamAccountName = oUserDomain.NetBIOS + "/" + oUserData.SamAccountName
                }, "SS-292");


                result.IsOk = true;

                // This default is replaced by the ComputerRestriction text for
                // SessionHelper.Language when the settings hold a non-empty one.
                string message = pMultiLogonRequestDto.IsCPUsed ? MessageConstants.AgentNotHavePermissionToAccessThisComputer : MessageConstants.AgentNotHavePermissionToAccessThisComputer
                    + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                {
                    // The settings JSON holds a list of per-language entries. The first entry
                    // whose LanguageCode equals SessionHelper.Language is used, and if none
                    // matches the default message stays.
                    List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();

                    GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                    if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.ComputerRestriction.IsNotNullOrEmpty())
                    {
                        message = oGeneralNotificationSetting.ComputerRestriction.Trim();
                    }
                }
            
                var mfaSettings = new MfaSettingsResponseDto
                {
                    Authenticator = false,
                    Sms = false,
                    MfaEnabled = false
                };

                result.Data = new MultiSessionResponseDto(
                    mfaSettings,
                    isLogonAllowed: false,
                    pMessage: message,
                    pAccessDeniedTypeScopeId: oAccessDeniedTypeScopeId
                );
                return await Task.FromResult(result);
            }

            // An enabled limit of 0 for the requested logon type blocks every logon of that type,
            // whatever sessions exist; for example, RemoteLimitEnabled with RemoteLimit 0 denies
            // each remote logon.
            if ((oPolicyData.RemoteLimitEnabled && oPolicyData.RemoteLimit == 0 && pMultiLogonRequestDto.IsRemote)
                || (oPolicyData.InteractiveLimitEnabled && oPolicyData.InteractiveLimit == 0 && !pMultiLogonRequestDto.IsRemote))
            {
                if (pMultiLogonRequestDto.IsCPUsed)
                {
                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                    {
                        ActivityTypeScopeId = (long)AccessDeniedEnum.RemoteLimitZero,
                        ComputerId = oComputerData.Id,
                        IsDeleted = 0,
                        CreatedBy = Guid.NewGuid(),
                        CreatedAt = DateTime.UtcNow,
                        UserId = oUserData.Id,
                        IPAddress = pMultiLogonRequestDto.IpAddress,
                        LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                        IsRemote = pMultiLogonRequestDto.IsRemote
                    });
                }
                else
                {
                    oAccessDeniedTypeScopeId = (long)AccessDeniedEnum.RemoteLimitZero;
                }

                await _logService.AddSyslog(SysEventLogChildEnum.LogMultilogonOperations, new SendSyslogMessageDto
                {
                    ScopeId = AccessDeniedEnum.RemoteLimitZero.ToString("D"),
                    IpAddress = pMultiLogonRequestDto.IpAddress,
                    ComputerName = oComputerDomain.NetBIOS + "/" + oComputerData.Name,
                    LogonType = pMultiLogonRequestDto.IsRemote ? "Remote" : "Interactive",
                    SamAccountName = oUserDomain.NetBIOS + "/" + oUserData.SamAccountName
                }, "SS-356");


                result.IsOk = true;

                // The interpolated form puts a space before AgentLoggedOut after the blank line;
                // the override below may replace the whole text with the language's
                // MultilogonMessage.
                string message = pMultiLogonRequestDto.IsCPUsed ? MessageConstants.AgentCannotLogin
                    : $"{MessageConstants.AgentCannotLogin}{Environment.NewLine}{Environment.NewLine} {MessageConstants.AgentLoggedOut}";

                if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                {
                    List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                    GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                    if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.MultilogonMessage.IsNotNullOrEmpty())
                    {
                        message = oGeneralNotificationSetting.MultilogonMessage.Trim();
                    }
                }
                var mfaSettings = new MfaSettingsResponseDto
                {
                    Authenticator = false,
                    Sms = false,
                    MfaEnabled = false
                };

                result.Data = new MultiSessionResponseDto(
                    mfaSettings,
                    isLogonAllowed: false,
                    pMessage: message,
                    pAccessDeniedTypeScopeId: oAccessDeniedTypeScopeId
                );

                return await Task.FromResult(result);
            }

            string[] includes2 = ["Computer", "Events", "Domain"];
            // Only open, online, non-deleted sessions of this user on other computers are counted,
            // so sessions on the computer being logged on to never count against the limit.
            List<t_Sessions> lSessionData = await _sessionsRepository.GetList(
                a => a.IsOffline == false
                && a.SessionEnd == null
                && a.UserId == oUserData.Id
                && a.ComputerId != oComputerData.Id
                && a.IsDeleted == 0
                && a.Computer.IsDeleted == 0
                && a.Domain.IsDeleted == 0, includes2);

            // With no other open sessions the limit cannot be exceeded, so the logon is allowed
            // and only the MFA settings are needed.
            if (lSessionData == null || !lSessionData.Any())
            {
                MfaSettingsResponseDto userMfa = await _mfaMapsService.UserMfas(new MfaInfoDto
                {
                    ComputerId = oComputerData.Id,
                    DomainId = oItem.UserDomainId,
                    UserId = oItem.UserId,
                    IsRemote = pMultiLogonRequestDto.IsRemote,
                    LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                    MfaValidationId = pMultiLogonRequestDto.MfaValidationId
                });
                resSessionList.MfaSettings = userMfa;
                resSessionList.IsLogonAllowed = true;
            }
            else
            {
                // The user's open session on this computer, if any, provides the start time and
                // logon id that GetSessionList uses to let an earlier session keep priority over
                // newer ones elsewhere.
                var currentSession = await _sessionsRepository.Get(a => a.IsOffline == false
                && a.SessionEnd == null
                && a.UserId == oUserData.Id
                && a.ComputerId == oComputerData.Id
                && a.IsDeleted == 0, (string[]?)null);


                resSessionList = await GetSessionList(new GetSessionListRequestDto
                {
                    SessionList = lSessionData.ToList(),
                    Policy = oPolicyData,
                    IsRemote = pMultiLogonRequestDto.IsRemote,
                    IsCPUsed = pMultiLogonRequestDto.IsCPUsed,
                    CurrentSessionStart = currentSession?.SessionStart,
                    LogonUniqueId = currentSession?.LogonUniqueId
                });
                // A session-limit denial is logged as MaximumOpenSessionReached. Only the IsCPUsed
                // path writes the denied-activity row and the syslog entry.
                if (!resSessionList.IsLogonAllowed && pMultiLogonRequestDto.IsCPUsed)
                {
                    await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                    {
                        UserId = oUserData.Id,
                        ActivityTypeScopeId = (long)AccessDeniedEnum.MaximumOpenSessionReached,
                        ComputerId = oComputerData.Id,
                        IsDeleted = 0,
                        CreatedBy = Guid.NewGuid(),
                        CreatedAt = DateTime.UtcNow,
                        IPAddress = pMultiLogonRequestDto.IpAddress,
                        LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                        IsRemote = pMultiLogonRequestDto.IsRemote
                    });

                    await _logService.AddSyslog(SysEventLogChildEnum.LogMultilogonOperations, new SendSyslogMessageDto
                    {
                        ScopeId = AccessDeniedEnum.MaximumOpenSessionReached.ToString("D"),
                        IpAddress = pMultiLogonRequestDto.IpAddress,
                        ComputerName = oComputerDomain.NetBIOS + "/" + oComputerData.Name,
                        LogonType = pMultiLogonRequestDto.IsRemote ? "Remote" : "Interactive",
                        SamAccountName = oUserDomain.NetBIOS + "/" + oUserData.SamAccountName
                    }, "SS-443");

                    resSessionList.AccessDeniedTypeScopeId = (long)AccessDeniedEnum.MaximumOpenSessionReached;
                }
                else if (resSessionList.IsLogonAllowed)
                {
                    MfaSettingsResponseDto userMfa = await _mfaMapsService.UserMfas(new MfaInfoDto
                    {
                        ComputerId = oComputerData.Id,
                        DomainId = oItem.UserDomainId,
                        UserId = oItem.UserId,
                        IsRemote = pMultiLogonRequestDto.IsRemote,
                        LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                        MfaValidationId = pMultiLogonRequestDto.MfaValidationId
                    });
                    resSessionList.MfaSettings = userMfa;
                }
                else
                {
                    // A session-limit denial without IsCPUsed gets no row and no syslog entry,
                    // only the denial type in the response.
                    resSessionList.AccessDeniedTypeScopeId = (long)AccessDeniedEnum.MaximumOpenSessionReached;
                }
            }

            // IP rules are checked only after every earlier check has allowed the logon; a policy
            // without IP rules does not restrict by address.
            if (resSessionList.IsLogonAllowed)
            {
                if (oPolicyData.IPPolicies != null && oPolicyData.IPPolicies.Count > 0)
                {
                    // The flag starts from the current verdict, and the loop stops at the first
                    // rule that grants one of the client's addresses for this logon type.
                    bool isPositologonAllowed = resSessionList.IsLogonAllowed;
                    foreach (var ipRange in oPolicyData.IPPolicies)
                    {
                        // A SpecifiedIP rule matches when any client address equals IPRangeStart
                        // exactly and the rule enables the current logon type.
                        if (ipRange.IPTypeScopeId == (long)IPTypeScopeEnum.SpecifiedIP)
                        {
                            isPositologonAllowed = resSessionList.IsLogonAllowed && pMultiLogonRequestDto.IPAddresses.Any(a => a == ipRange.IPRangeStart)
                                && ((pMultiLogonRequestDto.IsRemote && ipRange.RemoteLimitEnabled)
                                || (!pMultiLogonRequestDto.IsRemote && ipRange.InteractiveLimitEnabled));

                            if (isPositologonAllowed)
                                break;
                        }
                        else if (ipRange.IPTypeScopeId == (long)IPTypeScopeEnum.IPRange)
                        {
                            // An IPRange rule tests each address against the span from
                            // IPRangeStart to IPRangeEnd, so one address inside the range with the
                            // logon type enabled is enough.
                            foreach (string ip in pMultiLogonRequestDto.IPAddresses)
                            {
                                isPositologonAllowed = resSessionList.IsLogonAllowed && ip.IsInRange(ipRange.IPRangeStart, ipRange.IPRangeEnd)
                                    && ((pMultiLogonRequestDto.IsRemote && ipRange.RemoteLimitEnabled)
                                    || (!pMultiLogonRequestDto.IsRemote && ipRange.InteractiveLimitEnabled));

                                if (isPositologonAllowed)
                                    break;
                            }
                        }
                        else
                        {
                            foreach (string ip in pMultiLogonRequestDto.IPAddresses)
                            {
                                if (ip.IsInRange(ipRange.IPRangeStart + "/" + ipRange.IPSubnetRange))
                                {
                                    isPositologonAllowed = resSessionList.IsLogonAllowed && ip.IsInRange(ipRange.IPRangeStart + "/" + ipRange.IPSubnetRange)
                                    && ((pMultiLogonRequestDto.IsRemote && ipRange.RemoteLimitEnabled)
                                    || (!pMultiLogonRequestDto.IsRemote && ipRange.InteractiveLimitEnabled));

                                    if (isPositologonAllowed)
                                        break;
                                }
                            }
                        }

                        if (isPositologonAllowed)
                            break;
                    }

                    // When no rule grants access, the logon is denied as IPIsNotAllowed. The row
                    // is written only with IsCPUsed, the denial type is returned only without it,
                    // and the syslog entry is sent either way.
                    if (!isPositologonAllowed)
                    {
                        resSessionList.IsLogonAllowed = isPositologonAllowed;
                        if (!resSessionList.IsLogonAllowed && pMultiLogonRequestDto.IsCPUsed)
                        {
                            await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                            {
                                UserId = oUserData.Id,
                                ActivityTypeScopeId = (long)AccessDeniedEnum.IPIsNotAllowed,
                                ComputerId = oComputerData.Id,
                                IsDeleted = 0,
                                CreatedBy = Guid.NewGuid(),
                                CreatedAt = DateTime.UtcNow,
                                IPAddress = pMultiLogonRequestDto.IpAddress,
                                LogonUniqueId = pMultiLogonRequestDto.LogonUniqueId,
                                IsRemote = pMultiLogonRequestDto.IsRemote
                            });
                        }
                        else
                        {
                            resSessionList.AccessDeniedTypeScopeId = (long)AccessDeniedEnum.IPIsNotAllowed;
                        }

                        await _logService.AddSyslog(SysEventLogChildEnum.LogIPRestrictionOperations, new SendSyslogMessageDto
                        {
                            ScopeId = AccessDeniedEnum.IPIsNotAllowed.ToString("D"),
                            IpAddress = pMultiLogonRequestDto.IpAddress,
                            ComputerName = oComputerDomain.NetBIOS + "/" + oComputerData.Name,
                            LogonType = pMultiLogonRequestDto.IsRemote ? "Remote" : "Interactive",
                            SamAccountName = oUserDomain.NetBIOS + "/" + oUserData.SamAccountName
                        }, "SS-533");
                    }
                }

                // This covers only denials reached after the IP check; the message becomes the
                // computer-restriction text, localized when the settings supply one.
                if (!resSessionList.IsLogonAllowed)
                {
                    resSessionList.Message = MessageConstants.AgentNotHavePermissionToAccessThisComputer;

                    if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                    {
                        List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                        GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                        if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.ComputerRestriction.IsNotNullOrEmpty())
                        {
                            resSessionList.Message = oGeneralNotificationSetting.ComputerRestriction.Trim();
                        }
                    }
                }
            }

            // A user whose directory account is marked disabled is denied last, so this overrides
            // any allowed verdict from the steps above; a null IsADEnabled leaves the verdict
            // unchanged.
            if (oUserData.IsADEnabled.HasValue && !oUserData.IsADEnabled.Value)
            {
                resSessionList.IsLogonAllowed = false;
                resSessionList.Message = MessageConstants.DisableUser;
            }

            // The response holds the session-limit, IP and account-disabled outcomes combined.
            result.IsOk = true;
            result.Data = resSessionList;
            return await Task.FromResult(result);
        }
        catch (Exception ex)
        {
            // Any exception is logged and returned as IsOk false with status OK, so the caller
            // gets no verdict.
            LogHelper.Instance.Write(ex.ToString(), 2151, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            return new ResultItem(false, null, "Exception!!!", HttpStatusCode.OK, "");
        }
    }

    /// <summary>
    /// Applies the session-count rule for one logon type to the sessions passed in (from
    /// SessionCheck, the user's open sessions on other computers). A denial fills Message and, in
    /// two branches, SessionResponseList with the user's same-type sessions.
    /// </summary>
    public async Task<MultiSessionResponseDto> GetSessionList(GetSessionListRequestDto pRequestDto)
    {
        MultiSessionResponseDto oMultiSessionResponse = new MultiSessionResponseDto();

        try
        { 
            var generalMessageItem = await _settingsService.GetSettingsByGuid(SettingsType.GeneralNotificationSettings);

            // Catches zero or negative enabled limits. Because SessionCheck has already returned
            // on a limit of zero, only a negative limit reaches this branch from there.
            if ((pRequestDto.IsRemote && pRequestDto.Policy.RemoteLimit <= 0 && pRequestDto.Policy.RemoteLimitEnabled) || 
            (!pRequestDto.IsRemote && pRequestDto.Policy.InteractiveLimit <= 0 && pRequestDto.Policy.InteractiveLimitEnabled))
            {
                oMultiSessionResponse.IsLogonAllowed = false;
                oMultiSessionResponse.Message = pRequestDto.IsCPUsed ? MessageConstants.AgentCannotLogin : $"{MessageConstants.AgentCannotLogin}{Environment.NewLine}{Environment.NewLine} {MessageConstants.AgentLoggedOut}";

                if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                {
                    List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                    GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                    if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.MultilogonMessage.IsNotNullOrEmpty())
                    {
                        oMultiSessionResponse.Message = oGeneralNotificationSetting.MultilogonMessage.Trim();
                    }
                }

                return await Task.FromResult(oMultiSessionResponse);
            }

            // Both counts cover the whole list, and each comparison below uses the count that
            // matches the requested logon type.
            int remoteSessionCount = pRequestDto.SessionList.Where(a => a.IsRemote).Count();
            int interactiveSessionCount = pRequestDto.SessionList.Where(a => !a.IsRemote).Count();
            // A disabled limit for the requested logon type allows the logon, whatever the counts
            // are.
            if ((pRequestDto.IsRemote && !pRequestDto.Policy.RemoteLimitEnabled) || (!pRequestDto.Policy.InteractiveLimitEnabled && !pRequestDto.IsRemote))
            {
                oMultiSessionResponse.IsLogonAllowed = true;
            }
            else if ((pRequestDto.Policy.RemoteLimitEnabled && pRequestDto.IsRemote && remoteSessionCount < pRequestDto.Policy.RemoteLimit)
            || (pRequestDto.Policy.InteractiveLimitEnabled && !pRequestDto.IsRemote && interactiveSessionCount < pRequestDto.Policy.InteractiveLimit))
            {
                // This branch is reached when the count for the logon type is below its enabled
                // limit. For example, with RemoteLimit 2, a remote logon and one remote session
                // elsewhere, 1 < 2 and the logon is allowed.
                if (remoteSessionCount < pRequestDto.Policy.RemoteLimit)
                {
                    oMultiSessionResponse.IsLogonAllowed = true;
                }
                else if (interactiveSessionCount < pRequestDto.Policy.InteractiveLimit)
                {
                    oMultiSessionResponse.IsLogonAllowed = true;
                }
                else if (pRequestDto.CurrentSessionStart != null && pRequestDto.SessionList.Any(a => a.SessionStart > pRequestDto.CurrentSessionStart))
                {
                    oMultiSessionResponse.IsLogonAllowed = true;
                }
                else
                {
                    oMultiSessionResponse.IsLogonAllowed = false;
                    oMultiSessionResponse.Message = pRequestDto.IsCPUsed ? MessageConstants.AgentYouCannotLoginMultiSessionLimit : MessageConstants.AgentYouCannotLoginMultiSessionLimit
                    + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                    if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                    {
                        List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                        GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                        if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.MultilogonMessage.IsNotNullOrEmpty())
                        {
                            oMultiSessionResponse.Message = oGeneralNotificationSetting.MultilogonMessage.Trim();
                        }
                    }
                }
            }
            else if (pRequestDto.CurrentSessionStart != null && pRequestDto.SessionList.Any(a => a.SessionStart > pRequestDto.CurrentSessionStart))
            {
                // Here the limit is reached, but the session on this computer started before at
                // least one session elsewhere. For example, with InteractiveLimit 1, one
                // interactive session elsewhere started at 10:05 and this computer's session
                // started at 10:00, the count 1 is not below 1, but 10:05 is later than 10:00. The
                // logon is then allowed unless a denied-activity row already exists for this
                // session's LogonUniqueId.
                if (pRequestDto.LogonUniqueId != string.Empty && (await _activityDeniedLogsRepository.Get(a => a.LogonUniqueId == pRequestDto.LogonUniqueId)) != null)
                {
                    // Only sessions of the same logon type are listed, mapped to
                    // SessionResponseDto so the user sees which sessions hold the limit.
                    foreach (var item in pRequestDto.SessionList.Where(a => a.IsRemote == pRequestDto.IsRemote))
                    {
                        oMultiSessionResponse.SessionResponseList.Add(_mapper.Map<SessionResponseDto>(item));
                    }

                    oMultiSessionResponse.IsLogonAllowed = false;
                    oMultiSessionResponse.Message = pRequestDto.IsCPUsed ? MessageConstants.AgentYouCannotLoginMultiSessionLimit : MessageConstants.AgentYouCannotLoginMultiSessionLimit
                    + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                    if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                    {
                        List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                        GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                        if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.MultilogonMessage.IsNotNullOrEmpty())
                        {
                            oMultiSessionResponse.Message = oGeneralNotificationSetting.MultilogonMessage.Trim();
                        }
                    }
                }
                else
                {
                    oMultiSessionResponse.IsLogonAllowed = true;
                }
            }
            else
            {
                // The limit is reached and no earlier session on this computer gives priority, so
                // the logon is denied and the same-type sessions are listed.
                foreach (var item in pRequestDto.SessionList.Where(a => a.IsRemote == pRequestDto.IsRemote))
                {
                    oMultiSessionResponse.SessionResponseList.Add(_mapper.Map<SessionResponseDto>(item));
                }

                oMultiSessionResponse.IsLogonAllowed = false;
                oMultiSessionResponse.Message = pRequestDto.IsCPUsed ? MessageConstants.AgentYouCannotLoginMultiSessionLimit : MessageConstants.AgentYouCannotLoginMultiSessionLimit
                    + Environment.NewLine + Environment.NewLine + MessageConstants.AgentLoggedOut;

                if (generalMessageItem != null && generalMessageItem.IsOk && generalMessageItem.Data != null)
                {
                    List<GeneralNotificationSettingsDto> lGeneralNotificationSettings = ((t_SettingsDto)generalMessageItem.Data).JSON.Deserialize<List<GeneralNotificationSettingsDto>>();
                    GeneralNotificationSettingsDto oGeneralNotificationSetting = lGeneralNotificationSettings.Any(p => p.LanguageCode == SessionHelper.Language) ? lGeneralNotificationSettings.FirstOrDefault(p => p.LanguageCode == SessionHelper.Language) : null;

                    if (oGeneralNotificationSetting != null && oGeneralNotificationSetting.MultilogonMessage.IsNotNullOrEmpty())
                    {
                        oMultiSessionResponse.Message = oGeneralNotificationSetting.MultilogonMessage.Trim();
                    }
                }
            }

            return await Task.FromResult(oMultiSessionResponse);
        }
        catch (Exception ex)
        {
            // On an exception the response is returned as built so far instead of being rethrown.
            LogHelper.Instance.Write(ex.ToString(), 2152, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            return oMultiSessionResponse;
        }
    }

    /// <summary>
    /// Passes the repository's result through, and on an exception logs it and returns a not-ok
    /// result with status OK.
    /// </summary>
    public async Task<ResultItem> GetTotalSessionsInfo()
    {
        try
        {
            return await _sessionsRepository.GetTotalSessionsInfo();
        }
        catch (Exception ex)
        {
            LogHelper.Instance.Write(ex.ToString(), 8041, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return new ResultItem(false, null, "", HttpStatusCode.OK, "");
        }
    }

    /// <summary>
    /// With pagination on, the repository's page is returned unchanged; with it off, the rows are
    /// returned as an Excel export in Data.
    /// </summary>
    public async Task<ResultItem> GetPaginationData(PaginationItem<SessionsSearchDto> pItem, bool pagination, long pUserId, int? timezone)
    {
        try
        {
            var oItem = await _sessionsRepository.GetPaginationData(pItem, pagination, pUserId,timezone);

            if (!pagination)
            {
                // These column headers are handed to the export helper together with the rows.
                string[] headers = new string[] { "LogonType", "ComputerName", "SessionStart", "DomainName", "AgentVersion" };

                // The cast assumes the repository put a PaginationItem<SessionsSearchDto> into
                // Data; any other type throws and ends in the catch below.
                var stream = FileExportHelper.ExportExcel<SessionsSearchDto>(((PaginationItem<SessionsSearchDto>)oItem.Data).Rows.ToList(), headers, "-");

                // Data is replaced by the exported bytes and Message is cleared, so the caller
                // receives only the file content.
                oItem.Data = stream.ToArray();
                oItem.Message = null;
            }

            return oItem;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here, while the other catch blocks log the full
            // exception text.
            LogHelper.Instance.Write(ex.Message, 8061, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
        }
    }
}

/*
 * Manages multi-factor sign-in for the agent and the policy-to-target maps behind it. The
 * agent-facing half works in order. UserMfas reads a cached list of policy maps and decides
 * whether a logon needs a second factor and which factors can be offered. UserMfaSelected and
 * GetMfaValidationId then create or reuse a waiting validation row, sending an SMS code through
 * PostSms or returning an authenticator QR code from GetQrCode. The admin half adds, soft-deletes
 * and lists the map rows that tie a policy to users, groups and organisational units, inside a
 * transaction. All state lives in the injected repositories and the shared cache.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.TFA;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SMS.Provider.Enums;
using SMS.Provider.Extentions;
using SMS.Provider.Item;
using SMS.Provider.Models.Interface;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Transactions;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Data.Business.Services;
/// <summary>
/// Stateless apart from its injected repositories and services, so each call reads and writes
/// through them and the cache, and nothing is kept between calls.
/// </summary>
public class MfaMapsService : IMfaMapsService
{
    private readonly IMapper _mapper;
    private readonly IMfaMapsRepository _mfaMapsRepository;
    private readonly ISessionsRepository _sessionsRepository;
    private readonly IMfaValidationsRepository _mfaValidationsRepository;
    private readonly IMfaKeysRepository _mfaKeysRepository;
    private readonly IUsersRepository _usersRepository;
    private readonly IComputersRepository _computerRepository;
    private readonly ISettingsRepository _settingsRepository;
    private readonly IADObjectsRepository _aDObjectsRepository;
    private readonly IDomainsRepository _domainsRepository;
    private readonly IADObjectsService _aDObjectsService;
    private readonly IADObjectMapsService _aDObjectMapsService;
    private readonly ISettingsService _settingsService;
    private readonly ISmsProvidersService _smsProvidersService;
    private readonly IMfasRepository _mfasRepository;
    /// <summary>
    /// Every dependency is stored as given. The constructor never touches the repositories, so it
    /// has no effect on data.
    /// </summary>
    public MfaMapsService(IMfaMapsRepository mfaMapsRepository, ISessionsRepository sessionsRepository, IMfaValidationsRepository mfaValidationsRepository, IMfaKeysRepository mfaKeysRepository, IUsersRepository usersRepository, IComputersRepository computerRepository, ISettingsRepository settingsRepository, IADObjectsRepository aDObjectsRepository, IDomainsRepository domainsRepository, IMapper mapper, IADObjectsService aDObjectsService, IADObjectMapsService aDObjectMapsService, ISettingsService settingsService, ISmsProvidersService smsProvidersService, IMfasRepository mfasRepository)
    {
        _mfaMapsRepository = mfaMapsRepository;
        _sessionsRepository = sessionsRepository;
        _mfaValidationsRepository = mfaValidationsRepository;
        _mfaKeysRepository = mfaKeysRepository;
        _usersRepository = usersRepository;
        _computerRepository = computerRepository;
        _settingsRepository = settingsRepository;
        _aDObjectsRepository = aDObjectsRepository;
        _domainsRepository = domainsRepository;
        _mapper = mapper;
        _aDObjectsService = aDObjectsService;
        _aDObjectMapsService = aDObjectMapsService;
        _settingsService = settingsService;
        _smsProvidersService = smsProvidersService;
        _mfasRepository = mfasRepository;
    }
    #region User Options
    /// <summary>
    /// Picks the policy that applies to the user and reports whether MFA is needed for this logon
    /// and which factors exist. The cached map list is searched in a fixed priority: a direct user
    /// map first, then an organisational-unit map containing the user, then a group map containing
    /// the user. The first hit wins, so a user found directly is never judged by group or OU
    /// policies.
    /// </summary>
    public async Task<MfaSettingsResponseDto> UserMfas(MfaInfoDto pMfaInfoDto)
    {
        MfaSettingsResponseDto oMfaSettingsResponseDto = new MfaSettingsResponseDto();
        try
        {
            // The cache key is ApplicationStatics.ProcudctGUIDStr plus a fixed suffix. If the
            // cached value is null, the LINQ call on the next line throws and the catch below
            // reports MFA as enabled.
            List<t_MfaMaps> oMfaPolicyUserMaps = CacheHelper.Get<List<t_MfaMaps>>(ApplicationStatics.ProcudctGUIDStr + "_MFAPolicyUserMaps");
            t_MfaMaps oMfaUserMap = oMfaPolicyUserMaps.FirstOrDefault(a => a.User != null && a.User.Id == pMfaInfoDto.UserId && a.User.IsDeleted == 0);
            if (oMfaUserMap == null)
            {
                // Membership is read through the AD object's map rows, so only active memberships
                // (IsDeleted == 0) held on the loaded ADObjectMaps count.
                oMfaUserMap = oMfaPolicyUserMaps.FirstOrDefault(a => a.ADObject != null && a.ADObject.IsDeleted == 0 && a.ADObject.ADObjectTypeScopeId == (long)ADObjectTypeEnum.OrganisationalUnit && a.ADObject.ADObjectMaps.Any(b => b.UserId == pMfaInfoDto.UserId && b.IsDeleted == 0));
                if (oMfaUserMap == null)
                {
                    oMfaUserMap = oMfaPolicyUserMaps.FirstOrDefault(a => a.ADObject != null && a.ADObject.IsDeleted == 0 && a.ADObject.ADObjectTypeScopeId == (long)ADObjectTypeEnum.Group && a.ADObject.ADObjectMaps.Any(b => b.UserId == pMfaInfoDto.UserId && b.IsDeleted == 0));
                }
            }
            // Returns with every factor off when no policy applies, or when the logon kind is
            // switched off in the policy. An interactive logon needs InteractiveMfaEnabled and a
            // remote logon needs RemoteMfaEnabled. The null check is evaluated first, so the later
            // Mfa accesses only run on a found map.
            if (oMfaUserMap == null || (oMfaUserMap != null && !oMfaUserMap.Mfa.InteractiveMfaEnabled && !pMfaInfoDto.IsRemote || !oMfaUserMap.Mfa.RemoteMfaEnabled && pMfaInfoDto.IsRemote))
            {
                oMfaSettingsResponseDto.Sms = false;
                oMfaSettingsResponseDto.MfaEnabled = false;
                oMfaSettingsResponseDto.Authenticator = false;
                oMfaSettingsResponseDto.IsOpenSessionEffect = false;
                return oMfaSettingsResponseDto;
            }
            // Group and OU maps carry no user, so the user row is loaded here; the SMS check below
            // needs its phone.
            if (oMfaUserMap.User == null)
            {
                oMfaUserMap.User = await _usersRepository.Get(a => a.Id == pMfaInfoDto.UserId && a.IsDeleted == 0);
            }
            // Group and OU maps have no UserId, so the requesting user's id is set before
            // GetMfaValidationLogonOption filters validations by oMfaUserMap.UserId.
            oMfaUserMap.UserId = pMfaInfoDto.UserId;
            MfaInfoResponseDto oMfaValidationResult = new MfaInfoResponseDto()
            {
                MfaValidationEnabled = true
            };
            if (oMfaValidationResult.MfaValidationEnabled)
            {
                t_Mfas oMfa = oMfaUserMap.Mfa;
                // The guard above leaves exactly one of these two branches to run. The remote
                // branch uses the remote option and day interval, and the interactive branch uses
                // the interactive pair.
                if (pMfaInfoDto.IsRemote && oMfa.RemoteMfaEnabled)
                {
                    oMfaValidationResult.MfaValidationEnabled = await GetMfaValidationLogonOption(oMfa.RemoteLogonOptionType != null ? (TFALogonOptionTypesEnum)oMfa.RemoteLogonOptionType : null, oMfa.RemoteLogonOptionTypeDayInterval, oMfaUserMap, pMfaInfoDto);
                }
                if (!pMfaInfoDto.IsRemote && oMfa.InteractiveMfaEnabled)
                {
                    oMfaValidationResult.MfaValidationEnabled = await GetMfaValidationLogonOption(oMfa.InteractiveLogonOptionType != null ? (TFALogonOptionTypesEnum)oMfa.InteractiveLogonOptionType : null, oMfa.InteractiveLogonOptionTypeDayInterval, oMfaUserMap, pMfaInfoDto);
                }
            }
            // SMS is offered only when all of these hold: the user has a stored phone, it decrypts
            // with the product key and passes CorrectPhoneNumberSeslim, the policy has an SMS
            // provider, and SMS is enabled.
            oMfaSettingsResponseDto.Sms = (oMfaUserMap != null && oMfaUserMap.User != null && !string.IsNullOrEmpty(oMfaUserMap.User.Phone) && oMfaUserMap.User.Phone.ToDecrypt(ApplicationStatics.ProcudctGUIDStr).CorrectPhoneNumberSeslim().IsCorrect) && oMfaUserMap.Mfa.SmsProviderId != null && oMfaUserMap.Mfa.IsSmsEnabled;
            oMfaSettingsResponseDto.MfaEnabled = oMfaValidationResult.MfaValidationEnabled;
            oMfaSettingsResponseDto.Authenticator = oMfaUserMap.Mfa.IsAuthenticationEnabled;
            oMfaSettingsResponseDto.IsOpenSessionEffect = oMfaUserMap.Mfa.IsOpenSessionEffect;
            // The option enums are returned as their numeric values, or null when the policy has
            // no option set for that logon kind.
            oMfaSettingsResponseDto.RemoteOption = oMfaUserMap.Mfa.RemoteLogonOptionType != null ? (long)oMfaUserMap.Mfa.RemoteLogonOptionType : null;
            oMfaSettingsResponseDto.InteractiveOption = oMfaUserMap.Mfa.InteractiveLogonOptionType != null ? (long)oMfaUserMap.Mfa.InteractiveLogonOptionType : null;
            return oMfaSettingsResponseDto;
        }
        catch
        {
            // Any failure while deciding asks for MFA rather than skipping it. The factor flags
            // keep their default values from the new DTO.
            oMfaSettingsResponseDto.MfaEnabled = true;
        }
        return oMfaSettingsResponseDto;
    }
    /// <summary>
    /// Returns true when the user must pass MFA for this logon, judged from earlier validation rows
    /// for the same user and computer. Only rows with status Success or LogonFinished count. A null
    /// option never asks for MFA.
    /// </summary>
    async Task<bool> GetMfaValidationLogonOption(TFALogonOptionTypesEnum? logonOptionType, short? dayInterval, t_MfaMaps oMfaUserMap, MfaInfoDto pMfaInfoDto)
    {
        if (logonOptionType == null)
        {
            return false;
        }
        bool result;
        switch (logonOptionType)
        {
            // Option values not handled below also mean no MFA prompt.
            default:
                result = false;
                break;
            case TFALogonOptionTypesEnum.EveryLogon:
                {
                    // MFA is skipped only while a counted validation on this computer still has an
                    // active session. Once every such session is inactive, the next logon prompts
                    // again.
                    result = (await _mfaValidationsRepository.GetList(a => a.UserId == oMfaUserMap.UserId && (a.StatuScopeId == (long)MfaStatusTypeEnum.Success || a.StatuScopeId == (long)MfaStatusTypeEnum.LogonFinished) && a.IsSessionActive && a.ComputerId == pMfaInfoDto.ComputerId)).FirstOrDefault() == null;
                    break;
                }
            case TFALogonOptionTypesEnum.FirstLogonOfDay:
                {
                    // CreatedAt is written as UTC, so it is shifted by the server's current UTC
                    // offset to compare local calendar days. Example: with a +3 hour offset, a row
                    // created at 22:30 UTC falls on the next local day at 01:30.
                    double utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
                    DateTime today = DateTime.Now.Date;
                    // MFA is skipped when a counted, non-deleted validation on this computer was
                    // created on today's local date; otherwise the first logon of the day prompts.
                    result = (await _mfaValidationsRepository.GetList(a => a.UserId == oMfaUserMap.UserId && a.IsDeleted == 0 && a.ComputerId == pMfaInfoDto.ComputerId && (a.StatuScopeId == (long)MfaStatusTypeEnum.Success || a.StatuScopeId == (long)MfaStatusTypeEnum.LogonFinished) && (a.CreatedAt.AddHours(utcOffset).Date == today && !(a.LogonUniqueId == pMfaInfoDto.LogonUniqueId && a.CreatedAt.AddHours(utcOffset).Date < today)))).FirstOrDefault() == null;
                    break;
                }
            case TFALogonOptionTypesEnum.LogonFromNewMachine:
                {
                    double utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
                    DateTime today = DateTime.Now.Date;
                    // A counted validation with an active session on this computer is enough to
                    // skip MFA. The one row ignored is a row from an earlier local day that
                    // carries this same logon id.
                    result = (await _mfaValidationsRepository.GetList(a => a.UserId == oMfaUserMap.UserId && (a.StatuScopeId == (long)MfaStatusTypeEnum.Success || a.StatuScopeId == (long)MfaStatusTypeEnum.LogonFinished) && a.IsSessionActive && a.ComputerId == pMfaInfoDto.ComputerId && ((a.CreatedAt.AddHours(utcOffset).Date == today) || !(a.LogonUniqueId == pMfaInfoDto.LogonUniqueId && a.CreatedAt.AddHours(utcOffset).Date < today)))).FirstOrDefault() == null;
                    break;
                }
            case TFALogonOptionTypesEnum.DayInterval:
                {
                    // With no interval configured, a 14-day window is used.
                    int dayIntervalValue = dayInterval ?? 14;
                    // A row counts while its creation date plus the interval is still after
                    // today's UTC date. With 14 days, a row created on day 1 counts through day 14
                    // and stops counting on day 15.
                    List<t_MfaValidations> oValidations = await _mfaValidationsRepository.GetList(a => (a.UserId == oMfaUserMap.UserId) && (a.CreatedAt.AddDays(dayIntervalValue).Date > DateTime.UtcNow.Date) && (a.StatuScopeId == (long)MfaStatusTypeEnum.Success || a.StatuScopeId == (long)MfaStatusTypeEnum.LogonFinished) && a.ComputerId == pMfaInfoDto.ComputerId);
                    if (oValidations.Count != 0)
                    {
                        // When no counted row in the window is an active LogonFinished one, the
                        // newest row is copied as an active LogonFinished row for this computer.
                        // Id is reset to 0 before Add so the record goes in as a new row, not
                        // under the loaded row's key. Either way a validation inside the window
                        // means no prompt.
                        if (oValidations.Where(q => q.StatuScopeId == (long)MfaStatusTypeEnum.LogonFinished && q.IsSessionActive).Count() <= 0)
                        {
                            t_MfaValidations willUpdateMfaValidation = oValidations.OrderByDescending(q => q.CreatedAt).FirstOrDefault();
                            willUpdateMfaValidation.IsSessionActive = true;
                            willUpdateMfaValidation.StatuScopeId = (long)MfaStatusTypeEnum.LogonFinished;
                            willUpdateMfaValidation.ComputerId = pMfaInfoDto.ComputerId;
                            willUpdateMfaValidation.Id = 0;
                            await _mfaValidationsRepository.Add(willUpdateMfaValidation);
                        }
                        result = false;
                    }
                    else
                    {
                        // No successful validation inside the window, so the user must pass MFA
                        // again.
                        result = true;
                    }
                    break;
                }
        }
        return result;
    }
    /// <summary>
    /// Handles the agent's choice of factor. It resolves the user by SID and the computer by its
    /// UId, then asks GetMfaValidationId with pAdded set to true to create or reuse a waiting
    /// validation. It answers with the validation id, the reference code and, for the authenticator
    /// option, the QR code. The envelope is always a success with HTTP 200; a lookup failure only
    /// leaves the default empty values.
    /// </summary>
    public async Task<ResultItem> UserMfaSelected(UserMfaSelectedRequestDto pUserMfaSelectedRequestDto)
    {
        MfaValidationResponseDto oMfaValidationResponseDto = new MfaValidationResponseDto()
        {
            MfaValidationId = null,
            QrCode = string.Empty,
            ReferenceCode = string.Empty
        };
        try
        {
            t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.ObjectSid == pUserMfaSelectedRequestDto.UserSid);
            t_Computers oComputer = await _computerRepository.Get(a => a.IsDeleted == 0 && a.ComputerUId == pUserMfaSelectedRequestDto.ComputerUId);
            MfaInfoResponseDto oMfaValidationResult = await GetMfaValidationId(new MfaInfoDto()
            {
                ComputerId = oComputer.Id,
                DomainId = oComputer.DomainId,
                UserId = oUser.Id,
                MfaOptionsScopeId = pUserMfaSelectedRequestDto.MfaOptionScopeId,
            }, true);
            if (oMfaValidationResult != null && oMfaValidationResult.MfaValidationEnabled)
            {
                // An id of 0 or less, or no id, is returned as null.
                oMfaValidationResponseDto.MfaValidationId = oMfaValidationResult.MfaValidationId > 0 ? oMfaValidationResult.MfaValidationId : null;
                // A QR code is fetched only for the authenticator option. GetQrCode returns an
                // empty string once the user's key is marked used.
                oMfaValidationResponseDto.QrCode = pUserMfaSelectedRequestDto.MfaOptionScopeId == (long)MfaOptionsEnum.Authenticatior ? await GetQrCode(oUser.Id) : string.Empty;
                oMfaValidationResponseDto.ReferenceCode = oMfaValidationResult.ReferenceCode;
            }
        }
        catch
        {
            // Errors, such as an unknown SID or computer, still produce the same success envelope,
            // holding the empty defaults set at the top.
            return Task.FromResult(new ResultItem(true, oMfaValidationResponseDto, string.Empty, HttpStatusCode.OK, "")).Result;
        }
        return Task.FromResult(new ResultItem(true, oMfaValidationResponseDto, string.Empty, HttpStatusCode.OK, "")).Result;
    }
    /// <summary>
    /// Decides whether a logon still needs MFA and, when pAdded is true, opens a waiting
    /// validation. MfaValidationEnabled starts true, meaning the prompt is still required. Paths
    /// are tried in order: a known validation id, then a logon id, then reuse of an unexpired
    /// waiting row, then creation of a new row. On an exception the flag stays as far as it was set
    /// and the error is logged.
    /// </summary>
    public async Task<MfaInfoResponseDto> GetMfaValidationId(MfaInfoDto pMfaInfoDto, bool pAdded)
    {
        MfaInfoResponseDto oMfaInfoResponseDto = new MfaInfoResponseDto()
        {
            MfaValidationEnabled = true
        };
        try
        {
            // A validation already marked Success clears the prompt. When a logon id is supplied
            // it is recorded on that row so later checks can match the logon. Any other status
            // returns with the prompt still required.
            if (pMfaInfoDto.MfaValidationId != null && pMfaInfoDto.MfaValidationId > 0)
            {
                t_MfaValidations mfaValidation = await _mfaValidationsRepository.Get(a => a.IsDeleted == 0 && a.Id == pMfaInfoDto.MfaValidationId);
                if (mfaValidation != null && mfaValidation.StatuScopeId == (long)MfaStatusTypeEnum.Success)
                {
                    if (pMfaInfoDto.LogonUniqueId.IsNotNullOrEmpty())
                    {
                        mfaValidation.LogonUniqueId = pMfaInfoDto.LogonUniqueId;
                        mfaValidation.ModifiedAt = DateTime.UtcNow;
                        mfaValidation.ModifiedBy = Guid.NewGuid();
                        await _mfaValidationsRepository.Update(mfaValidation);
                    }
                    oMfaInfoResponseDto.MfaValidationEnabled = false;
                }
                return oMfaInfoResponseDto;

            }
            // When the agent sends a logon id, nothing new is created. If any row for that logon
            // succeeded, its still-waiting siblings are cancelled and the prompt is cleared;
            // otherwise the prompt stays required.
            if (pMfaInfoDto.LogonUniqueId.IsNotNullOrEmpty())
            {
                List<t_MfaValidations> oMfaValidations = await _mfaValidationsRepository.GetList(a => a.IsDeleted == 0 && (pMfaInfoDto.LogonUniqueId != null && a.LogonUniqueId == pMfaInfoDto.LogonUniqueId ||
                                                                        pMfaInfoDto.LogonUniqueId == null && a.UserId == pMfaInfoDto.UserId && a.ComputerId == pMfaInfoDto.ComputerId && a.OTPExpireDate > DateTime.UtcNow));
                if (oMfaValidations != null)
                {
                    if (oMfaValidations.Any(a => a.StatuScopeId == (long)MfaStatusTypeEnum.Success))
                    {
                        foreach (t_MfaValidations mv in oMfaValidations.Where(a => a.StatuScopeId == (long)MfaStatusTypeEnum.Waiting))
                        {
                            mv.StatuScopeId = (long)MfaStatusTypeEnum.Cancel;
                            mv.ModifiedAt = DateTime.UtcNow;
                            mv.ModifiedBy = Guid.NewGuid();
                            await _mfaValidationsRepository.Update(mv);
                        }
                        oMfaInfoResponseDto.MfaValidationEnabled = false;
                    }
                }
                return oMfaInfoResponseDto;
            }
            // The upper bound of GetInt32 is exclusive, so SMS codes run from 100000 to 999998 and
            // always have six digits. Other options get no code.
            string smsPass = pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Sms ? RandomNumberGenerator.GetInt32(100000, 999999).ToString() : string.Empty;
            // Finds the user's open session (no SessionEnd) on this computer and domain, narrowed
            // to the logon id when one is given. The new validation row links to it, or holds null
            // when none is found.
            t_Sessions oSessionInfo = await _sessionsRepository.Get(a => a.IsDeleted == 0 && a.UserId == pMfaInfoDto.UserId && a.ComputerId == pMfaInfoDto.ComputerId && a.DomainId == pMfaInfoDto.DomainId && a.SessionEnd == null && (pMfaInfoDto.LogonUniqueId == null || (pMfaInfoDto.LogonUniqueId != null && pMfaInfoDto.LogonUniqueId == a.LogonUniqueId)));
            // Unexpired rows of the same option for this user and computer are checked first. A
            // still-waiting row is handed back again instead of sending another code. The last
            // waiting row in the list order returned by the repository is used.
            List<t_MfaValidations> existingSmsMfaValidations = await _mfaValidationsRepository.GetList(a => a.IsDeleted == 0 && a.UserId == pMfaInfoDto.UserId && a.ComputerId == pMfaInfoDto.ComputerId && a.OTPExpireDate > DateTime.UtcNow && a.OptionScopeId == pMfaInfoDto.MfaOptionsScopeId);
            if (existingSmsMfaValidations != null && existingSmsMfaValidations.Any())
            {
                if (existingSmsMfaValidations.Any(a => a.StatuScopeId == (long)MfaStatusTypeEnum.Waiting))
                {
                    oMfaInfoResponseDto.MfaValidationEnabled = true;
                    oMfaInfoResponseDto.MfaValidationId = existingSmsMfaValidations.Where(a => a.StatuScopeId == (long)MfaStatusTypeEnum.Waiting).LastOrDefault()?.Id;
                    oMfaInfoResponseDto.ReferenceCode = existingSmsMfaValidations.Where(a => a.StatuScopeId == (long)MfaStatusTypeEnum.Waiting).LastOrDefault()?.ReferenceCode;
                    return oMfaInfoResponseDto;
                }
            }
            // With pAdded false nothing is created, and the caller gets the default reply: prompt
            // required and no id.
            if (pAdded)
            {
                bool smsSent = false;
                // Both the SMS and authenticator paths get a reference code, which is stored on
                // the row and shown beside the OTP.
                string referenceCode = Singleton<CryptoHelper>.Instance.GetSecurePassword(5);
                if (pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Sms)
                {
                    smsSent = await PostSms(pMfaInfoDto.UserId, smsPass, referenceCode);
                }
                // Authenticator requests also reach this block, because smsSent stays false for
                // them. Their marker id and text are overwritten below once the row is inserted. A
                // failed SMS keeps id 999999 and the "Sms Settings Control" text, and no row is
                // written.
                if (!smsSent)
                {
                    oMfaInfoResponseDto.MfaValidationEnabled = true;
                    oMfaInfoResponseDto.MfaValidationId = 999999;
                    oMfaInfoResponseDto.ReferenceCode = "Sms Settings Control";

                }
                if (pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Authenticatior || (pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Sms && smsSent))
                {
                    // The code expires after the agent's logon UI timeout. That timeout is read as
                    // milliseconds, so 120000 gives 120 seconds. When the settings or their JSON
                    // are missing, it falls back to 180 seconds.
                    ResultItem settingsResult = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                    DateTime logonUITimeoutDate = DateTime.UtcNow.AddSeconds(180);
                    if (settingsResult?.Data != null)
                    {
                        t_SettingsDto settingsDto = settingsResult.Data as t_SettingsDto;
                        AgentSettingResponseDto agentSettingResponseDto = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(settingsDto.JSON);

                        logonUITimeoutDate = agentSettingResponseDto != null ? DateTime.UtcNow.AddSeconds(agentSettingResponseDto.LogonUITimeout / 1000) : DateTime.UtcNow.AddSeconds(180);
                    }
                    // The new row starts as Waiting with zero attempts. The OTP is kept only for
                    // SMS, and IsSmsSent is set only for the SMS option.
                    t_MfaValidations oMfaValidations = await _mfaValidationsRepository.Add(new t_MfaValidations()
                    {
                        ComputerId = pMfaInfoDto.ComputerId,
                        OptionScopeId = pMfaInfoDto.MfaOptionsScopeId != null ? (long)pMfaInfoDto.MfaOptionsScopeId : (long)pMfaInfoDto.MfaOptionsScopeId,
                        UserId = pMfaInfoDto.UserId,
                        AttemptCount = 0,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = Guid.NewGuid(),
                        IsDeleted = 0,
                        OTPExpireDate = logonUITimeoutDate,
                        SessionId = oSessionInfo?.Id,
                        StatuScopeId = (long)MfaStatusTypeEnum.Waiting,
                        OTPCode = pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Sms ? smsPass : string.Empty,
                        IsSmsSent = pMfaInfoDto.MfaOptionsScopeId == (long)MfaOptionsEnum.Sms ? true : false,
                        ReferenceCode = referenceCode
                    });
                    // A successful insert replaces any marker values with the real row id and
                    // reference code and clears the message.
                    oMfaInfoResponseDto.MfaValidationId = oMfaValidations.Id;
                    oMfaInfoResponseDto.MfaValidationEnabled = true;
                    oMfaInfoResponseDto.Message = string.Empty;
                    oMfaInfoResponseDto.ReferenceCode = oMfaValidations.ReferenceCode;
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the reply keeps whatever values were set before the failure.
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 9999, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
        }
        return oMfaInfoResponseDto;
    }
    /// <summary>
    /// Returns QR code data for the user's authenticator key, or an empty string. A new 32-length
    /// secret is generated only when the user has no key. An existing key is shown again only while
    /// it is not marked used. Any failure also yields an empty string.
    /// </summary>
    public async Task<string> GetQrCode(long pUserId)
    {
        string oQrCode = string.Empty;
        try
        {
            t_MfaKeys oMfaKeys = await _mfaKeysRepository.Get(a => a.IsDeleted == 0 && a.UserId == pUserId);
            if (oMfaKeys == null)
            {
                // The secret is created first but stored only after the QR code is built, so a
                // failed QR generation leaves no key row behind.
                string oSecretKey = Singleton<AuthenticatorHelper>.Instance.SecretKeyGenerator(32);
                t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId, "Domain");
                ResultItem oQr = Singleton<AuthenticatorHelper>.Instance.GenerateQRCodeForAuthenticator(oUser.SamAccountName, oUser.Domain.NetBIOS, oSecretKey, "SessionLimit");
                if (oQr == null || !oQr.IsOk || oQr.Data == null || oQr.Data.ToString().IsNullOrEmpty())
                {
                    return oQrCode;
                }
                await _mfaKeysRepository.Add(new t_MfaKeys()
                {
                    CreatedAt = DateTime.Now,
                    CreatedBy = Guid.NewGuid(),
                    IsDeleted = 0,
                    IsUsed = false,
                    SecretKey = oSecretKey.ToEncrypt(ApplicationStatics.ProcudctGUIDStr),
                    UserId = pUserId
                });
                oQrCode = oQr.Data.ToString();
            }
            else if (!oMfaKeys.IsUsed)
            {
                t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId, "Domain");
                ResultItem oQr = Singleton<AuthenticatorHelper>.Instance.GenerateQRCodeForAuthenticator(oUser.SamAccountName, oUser.Domain.NetBIOS, oMfaKeys.SecretKey.ToDecrypt(ApplicationStatics.ProcudctGUIDStr), "SessionLimit");
                if (oQr == null || !oQr.IsOk || oQr.Data == null || oQr.Data.ToString().IsNullOrEmpty())
                {
                    return oQrCode;
                }
                oQrCode = oQr.Data.ToString();
            }
        }
        catch
        {
            return oQrCode;
        }
        return oQrCode;
    }
    /// <summary>
    /// Sends pCode by SMS through the configured provider and returns whether the provider reported
    /// it sent. It returns false with nothing sent when the provider settings are missing, the
    /// user's phone fails CorrectPhoneNumberSeslim, or no provider object can be built. Any
    /// exception also returns false.
    /// </summary>
    private async Task<bool> PostSms(long pUserId, string pCode, string referenceCode = null)
    {
        bool oSmsSent = false;
        try
        {
            ResultItem resSmsSettings = await _smsProvidersService.GetSmsSettings();
            if (resSmsSettings == null)
            {
                return await Task.FromResult(oSmsSent);
            }
            SLSmsProviderItem oSmsSettings = resSmsSettings.Data as SLSmsProviderItem;
            // The stored provider type is converted to the SMS library's enum through its int
            // value, and the provider's settings object is re-serialised to JSON for that library.
            SmsProviderItem sPI = new SmsProviderItem()
            {
                smsProviderEnum = (SmsProviderEnum)(int)oSmsSettings.smsProviderEnum,
                smsProvider = Singleton<JsonHelper>.Instance.SerializeObject(oSmsSettings.smsProvider)
            };
            t_Users oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId);
            (bool status, string numberOk) oPhone = oUser.Phone.ToDecrypt(ApplicationStatics.ProcudctGUIDStr).CorrectPhoneNumberSeslim();
            if (!oPhone.status)
            {
                return await Task.FromResult(false);
            }
            ResultItem resSmsTextSettings = await _settingsService.GetSettingsByGuid(SettingsType.SmsTextSettings);
            t_SettingsDto oSmsTextSettings = resSmsTextSettings.Data as t_SettingsDto;
            SmsTextSettingsDto smsTextSettingsDto = oSmsTextSettings != null ? Singleton<JsonHelper>.Instance.DeserializeObject<SmsTextSettingsDto>(oSmsTextSettings.JSON) : null;
            // A built-in text is the default, with the reference code when one is given. A
            // configured text replaces it only if it holds both <@REF> and <@OTP>. For example,
            // "Ref <@REF> code <@OTP>" with reference X and code 123456 becomes "Ref X code
            // 123456". A configured text without both placeholders gets the built-in code prefix
            // placed in front of it.
            string smsText = referenceCode.IsNotNullOrEmpty() ? referenceCode + " referans numaralı doğrulama kodunuz: " + pCode : "Doğrulama kodunuz: " + pCode;
            if (resSmsTextSettings.IsOk && resSmsTextSettings.Data != null && smsTextSettingsDto != null && smsTextSettingsDto.smsText.IsNotNullOrEmpty())
            {
                if (smsTextSettingsDto.smsText.Contains("<@REF>") && smsTextSettingsDto.smsText.Contains("<@OTP>"))
                {
                    smsText = smsTextSettingsDto.smsText.Replace("<@REF>", referenceCode).Replace("<@OTP>", pCode);
                }
                else
                {
                    smsText = "Doğrulama kodunuz: " + pCode + " " + smsTextSettingsDto.smsText;
                }
            }
            ISmsProvider oSmsProvider = sPI.smsProviderEnum.ToJsonStringToSmsProviderSP(sPI.smsProvider);
            if (oSmsProvider == null)
            {
                return await Task.FromResult(false);
            }
            oSmsProvider.Message = smsText;
            oSmsProvider.Phones = new List<string>() { oPhone.numberOk };
            SmsProviderResultItem oSmsProviderResultItem = await oSmsProvider.SendMessage();
            // The result reflects only the provider's IsSend flag for this single message.
            oSmsSent = oSmsProviderResultItem.IsSend;
        }
        catch { }
        return await Task.FromResult(oSmsSent);
    }
    #endregion
    #region MFA Maps
    /// <summary>
    /// Synchronises a policy's map rows with the posted list of targets inside one transaction that
    /// flows across awaits. New targets are inserted, targets no longer posted are soft-deleted,
    /// and a user mapped directly to another policy is moved to this one. scope.Complete is called
    /// only on the two return paths inside try, so an exception rolls back every change.
    /// </summary>
    public async Task<ResultItem> AddOrUpdateMfaPolicyUserMaps(MfaPolicyUserMapsDto mfaPolicyUserMapsDto)
    {
        using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.ReadUncommitted }, TransactionScopeAsyncFlowOption.Enabled))
        {
            try
            {
                //sms ayarı girmeden sms mfa verilemeyecek
                bool oSmsSettingNotFound = false; 

                List<t_MfaMaps> mfaPolicyUserMapsOldDatas = await _mfaMapsRepository.GetList(p => p.MfaId == mfaPolicyUserMapsDto.MfaPolicyId && p.IsDeleted == 0, "ADObject", "User");
                t_Mfas oMfaPolicy = await _mfasRepository.Get(a => a.IsDeleted == 0 && a.Id == mfaPolicyUserMapsDto.MfaPolicyId, "SmsProvider");
                // SMS settings count as missing when the policy does not exist, or when SMS is
                // enabled and the provider is absent or its JSON is empty or "{}". In that case
                // new map rows are not inserted, and the result is reported as not OK with a
                // message about SMS settings.
                if ((oMfaPolicy != null && oMfaPolicy.IsSmsEnabled && oMfaPolicy.SmsProvider != null && (string.IsNullOrEmpty(oMfaPolicy.SmsProvider.JSON) || oMfaPolicy.SmsProvider.JSON == "{}" )) || (oMfaPolicy == null || (oMfaPolicy != null && oMfaPolicy.IsSmsEnabled && oMfaPolicy.SmsProvider == null)))
                {
                    oSmsSettingNotFound = true;
                }
                mfaPolicyUserMapsDto.ADObjectList ??= new List<ADSearchResponseDto>();
                mfaPolicyUserMapsDto.UserList ??= new List<ADSearchResponseDto>();
                // Every posted target arrives in UserList and is split by type here: non-user
                // objects go to ADObjectList and users remain in UserList. Any ADObjectList sent
                // by the caller is replaced.
                mfaPolicyUserMapsDto.ADObjectList = mfaPolicyUserMapsDto.UserList.Where(p => p.ADObjectTypeId != (long)ADObjectTypeEnum.User).ToList();
                mfaPolicyUserMapsDto.UserList = mfaPolicyUserMapsDto.UserList.Where(p => p.ADObjectTypeId == (long)ADObjectTypeEnum.User).ToList();
                // Policy already has active maps, so the posted list is compared with them.
                // Otherwise every posted target is treated as new.
                if (mfaPolicyUserMapsOldDatas.Any())
                {
                    // Rows were filtered by the posted policy id, so the first row's MfaId equals
                    // MfaPolicyId.
                    t_MfaMaps itemMfaPolicyUserMaps = mfaPolicyUserMapsOldDatas.First();
                    List<Guid?> ADObjectGuidList = mfaPolicyUserMapsOldDatas.Where(p => p.ADObjectId != null).Select(p => p.ADObject?.ObjectGUID).ToList();

                    //Yeni veri oldu
                    List<t_MfaMaps> mfaPolicyUserMapsList = new List<t_MfaMaps>();
                    // Groups and OUs whose GUID is not yet mapped to this policy.
                    IEnumerable<ADSearchResponseDto> addADObject = mfaPolicyUserMapsDto.ADObjectList.Where(p => !ADObjectGuidList.Contains(p.ObjectGuid));
                    foreach (ADSearchResponseDto item in addADObject)
                    {
                        // The AD object row is looked up by GUID, deleted or not, and created as
                        // Unprotected when absent. A null ObjectGuid makes the Guid cast throw,
                        // which rolls the whole call back.
                        t_ADObjects resADObject = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);
                        long resADObjectId = 0;
                        if (resADObject == null)
                        {
                            resADObjectId = (await _aDObjectsRepository.Add(new t_ADObjects()
                            {
                                DomainId = item.DomainId,
                                ProtectionScopeId = (long)UserTypeEnum.Unprotected,
                                ADObjectTypeScopeId = (long)item.ADObjectTypeId,
                                Name = item.SamAccountName,
                                ObjectGUID = (Guid)item.ObjectGuid,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            })).Id;
                        }
                        else
                        {
                            resADObjectId = resADObject.Id;
                        }
                        // CreatedBy is the signed-in user's ObjectGuid, or AdminCreatedBy when
                        // that GUID is empty; the same rule sets every audit field in this method.
                        mfaPolicyUserMapsList.Add(new t_MfaMaps()
                        {
                            MfaId = itemMfaPolicyUserMaps.MfaId,
                            ADObjectId = resADObjectId,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    
                    if (mfaPolicyUserMapsList.Any() && !oSmsSettingNotFound)
                    {
                        await _mfaMapsRepository.AddRange(mfaPolicyUserMapsList);
                    }

                    //Görünürdeki bir veri silindi ise
                    mfaPolicyUserMapsList = new List<t_MfaMaps>();
                    // Old AD object maps whose GUID was not posted again are soft-deleted. First()
                    // picks one row per GUID. These updates run even when SMS settings are
                    // missing.
                    foreach (Guid? item in ADObjectGuidList.Where(p => !mfaPolicyUserMapsDto.ADObjectList.Select(x => x.ObjectGuid).Contains(p)))
                    {
                        t_MfaMaps deletedMfaPolicyUserMapsItem = mfaPolicyUserMapsOldDatas.Where(p => p.ADObject != null && p.ADObject.ObjectGUID == item).First();
                        deletedMfaPolicyUserMapsItem.IsDeleted = 1;
                        deletedMfaPolicyUserMapsItem.ModifiedAt = DateTime.UtcNow;
                        deletedMfaPolicyUserMapsItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        mfaPolicyUserMapsList.Add(deletedMfaPolicyUserMapsItem);
                    }
                    await _mfaMapsRepository.UpdateRange(mfaPolicyUserMapsList);

                    mfaPolicyUserMapsList = new List<t_MfaMaps>();
                    // Existing direct user maps reduced to GUID and name for the comparison
                    // against the posted users.
                    List<ADSearchResponseDto> UserList = mfaPolicyUserMapsOldDatas.Where(p => p.UserId != null).Select(p => new ADSearchResponseDto { ObjectGuid = p.User?.ObjectGUID, SamAccountName = p.User?.SamAccountName }).ToList();
                    IEnumerable<ADSearchResponseDto> addUser = mfaPolicyUserMapsDto.UserList.Where(p => !UserList.Any(u => u.ObjectGuid == p.ObjectGuid));

                    List<t_MfaMaps> willUpdateUserList = new List<t_MfaMaps>();
                    //Maps tablosuna yeni eklenecek
                    foreach (ADSearchResponseDto item in addUser)
                    {
                        // Users whose DomainId is not among the cached domains are skipped without
                        // an error.
                        List<t_Domains> resDomains = await _domainsRepository.SetCacheDomain();
                        t_Domains resDomain = resDomains.FirstOrDefault(p => p.Id == item.DomainId);
                        if (resDomain != null)
                        {
                            item.SamAccountName = item.SamAccountName.LeftOrRight('(', true).Trim();
                            t_Users user = await _usersRepository.Get(p => p.DomainId == resDomain.Id && p.SamAccountName == item.SamAccountName);
                            // A user unknown to the database is read from the directory, and the
                            // user's groups and OUs are synced first. The phone is encrypted
                            // before the user row is inserted, and the new user is then linked to
                            // the synced objects.
                            if (user == null)
                            {
                                ADUserRequestDto requestDto = new ADUserRequestDto()
                                {
                                    SamAccountName = item.SamAccountName
                                };
                                ADUserGroupAndOUDto resUser = await Singleton<ADHelper>.Instance.CompleteUserInformation(requestDto, resDomain, _mapper);
                                resUser.FullList.ForEach(a => a.DomainId = resDomain.Id);
                                List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(resUser.FullList);
                                resUser.User.LastLogon = null;
                                resUser.User.PwdLastSet = null;
                                resUser.User.IsDeleted = 0;
                                resUser.User.IsAgentUser = false;
                                resUser.User.UserTypeScopeId = (long)UserTypeEnum.None;
                                if (!string.IsNullOrEmpty(resUser.User.Phone))
                                {
                                    resUser.User.Phone = resUser.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                                }
                                user = await _usersRepository.Add(resUser.User);
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, user.Id);
                            }
                            // Any active direct map for the user is reused, whatever its policy,
                            // and moved to this policy. A user therefore keeps at most one active
                            // direct map.
                            t_MfaMaps res = await _mfaMapsRepository.Get(p => p.UserId == user.Id && p.IsDeleted == 0);
                            if (res != null)
                            {
                                res.ModifiedAt = DateTime.UtcNow;
                                res.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                res.MfaId = itemMfaPolicyUserMaps.MfaId;
                                willUpdateUserList.Add(res);
                            }
                            else
                            {
                                mfaPolicyUserMapsList.Add(new t_MfaMaps()
                                {
                                    MfaId = itemMfaPolicyUserMaps.MfaId,
                                    UserId = user.Id,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                });
                            }
                        }
                    }
                    if (mfaPolicyUserMapsList.Any() && !oSmsSettingNotFound)
                    {
                        await _mfaMapsRepository.AddRange(mfaPolicyUserMapsList);
                    }

                    mfaPolicyUserMapsList = new List<t_MfaMaps>();
                    //Görünürdeki bir user silindi ise
                    IEnumerable<ADSearchResponseDto> deletedUser = UserList.Where(p => !mfaPolicyUserMapsDto.UserList.Any(u => u.ObjectGuid == p.ObjectGuid));
                    foreach (ADSearchResponseDto item in deletedUser)
                    {
                        t_MfaMaps deletedMfaPolicyUserMapsItem = mfaPolicyUserMapsOldDatas.Where(p => p.User != null && p.User.ObjectGUID == item.ObjectGuid).First();
                        deletedMfaPolicyUserMapsItem.IsDeleted = 1;
                        deletedMfaPolicyUserMapsItem.ModifiedAt = DateTime.UtcNow;
                        deletedMfaPolicyUserMapsItem.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                        mfaPolicyUserMapsList.Add(deletedMfaPolicyUserMapsItem);
                    }
                    // Soft-deletes and reassignments are written together in one UpdateRange.
                    mfaPolicyUserMapsList.AddRange(willUpdateUserList);
                    await _mfaMapsRepository.UpdateRange(mfaPolicyUserMapsList);
                    scope.Complete();
                    // When SMS settings are missing, the inserts were skipped but the deletes and
                    // reassignments above were saved, and the message combines both outcomes.
                    return new ResultItem(oSmsSettingNotFound ? false : true, null, oSmsSettingNotFound ? MessageConstants.UpdateSuccess + " - " + MessageConstants.FailMfaFirstSms : MessageConstants.UpdateSuccess, HttpStatusCode.OK, "");
                }
                else
                {
                    //ADObjeleri ekle
                    List<t_MfaMaps> willUpdateUserList = new List<t_MfaMaps>();
                    //Yeni ADObje eklendi
                    foreach (ADSearchResponseDto item in mfaPolicyUserMapsDto.ADObjectList)
                    {
                        t_ADObjects resADObject = await _aDObjectsRepository.Get(p => p.ObjectGUID == item.ObjectGuid);
                        long resADObjectId = 0;
                        if (resADObject == null)
                        {
                            resADObjectId = (await _aDObjectsRepository.Add(new t_ADObjects()
                            {
                                DomainId = item.DomainId,
                                ProtectionScopeId = (long)UserTypeEnum.Unprotected,
                                ADObjectTypeScopeId = (long)item.ADObjectTypeId,
                                Name = item.SamAccountName,
                                ObjectGUID = (Guid)item.ObjectGuid,
                                IsDeleted = 0,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            })).Id;
                        }
                        else
                        {
                            resADObjectId = resADObject.Id;
                        }
                        willUpdateUserList.Add(new t_MfaMaps()
                        {
                            MfaId = mfaPolicyUserMapsDto.MfaPolicyId,
                            ADObjectId = resADObjectId,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                        });
                    }
                    List<t_MfaMaps> mfaPolicyUserMapsList = new List<t_MfaMaps>();
                    //User eklendi
                    foreach (ADSearchResponseDto item in mfaPolicyUserMapsDto.UserList)
                    {
                        List<t_Domains> resDomains = await _domainsRepository.SetCacheDomain();
                        t_Domains resDomain = resDomains.FirstOrDefault(p => p.Id == item.DomainId);
                        if (resDomain != null)
                        {
                            // The display suffix starting at " (" is cut off, so "user1 (Display)"
                            // becomes "user1" before the lookup by SamAccountName.
                            item.SamAccountName = item.SamAccountName.Contains(" (") ? item.SamAccountName.Substring(0, item.SamAccountName.IndexOf(" (")) : item.SamAccountName;
                            t_Users user = await _usersRepository.Get(p => p.DomainId == resDomain.Id && p.SamAccountName == item.SamAccountName);
                            if (user == null)
                            {
                                ADUserGroupAndOUDto resUser = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto()
                                {
                                    SamAccountName = item.SamAccountName
                                }, resDomain, _mapper);
                                resUser.FullList.ForEach(a => a.DomainId = resDomain.Id);
                                List<t_ADObjects> oADObjectAdded = await _aDObjectsService.ADObjectSync(resUser.FullList);
                                resUser.User.LastLogon = null;
                                resUser.User.PwdLastSet = null;
                                resUser.User.IsDeleted = 0;
                                resUser.User.IsAgentUser = false;
                                resUser.User.UserTypeScopeId = (long)UserTypeEnum.None;
                                if (!string.IsNullOrEmpty(resUser.User.Phone))
                                {
                                    resUser.User.Phone = resUser.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                                }
                                user = await _usersRepository.Add(resUser.User);
                                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, user.Id);
                            }
                            // As above, an existing active direct map for the user is moved to
                            // this policy instead of adding a second one.
                            t_MfaMaps res = await _mfaMapsRepository.Get(p => p.UserId == user.Id && p.IsDeleted == 0);
                            if (res != null)
                            {
                                res.ModifiedAt = DateTime.UtcNow;
                                res.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                res.MfaId = mfaPolicyUserMapsDto.MfaPolicyId;
                                mfaPolicyUserMapsList.Add(res);
                            }
                            else
                            {
                                willUpdateUserList.Add(new t_MfaMaps()
                                {
                                    MfaId = mfaPolicyUserMapsDto.MfaPolicyId,
                                    UserId = user.Id,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                });
                            }
                        }
                    }
                    // Both inserts and reassignments are skipped here when SMS settings are
                    // missing. The transaction still completes, and only AD objects and users
                    // created above are saved.
                    if (willUpdateUserList.Any() && !oSmsSettingNotFound)
                    {
                        await _mfaMapsRepository.AddRange(willUpdateUserList);
                    }
                    if (mfaPolicyUserMapsList.Any() && !oSmsSettingNotFound)
                    {
                        await _mfaMapsRepository.UpdateRange(mfaPolicyUserMapsList);
                    }
                    scope.Complete();
                    return new ResultItem(oSmsSettingNotFound ? false : true, null, oSmsSettingNotFound ? MessageConstants.FailMfaFirstSms : MessageConstants.AddSuccess, HttpStatusCode.OK, "");
                }
            }
            catch (Exception ex)
            {
                // Leaving the scope without Complete rolls back every insert and update made in
                // it. Only the exception message is logged.
                scope.Dispose();
                Singleton<LogHelper>.Instance.Write(ex.Message, 8147, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest, "");
            }
        }
    }
    /// <summary>
    /// Soft-deletes every map row of the policy, including rows already marked deleted, and stamps
    /// modification time and user. An empty list still calls UpdateRange. A null result from
    /// UpdateRange is treated as failure.
    /// </summary>
    public async Task<ResultItem> DeleteMfaPolicyUserMaps(long mfaPolicyId)
    {
        try
        {
            List<t_MfaMaps> result = await _mfaMapsRepository.GetList(p => p.MfaId == mfaPolicyId);
            if (result == null)
                return new ResultItem(false, null, MessageConstants.MfaPolicyMapsNotFound, HttpStatusCode.BadRequest, "");
            foreach (t_MfaMaps item in result)
            {
                // The audit fields are set through the EntityBase base type that t_MfaMaps
                // converts to.
                EntityBase entityBase = item;
                entityBase.IsDeleted = 1;
                entityBase.ModifiedAt = DateTime.UtcNow;
                entityBase.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
            }
            if (await _mfaMapsRepository.UpdateRange(result) == null)
            {
                return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest, "");
            }
            return new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK, "");
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message, 8148, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
        }
        // Reached only after an exception. The reply is not OK and carries an empty message with
        // HTTP 200.
        return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
    }
    /// <summary>
    /// Returns the policy's active maps as DTOs, with each user's domain and each AD object loaded
    /// for display. No maps yields a success with null data rather than an empty list.
    /// </summary>
    public async Task<ResultItem> GetMfaPolicyUserMaps(long mfaPolicyId)
    {
        try
        {
            List<t_MfaMaps> result = await _mfaMapsRepository.GetList(p => p.MfaId == mfaPolicyId && p.IsDeleted == 0, "User.Domain", "ADObject");
            if (!result.Any())
                return new ResultItem(true, null, "", HttpStatusCode.OK, "");
            List<t_MfaMapsDto> resultDto = _mapper.Map<List<t_MfaMapsDto>>(result);
            return new ResultItem(true, resultDto, "", HttpStatusCode.OK, "");
        }
        catch (Exception ex)
        {
            Singleton<LogHelper>.Instance.Write(ex.Message, 8149, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
        }
        // Reached only after a logged exception; the reply is not OK, with HTTP 200.
        return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
    }
    #endregion
}

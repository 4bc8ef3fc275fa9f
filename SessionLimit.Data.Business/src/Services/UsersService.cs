/*
 * Handles portal sign-in against Active Directory, with an optional SMS or authenticator second
 * factor. It also covers the administrative user operations: listing, protection-type and policy
 * assignment, authenticator reset, forced-logoff queuing and periodic AD resynchronisation.
 * ADLogin drives sign-in: it resolves the account name through LoginParameterCheck, finds the
 * domain in the cached domain list and checks the credentials. It then creates or refreshes the
 * local user row, runs a second-factor state machine stored in t_PortalMfaValidations rows, and
 * issues a token built from the user's role maps. Most failures on that path write a
 * t_LoginFailureLog row and a syslog event through the LogService built in the constructor. Most
 * methods report failure as a ResultItem with IsOk false rather than throwing, often with
 * HttpStatusCode.OK, so callers have to check IsOk rather than the status code.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.DTOs.Web.User;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Models.Base;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Keeps no per-request state beyond the injected collaborators. The acting administrator is
    /// read from the static SessionHelper wherever rows are stamped with ModifiedBy or CreatedBy.
    /// </summary>
    public class UsersService : IUsersService
    {
        #region [--Constructor--]

        private readonly IMapper _mapper;
        private readonly IUsersRepository _usersRepository;
        private readonly IDomainsRepository _domainsRepository;
        private readonly IRoleMapsRepository _roleMapsRepository;
        private readonly ITokenService _tokenService;
        private readonly ISettingsService _settingsService;
        private readonly IADObjectsService _aDObjectsService;
        private readonly IADObjectMapsService _aDObjectMapsService;
        private readonly IPortalMfaValidationsRepository _portalMfaValidationsRepository;
        private readonly IMfaKeysRepository _mfaKeysRepository;
        private readonly ISmsProvidersService _smsProvidersService;
        private readonly IMfaMapsService _mfaMapsService;
        private readonly ISessionsRepository _sessionsRepository;
        private readonly IActionsRepository _actionsRepository;
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;
        private readonly IMfaMapsRepository _mfaMapsRepository;
        private readonly ILicenseService _licenseService;
        private readonly IPolicyUserMapsService _policyUserMapsService;
        private readonly ILoginFailureLogRepository _loginFailureLogRepository;
        private readonly ICacheVersionRepository _cacheVersionRepository;
        private readonly IADObjectMapsRepository _adObjectMapsRepository;
        /// <summary>
        /// Built in the constructor from the settings service rather than injected, so each
        /// UsersService instance has its own LogService. All syslog events in this class are sent
        /// through it.
        /// </summary>
        private LogService _logService;
        /// <summary>
        /// Token options are read once at construction. Only AccessTokenExpiration is used, as the
        /// lifetime passed to each GetTokenAsync call.
        /// </summary>
        private readonly TokenOptionItem _token;
        /// <summary>
        /// All collaborators are injected. IServiceProvider is used only to read the token options
        /// and is not stored.
        /// </summary>
        public UsersService(IMapper mapper, IUsersRepository usersRepository, IDomainsRepository domainsRepository, IRoleMapsRepository roleMapsRepository, ITokenService tokenService, SessionLimit.Data.Business.Interfaces.ISettingsService settingsService, SessionLimit.Data.Business.Interfaces.IADObjectsService aDObjectsService, IADObjectMapsService aDObjectMapsService, IPortalMfaValidationsRepository portalMfaValidationsRepository, IMfaKeysRepository mfaKeysRepository, ISmsProvidersService smsProvidersService, IMfaMapsService mfaMapsService, ISessionsRepository sessionsRepository, IActionsRepository actionsRepository, IPolicyUserMapsRepository policyUserMapsRepository, IMfaMapsRepository mfaMapsRepository, ILicenseService licenseService, IPolicyUserMapsService policyUserMapsService, ILoginFailureLogRepository loginFailureLogRepository, IServiceProvider serviceProvider, ICacheVersionRepository cacheVersionRepository, IADObjectMapsRepository adObjectMapsRepository)
        {
            _mapper = mapper;
            _usersRepository = usersRepository;
            _domainsRepository = domainsRepository;
            _roleMapsRepository = roleMapsRepository;
            _tokenService = tokenService;
            _settingsService = settingsService;
            _aDObjectsService = aDObjectsService;
            _aDObjectMapsService = aDObjectMapsService;
            _portalMfaValidationsRepository = portalMfaValidationsRepository;
            _mfaKeysRepository = mfaKeysRepository;
            _smsProvidersService = smsProvidersService;
            _mfaMapsService = mfaMapsService;
            _sessionsRepository = sessionsRepository;
            _actionsRepository = actionsRepository;
            _policyUserMapsRepository = policyUserMapsRepository;
            _mfaMapsRepository = mfaMapsRepository;
            _licenseService = licenseService;
            _policyUserMapsService = policyUserMapsService;
            _loginFailureLogRepository = loginFailureLogRepository; 
            _logService = new LogService(_settingsService);
            // GetRequiredService throws when IOptions<TokenOptionItem> is not registered, so
            // missing token configuration fails construction of the service rather than the first
            // login.
            _token = serviceProvider.GetRequiredService<IOptions<TokenOptionItem>>().Value;
            _cacheVersionRepository = cacheVersionRepository;
            _adObjectMapsRepository = adObjectMapsRepository;
        }
        #endregion
        /// <summary>
        /// Kullanıcı AD ile Login İşlemini gerçekleştirir.
        /// </summary>
        /// <param name="pUserADLoginDto"></param>
        public async Task<ResultItem> ADLogin(UserADLoginDto pUserADLoginDto, string pIpAddress)
        {
            try
            {

                // Rejects a null DTO, or a blank account name or password, before any lookup. Trim
                // is called on both values, so a non-null DTO with a null SamAccountName or
                // Password throws here and is handled by the catch block at the end of the method.
                if (pUserADLoginDto == null || pUserADLoginDto.SamAccountName.Trim().IsNullOrEmpty() || pUserADLoginDto.Password.Trim().IsNullOrEmpty())
                {
                    Singleton<LogHelper>.Instance.Write(log: "Kullanıcı adı ve şifre girilmeli.", exceptionId: 9026, isError: true, data: null, methodName: System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    // Missing credentials return BadRequest with code "-1" and, unlike most later
                    // rejections, write no failure-log row.
                    return new ResultItem(false, null, MessageConstants.InformationToLogin, HttpStatusCode.BadRequest, "-1");
                }


                //window username ile specialadmin kullanıcı eşleşiyorsa 
                if (pUserADLoginDto.SamAccountName == "root")
                {
                    // The exact, case-sensitive account name "root" is handled entirely by
                    // IsSuperAdmin before any domain lookup, AD bind or second-factor step, and
                    // its result is returned as is.
                    return await IsSuperAdmin(pUserADLoginDto);
                }

                if (pUserADLoginDto.DomainNetBios.IsNullOrEmpty() || !pUserADLoginDto.DomainGuid.IsValidGuid())
                {
                    ResultItem resultL = await LoginParameterCheck(pUserADLoginDto);
                    if (resultL is null)
                    {
                        Singleton<LogHelper>.Instance.Write(log: "Parametre bilgileri çözümlenirken bir hata ile karşılaşıldı.", exceptionId: 9027, isError: true, data: null, methodName: System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                        // All failure-log rows in this method share one shape: the account name, a
                        // reason id paired with a message constant, the UTC time and the admin
                        // constant as creator. The later rows also carry the domain's NetBIOS name
                        // once the domain is known.
                        var failedLogN = new t_LoginFailureLog
                        {
                            Username = pUserADLoginDto.SamAccountName,
                            FailureReasonId = 17008L,
                            FailureReasonMessage = MessageConstants.UnwantedErrorOccurred,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                            IsDeleted = 0
                        };
                        await _loginFailureLogRepository.Add(failedLogN);

                        return new ResultItem(false, null, "", System.Net.HttpStatusCode.BadRequest, "-1");
                    }
                    else if (resultL is not null && !resultL.IsOk)
                    {
                        // A failed parse is logged with the parse result's own message, and that
                        // result is returned unchanged. The caller therefore sees messages such as
                        // DomainNotFound or SamAccountNameCouldNotBeResolved.
                        var failedLog = new t_LoginFailureLog
                        {
                            Username = pUserADLoginDto.SamAccountName,
                            FailureReasonId = 17008L,
                            FailureReasonMessage = resultL.Message,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                            IsDeleted = 0
                        };
                        await _loginFailureLogRepository.Add(failedLog);
                        return resultL;
                    }
                    // From here on the method works with the DTO returned in Data. It is the same
                    // instance that was passed in, now holding the bare account name, the NetBIOS
                    // name and the domain GUID.
                    pUserADLoginDto = (UserADLoginDto)resultL.Data;
                }


                var oResCatcheDomainData = await _domainsRepository.SetCacheDomain();

                // A domain matches only when it is not deleted, its FQDN or NetBIOS equals
                // DomainNetBios, and its ObjectGUID equals DomainGuid. A correct name with a
                // different GUID is therefore rejected. Names are compared as exact strings here,
                // unlike the upper-cased match in LoginParameterCheck.
                var oDomain = oResCatcheDomainData.FirstOrDefault(a => a.IsDeleted == 0 &&
                                                                        (a.FQDN == pUserADLoginDto.DomainNetBios ||
                                                                        a.NetBIOS == pUserADLoginDto.DomainNetBios) &&
                                                                        a.ObjectGUID == pUserADLoginDto.DomainGuid);

                if (oDomain == null)
                {

                    var loginFailLogDm = new t_LoginFailureLog
                    {
                        Username = pUserADLoginDto.SamAccountName,
                        FailureReasonId = 17008L,
                        FailureReasonMessage = MessageConstants.DomainNotFound,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                        IsDeleted = 0
                    };
                    await _loginFailureLogRepository.Add(loginFailLogDm);
                    // An unknown domain is reported with HttpStatusCode.OK and IsOk false, as are
                    // most later rejections. Callers tell failures apart by IsOk and Message, not
                    // by status code.
                    return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                }
                // LoginHelper checks the credentials against the domain's AD settings, which
                // AutoMapper maps from the t_Domains row. No user row is read or written until
                // this check passes.
                var oUserCheck = await Singleton<LoginHelper>.Instance.LoginUser(_mapper.Map<ActiveDirectorySettingsDto>(oDomain), pUserADLoginDto);

                if (!oUserCheck.IsSuccess)
                {
                    Singleton<LogHelper>.Instance.Write(log: "Kullanıcı AD tarafından doğrulanmadı / Exception: " + oUserCheck.Message, exceptionId: 9028, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                    // A failed bind is recorded twice: as a syslog failure event and as a
                    // failure-log row with reason 17001 and the domain's NetBIOS name. The
                    // response carries LoginHelper's own message and, unlike most later
                    // rejections, status BadRequest.
                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                    {
                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                    }, MessageConstants.UsernamePasswordIncorrect + " US-172");

                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                    {
                        Username = pUserADLoginDto.SamAccountName,
                        DomainNetBIOS = oDomain.NetBIOS,
                        FailureReasonId = 17001L,
                        FailureReasonMessage = MessageConstants.UsernamePasswordIncorrect,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                        IsDeleted = 0
                    });

                    return new ResultItem(false, null, oUserCheck.Message, System.Net.HttpStatusCode.BadRequest, "");
                }

                // The local user is found by account name within the domain signed into, among
                // rows that are not deleted.
                t_Users? oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.DomainId == oDomain.Id && a.SamAccountName == pUserADLoginDto.SamAccountName);
                // First sign-in for this account in this domain. The user and the related AD
                // objects are stored before the second-factor step, so a user who then fails 2FA
                // still leaves a local row.
                if (oUser == null)
                {
                    // CompleteUserInformation returns the user plus FullList, the related AD
                    // objects. Each object is stamped with this domain's id before ADObjectSync,
                    // so it is stored under the domain the user signed into.
                    ADUserGroupAndOUDto resUser = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto { SamAccountName = pUserADLoginDto.SamAccountName }, oDomain, _mapper);

                    resUser.FullList.ForEach(a =>
                    {
                        a.DomainId = oDomain.Id;
                    });

                    var aDObjectAdded = await _aDObjectsService.ADObjectSync(resUser.FullList);

                    // A new user starts with type None and not flagged as an agent user. LastLogon
                    // and PwdLastSet are cleared whatever AD returned for them.
                    resUser.User.UserTypeScopeId = (long)UserTypeEnum.None;
                    resUser.User.IsAgentUser = false;
                    resUser.User.LastLogon = null;
                    resUser.User.PwdLastSet = null;
                    resUser.User.IsDeleted = 0;

                    // Phone numbers are stored encrypted with the product key. Each path in this
                    // class that saves a user from AD encrypts the phone before saving, and the
                    // SMS step decrypts it with the same key.
                    if (!string.IsNullOrEmpty(resUser.User.Phone))
                    {
                        resUser.User.Phone = resUser.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }

                    // Add returns the stored entity. Its Id is used to link the AD objects synced
                    // above to this user.
                    oUser = await _usersRepository.Add(resUser.User);
                    await _aDObjectMapsService.ADObjectMapUser(aDObjectAdded, oUser.Id);
                }
                else
                {
                    // For a known user, the stored row is passed in so the AD data is merged with
                    // it. The primary key and UserTypeScopeId are then copied from the stored row,
                    // so the update targets the same record and keeps the protection type set by
                    // administrators.
                    ADUserGroupAndOUDto oUserADData = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto { SamAccountName = pUserADLoginDto.SamAccountName }, oDomain, _mapper, oUser);

                    //Pk AD dan gelmiyor.
                    oUserADData.User.Id = oUser.Id;

                    oUserADData.User.UserTypeScopeId = oUser.UserTypeScopeId;

                    if (!string.IsNullOrEmpty(oUserADData.User.Phone))
                    {
                        oUserADData.User.Phone = oUserADData.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }
                    // The updated row replaces oUser, so the SMS step and the token below use the
                    // refreshed phone and other AD fields.
                    oUser = await _usersRepository.Update(oUserADData.User);
                }

                // Portal 2FA settings come from the settings service as a t_SettingsDto holding
                // JSON. The code expects Data to be that type, and portal2FASettings gates every
                // second-factor branch below.
                ResultItem resultPortal2FASettings = await _settingsService.GetSettingsByGuid(SettingsType.Portal2FASettings);
                List<t_PortalMfaValidations> oPortalMfaValidationsList = new List<t_PortalMfaValidations>();
                t_SettingsDto oSettingDto = resultPortal2FASettings.Data as t_SettingsDto;
                // The JSON is deserialised into Portal2FASettingsDto. Its enable flags,
                // ResetTimeoutMinute and FailedAttempt drive the method selection, the counting
                // window, the code expiry and the wrong-code limit.
                Portal2FASettingsDto portal2FASettings = Singleton<JsonHelper>.Instance.DeserializeObject<Portal2FASettingsDto>(oSettingDto.JSON);


                //2FA Doğrulama Aktif mi?
                //Eğer 2FA Doğrulama Kapalı ise Kullanıcı Doğrudan Login Olur.

                if (pUserADLoginDto.OptionScopeId == (long) MfaOptionsEnum.Sms && !portal2FASettings.IsSmsEnabled && portal2FASettings.IsAuthenticatorEnabled)
                {
                    // Requesting SMS while only the authenticator is enabled is refused with
                    // VerificationTypeIsNotAvailable and reason 17002. The rule fires only when
                    // the other method is enabled; with both methods disabled neither rule fires
                    // and the whole 2FA block is skipped.
                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                    {
                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                    }, MessageConstants.VerificationTypeIsNotAvailable + " US-245");

                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                    {
                        Username = pUserADLoginDto.SamAccountName,
                        DomainNetBIOS = oDomain.NetBIOS,
                        FailureReasonId = 17002L,
                        FailureReasonMessage = MessageConstants.VerificationTypeIsNotAvailable,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                        IsDeleted = 0
                    });

                    return new ResultItem(false, null, MessageConstants.VerificationTypeIsNotAvailable, HttpStatusCode.OK, "");

                }
                // Mirror of the SMS rule: asking for the authenticator while only SMS is enabled
                // is refused the same way, with the same reason id.
                if (pUserADLoginDto.OptionScopeId == (long) MfaOptionsEnum.Authenticatior && !portal2FASettings.IsAuthenticatorEnabled && portal2FASettings.IsSmsEnabled)
                {
                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                    {
                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                    }, MessageConstants.VerificationTypeIsNotAvailable + " US-267");

                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                    {
                        Username = pUserADLoginDto.SamAccountName,
                        DomainNetBIOS = oDomain.NetBIOS,
                        FailureReasonId = 17002L,
                        FailureReasonMessage = MessageConstants.VerificationTypeIsNotAvailable,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                        IsDeleted = 0
                    });

                    return new ResultItem(false, null, MessageConstants.VerificationTypeIsNotAvailable, HttpStatusCode.OK, "");

                }

                // The second-factor step runs only when at least one method is enabled. Otherwise
                // control goes straight to the AD refresh and token issuance after this block.
                if (portal2FASettings.IsSmsEnabled || portal2FASettings.IsAuthenticatorEnabled )
                {
                    // Start of the counting window. Example: ResetTimeoutMinute 5 at 10:00 UTC
                    // gives 09:55 UTC, so only validation rows created after 09:55 are considered.
                    DateTime currentDate = DateTime.UtcNow.AddMinutes(Convert.ToDouble(portal2FASettings.ResetTimeoutMinute) * -1);
                    // Loads this user's live rows still in MfaSent status inside the window, for
                    // both methods. These rows drive the send limit, the choice of the current
                    // code and the expiry of older codes.
                    oPortalMfaValidationsList = await _portalMfaValidationsRepository.GetList(p => p.IsDeleted == 0 && p.StatuScopeId == (long)StatuScope.MfaSent && p.UserId == oUser.Id && p.CreatedAt > currentDate);

                    var oPortalMfaValidationsListCount = oPortalMfaValidationsList.Count;
                    var oFailedAttempt = portal2FASettings.FailedAttempt ?? null;

                    // Each MfaSent row in the window counts as one code sent. Example: with
                    // FailedAttempt 3 and three such rows, the request ends with
                    // MaximumOTPSendingLimitHasBeenReached and reason 17003 before any new code is
                    // created.
                    if (oPortalMfaValidationsListCount >= oFailedAttempt)
                    {
                        await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                        {
                            SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                        }, MessageConstants.MaximumOTPSendingLimitHasBeenReached + " US-295");

                        await _loginFailureLogRepository.Add(new t_LoginFailureLog
                        {
                            Username = pUserADLoginDto.SamAccountName,
                            DomainNetBIOS = oDomain.NetBIOS,
                            FailureReasonId = 17003L,
                            FailureReasonMessage = MessageConstants.MaximumOTPSendingLimitHasBeenReached,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                            IsDeleted = 0
                        });

                        return new ResultItem(false, null, MessageConstants.MaximumOTPSendingLimitHasBeenReached, HttpStatusCode.OK, "");

                    }
                    else
                    {
                        // The current code is the newest row for the requested method whose
                        // OTPExpireDate is still in the future. Rows for the other method and rows
                        // past their expiry are never chosen.
                        t_PortalMfaValidations? resCurrentPortalValidation = oPortalMfaValidationsList.
                            Where(p => p.OptionScopeId == pUserADLoginDto.OptionScopeId &&
                            p.OTPExpireDate > DateTime.UtcNow && 
                            p.IsDeleted == 0)
                            .OrderByDescending(p => p.CreatedAt)
                            .FirstOrDefault();

                        // Every other row in the window is marked Expired, including rows for the
                        // other method, so only the current code stays in MfaSent. Removing the
                        // current row from the list first keeps it out of UpdateRange.
                        if (oPortalMfaValidationsList.Count() > 0)
                        {
                            if (resCurrentPortalValidation != null)
                                oPortalMfaValidationsList.Remove(resCurrentPortalValidation);

                            foreach (t_PortalMfaValidations portalMFAValidations in oPortalMfaValidationsList)
                            {
                                portalMFAValidations.StatuScopeId = (long)StatuScope.Expired;
                                portalMFAValidations.ModifiedAt = DateTime.UtcNow;
                                portalMFAValidations.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            }
                            await _portalMfaValidationsRepository.UpdateRange(oPortalMfaValidationsList);
                        }

                        // An empty OTP means the client is asking for a code to be issued. A
                        // non-empty OTP is verified in the else branch against the current row.
                        if(pUserADLoginDto.OTP.IsNullOrEmpty())
                        {
                            // A still-valid code already exists, so nothing new is sent or stored.
                            // The client gets its expiry and reference code to resume the
                            // countdown, with IsLogin false.
                            if (resCurrentPortalValidation != null)
                            {
                                bool _logonDecisionRes = true;
                                ADLoginResponseDto _logonDecisionData = new ADLoginResponseDto();
                                //otp gönderilmesini bekleyen sayfanın, geri sayımını başlat göndereceğimiz kodu da bu şekilde ilet.
                                _logonDecisionData.OtpExpireDate = Convert.ToDateTime(resCurrentPortalValidation.OTPExpireDate.ToString("s") + "Z");
                                _logonDecisionData.qrData = string.Empty;
                                _logonDecisionData.IsLogin = false;
                                _logonDecisionData.OtpReferenceCode = resCurrentPortalValidation.ReferenceCode;

                                ResultItem resultItem = new ResultItem(_logonDecisionRes, _logonDecisionData, "", HttpStatusCode.OK, "");

                                return resultItem;
                            }
                            else
                            {
                                // Expiry of a new code, taken from ResetTimeoutMinute so it
                                // matches the counting window above. The 180-second value applies
                                // only when the settings object is null. Example:
                                // ResetTimeoutMinute 5 at 10:00 UTC gives 10:05 UTC.
                                var logonUITimeout = DateTime.UtcNow.AddSeconds(180);
                                logonUITimeout = portal2FASettings == null
                                    ? DateTime.UtcNow.AddSeconds(180)
                                    : DateTime.UtcNow.AddMinutes(Convert.ToDouble(portal2FASettings.ResetTimeoutMinute));

                                string? resQrCode;
                                // Authenticator path: no code is sent. The row created here only
                                // opens the verification window for codes from the user's app.
                                if (pUserADLoginDto.OptionScopeId == (long)MfaOptionsEnum.Authenticatior)
                                {
                                    // A live key marked IsUsed means enrolment was already
                                    // confirmed, and qrData stays an empty string. Without such a
                                    // key, QR data is fetched from the MFA maps service and
                                    // returned so the client can display it.
                                    t_MfaKeys? portalMFAUserKeys = await _mfaKeysRepository.Get(a => a.UserId == oUser.Id && a.IsDeleted == 0 && a.IsUsed); 

                                    resQrCode = string.Empty;
                                    if (portalMFAUserKeys == null)
                                    {
                                        resQrCode = await _mfaMapsService.GetQrCode(oUser.Id); 
                                    }

                                    // Authenticator records store no OTPCode. Verification checks
                                    // the user's secret key, and this row marks the window and
                                    // expiry and counts wrong codes.
                                    t_PortalMfaValidations oPortalMfaValidations = new t_PortalMfaValidations
                                    {
                                        UserId = oUser.Id,
                                        OptionScopeId = pUserADLoginDto.OptionScopeId,
                                        OTPExpireDate = logonUITimeout,
                                        IsSmsSent = false,
                                        StatuScopeId = (long)StatuScope.MfaSent,
                                        IsDeleted = 0,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                    };

                                    // A null result from Add is treated as a storage failure. It
                                    // is reported as UnwantedErrorOccurred with reason 17008.
                                    t_PortalMfaValidations portalMfaValidation = await _portalMfaValidationsRepository.Add(oPortalMfaValidations);

                                    if (portalMfaValidation == null)
                                    {
                                        await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                        {
                                            SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                        }, MessageConstants.UnwantedErrorOccurred + " US-365");

                                        await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                        {
                                            Username = pUserADLoginDto.SamAccountName,
                                            DomainNetBIOS = oDomain.NetBIOS,
                                            FailureReasonId = 17008L,
                                            FailureReasonMessage = MessageConstants.UnwantedErrorOccurred,
                                            CreatedAt = DateTime.UtcNow,
                                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                                            IsDeleted = 0
                                        });

                                        return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.OK, "");
                                    }
                                    // Authenticator verification has started. The response carries
                                    // the window end and the QR data, and IsLogin stays false
                                    // until a valid code is posted.
                                    return new ResultItem(true, new ADLoginResponseDto { OtpExpireDate = logonUITimeout, qrData = resQrCode, IsLogin = false }, "", HttpStatusCode.OK, "");
                                }
                                // SMS path from here on. The provider settings must load,
                                // otherwise the attempt ends with FailedToSendSMS and reason 17004
                                // before any code is generated.
                                ResultItem resSmsProviderSettings = await _smsProvidersService.GetSmsSettings();
                                if (!resSmsProviderSettings.IsOk)
                                {
                                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                    {
                                        Username = pUserADLoginDto.SamAccountName,
                                        DomainNetBIOS = oDomain.NetBIOS,
                                        FailureReasonId = 17004L,
                                        FailureReasonMessage = MessageConstants.FailedToSendSMS,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                                        IsDeleted = 0
                                    });
                                    return new ResultItem(false, null, MessageConstants.FailedToSendSMS, HttpStatusCode.OK, "");
                                }

                                SLSmsProviderItem oSMSProviderSettings = resSmsProviderSettings.Data as SLSmsProviderItem;
                                // SmsProviderItem pairs the provider kind, mapped onto the SMS
                                // library's enum, with the provider settings serialised to JSON.
                                // That JSON is deserialised again below to build the provider
                                // object.
                                SMS.Provider.Item.SmsProviderItem smsProviderItem = new SMS.Provider.Item.SmsProviderItem()
                                {
                                    smsProviderEnum = (int)oSMSProviderSettings.smsProviderEnum == (int)SLSmsProviderEnum.IletiYönetimi ?
                                    SMS.Provider.Enums.SmsProviderEnum.ILETIYONETIMI : SMS.Provider.Enums.SmsProviderEnum.GenericProvider,
                                    smsProvider = Singleton<JsonHelper>.Instance.SerializeObject(oSMSProviderSettings.smsProvider)
                                };

                                //Sms yapılandırmada mesaj metni girilebilir,
                                //yazılmazsa Ref ve OTP rakamları tek başlarına gider
                                resQrCode = Singleton<CryptoHelper>.Instance.GetSecurePassword(5);
                                // resQrCode now holds the reference code from CryptoHelper. It is
                                // sent in the SMS and stored as ReferenceCode so the message can
                                // be matched to the screen. The stored phone must decrypt and pass
                                // CorrectPhoneNumberSeslim, otherwise ADSmsInfoControl is returned
                                // without a failure-log row.
                                bool isPhoneCorrect = oUser.Phone.ToDecrypt(ApplicationStatics.ProcudctGUIDStr).CorrectPhoneNumberSeslim().IsCorrect;
                                if (!isPhoneCorrect)
                                {
                                    return new ResultItem(false, null, MessageConstants.ADSmsInfoControl, HttpStatusCode.OK, "");
                                }

                                // The SMS goes to the phone number as normalised by
                                // CorrectPhoneNumberSeslim, not the raw stored value.
                                string oPhone = oUser.Phone.ToDecrypt(ApplicationStatics.ProcudctGUIDStr).CorrectPhoneNumberSeslim().phoneNumber;
                                // RandomNumberGenerator.GetInt32 excludes its upper bound, so the
                                // code is a six-digit number from 100000 to 999998 drawn from a
                                // cryptographic generator.
                                int randomSmsPass = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999);
                                string smsPass = randomSmsPass.ToString();

                                // The SMS text template is kept in separate settings and is
                                // optional. Its placeholders <@REF> and <@OTP> are substituted
                                // below.
                                ResultItem resSmsTextSettings = await _settingsService.GetSettingsByGuid(SettingsType.SmsTextSettings);
                                t_SettingsDto oSMSTEXTSettingDto = resSmsTextSettings.Data as t_SettingsDto;
                                // Without a stored SMS text row the settings call returns no data and the default text is used.
                                SmsTextSettingsDto oSMSSettings = oSMSTEXTSettingDto != null ? Singleton<JsonHelper>.Instance.DeserializeObject<SmsTextSettingsDto>(oSMSTEXTSettingDto.JSON) : null;
                                // Default text: when a reference code exists, both the reference
                                // and the code are sent, otherwise only the code.
                                string smsText = resQrCode.IsNotNullOrEmpty() ? $"{resQrCode} referans numaralı doğrulama kodunuz: {smsPass}" : "Doğrulama kodunuz: " + smsPass;
                                // A configured template replaces the default only when it is
                                // non-empty. Example: "Ref <@REF> code <@OTP>" with reference R1
                                // and code 123456 becomes "Ref R1 code 123456". A template lacking
                                // either placeholder is appended after the code instead.
                                if (resSmsTextSettings.IsOk && resSmsTextSettings.Data is not null && oSMSSettings != null && oSMSSettings.smsText.IsNotNullOrEmpty())
                                {
                                    smsText = oSMSSettings.smsText.Contains("<@REF>") && oSMSSettings.smsText.Contains("<@OTP>")
                                        ? oSMSSettings.smsText.Replace("<@REF>", resQrCode).Replace("<@OTP>", smsPass)
                                        : $"Doğrulama kodunuz: {smsPass} {oSMSSettings.smsText}";
                                }


                                // Only a GenericProvider setting yields a provider object here.
                                // For IletiYönetimi or any other value, smsProvider stays null and
                                // the request ends with FailedToSendSMS, without a failure-log
                                // row.
                                SMS.Provider.Models.Interface.ISmsProvider smsProvider = null;
                                if (oSMSProviderSettings.smsProviderEnum != SLSmsProviderEnum.IletiYönetimi)
                                {
                                    if (oSMSProviderSettings.smsProviderEnum == SLSmsProviderEnum.GenericProvider)
                                    {
                                        smsProvider = Singleton<JsonHelper>.Instance.DeserializeObject<SMS.Provider.Models.GenericProvider>(smsProviderItem.smsProvider);
                                    }
                                }

                                if (smsProvider == null)
                                {
                                    return new ResultItem(false, new ADLoginResponseDto { IsLogin = false }, MessageConstants.FailedToSendSMS, HttpStatusCode.OK, "");
                                }

                                // Message and recipient list are set on the provider before
                                // SendMessage. The validation row below is written once
                                // SendMessage completes without throwing.
                                smsProvider.Message = smsText;
                                smsProvider.Phones = new List<string>
                                {
                                    oPhone
                                };

                                await smsProvider.SendMessage();

                                // The SMS row stores the plain code for comparison, the reference
                                // code, IsSmsSent true and AttemptCount 0. It shares the expiry
                                // computed above, so it becomes the current code on the next
                                // request.
                                t_PortalMfaValidations oPortalMfaSmsValidations = new t_PortalMfaValidations
                                {
                                    UserId = oUser.Id,
                                    OptionScopeId = pUserADLoginDto.OptionScopeId,
                                    OTPCode = smsPass,
                                    OTPExpireDate = logonUITimeout,
                                    IsSmsSent = true,
                                    StatuScopeId = (long)StatuScope.MfaSent,
                                    ReferenceCode = resQrCode,
                                    AttemptCount = 0,
                                    IsDeleted = 0,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                                };

                                t_PortalMfaValidations portalMfaSmsValidation = await _portalMfaValidationsRepository.Add(oPortalMfaSmsValidations);
                                if (portalMfaSmsValidation == null)
                                {
                                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                    {
                                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                    }, MessageConstants.UnwantedErrorOccurred + " US-481");

                                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                    {
                                        Username = pUserADLoginDto.SamAccountName,
                                        DomainNetBIOS = oDomain.NetBIOS,
                                        FailureReasonId = 17008L,
                                        FailureReasonMessage = MessageConstants.UnwantedErrorOccurred,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                                        IsDeleted = 0
                                    });

                                    return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.OK, "");
                                }

                                // OtpReferenceCode is null when the reference generator returned
                                // an empty value, so the client shows a reference only when one
                                // was sent.
                                return new ResultItem(true, new ADLoginResponseDto { OtpExpireDate = logonUITimeout, IsLogin = false, OtpReferenceCode = resQrCode.IsNotNullOrEmpty() ? resQrCode : null }, "", HttpStatusCode.OK, "");
                            }


                        }
                        else //otp kodu geldiyse
                        {
                            //otp kodlarının süresi geçmiş mi?
                            if (resCurrentPortalValidation == null)
                            {
                                // A posted code with no current unexpired row for the same method
                                // is reported as ValidationCodeTimeout with reason 17005. This
                                // also covers rows soft-deleted after too many wrong attempts,
                                // because the window query excludes deleted rows.
                                await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                {
                                    SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                }, MessageConstants.ValidationCodeTimeout + " US-508");

                                await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                {
                                    Username = pUserADLoginDto.SamAccountName,
                                    DomainNetBIOS = oDomain.NetBIOS,
                                    FailureReasonId = 17005L,
                                    FailureReasonMessage = MessageConstants.ValidationCodeTimeout,
                                    CreatedAt = DateTime.UtcNow,
                                    CreatedBy = ApplicationConstants.AdminCreatedBy,
                                    IsDeleted = 0
                                });

                                return new ResultItem(false, null, MessageConstants.ValidationCodeTimeout, HttpStatusCode.OK, "");
                            }

                            if (pUserADLoginDto.OptionScopeId == (long)MfaOptionsEnum.Authenticatior)
                            {

                               // The key is looked up without the IsUsed filter, so a key not yet
                               // marked used is accepted. The first valid code marks it used
                               // below.
                               var oMfaKeys = await _mfaKeysRepository.Get(a => a.UserId == oUser.Id && a.IsDeleted == 0);

                                // QrCode ile kayıtlı olan SecretKey karşılaştırılıyor.

                                string base64SecretKey = oMfaKeys.SecretKey.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
                                // Wrong authenticator codes increase AttemptCount as wrong SMS codes
                                // do (see the else branch below).
                                if (Singleton<AuthenticatorHelper>.Instance.ValidateQRCodeData(base64SecretKey, pUserADLoginDto.OTP))
                                {
                                    // Kullanıldığı set ediliyor.

                                    if(!oMfaKeys.IsUsed)
                                    {
                                        // The first valid code confirms the key by setting IsUsed,
                                        // so later code requests skip the QR step. A failed update
                                        // ends the login with BadRequest, code "-1" and reason
                                        // 17008.
                                        oMfaKeys.IsUsed = true;
                                        oMfaKeys.ModifiedAt = DateTime.UtcNow;
                                        oMfaKeys.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                        ? ApplicationConstants.AdminCreatedBy
                                        : SessionHelper.User.User.ObjectGuid;
                                        if (await _mfaKeysRepository.Update(oMfaKeys) == null)
                                        {
                                            await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                            {
                                                Username = pUserADLoginDto.SamAccountName,
                                                DomainNetBIOS = oDomain.NetBIOS,
                                                FailureReasonId = 17008L,
                                                FailureReasonMessage = MessageConstants.UnwantedErrorOccurred,
                                                CreatedAt = DateTime.UtcNow,
                                                CreatedBy = ApplicationConstants.AdminCreatedBy,
                                                IsDeleted = 0
                                            });

                                            return new ResultItem(false, null, "oIsUsedTrueSet", HttpStatusCode.BadRequest, "-1");
                                        }
                                    }                                    
                                    //set edilmediyse set edildi ve decision true ediliyor.

                                    resCurrentPortalValidation.ModifiedAt = DateTime.UtcNow;
                                    resCurrentPortalValidation.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                        ? ApplicationConstants.AdminCreatedBy
                                        : SessionHelper.User.User.ObjectGuid;
                                    // Marking the row Verified takes it out of the MfaSent set, so
                                    // it no longer counts toward the send limit or serves as the
                                    // current code. The method then continues past the 2FA block
                                    // to issue the token.
                                    resCurrentPortalValidation.StatuScopeId = (long)StatuScope.Verified;
                                    resCurrentPortalValidation.OTPCode = resCurrentPortalValidation.OTPCode;

                                    await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);

                                }
                                else
                                {
                                    // Each wrong code increases AttemptCount; once it exceeds
                                    // FailedAttempt (3 if unset) the code step is deleted.
                                    resCurrentPortalValidation.AttemptCount = (short)((resCurrentPortalValidation.AttemptCount ?? 0) + 1);
                                    resCurrentPortalValidation.ModifiedAt = DateTime.UtcNow;
                                    resCurrentPortalValidation.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                        ? ApplicationConstants.AdminCreatedBy
                                        : SessionHelper.User.User.ObjectGuid;

                                    // Example with FailedAttempt unset: the first three wrong
                                    // codes store AttemptCount 1, 2 and 3 and return OtpCodeError.
                                    // The fourth gives 4, which exceeds 3, so the row is
                                    // soft-deleted and OtpCodeAttemptCountError is returned with
                                    // reason 17007.
                                    if (resCurrentPortalValidation.AttemptCount > ((short?)portal2FASettings.FailedAttempt ?? 3))
                                    {
                                        resCurrentPortalValidation.IsDeleted = 1;
                                        await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);

                                        await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                        {
                                            SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                        }, MessageConstants.OtpCodeAttemptCountError + " US-571");

                                        await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                        {
                                            Username = pUserADLoginDto.SamAccountName,
                                            DomainNetBIOS = oDomain.NetBIOS,
                                            FailureReasonId = 17007L,
                                            FailureReasonMessage = MessageConstants.OtpCodeAttemptCountError,
                                            CreatedAt = DateTime.UtcNow,
                                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                                            IsDeleted = 0
                                        });

                                        return new ResultItem(false, null, MessageConstants.OtpCodeAttemptCountError, HttpStatusCode.OK, "");
                                    }

                                    // Below the limit, the incremented count is saved and the row
                                    // stays current, so the user can retry within the same window.
                                    // Reason 17006 records the wrong code.
                                    await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);

                                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                    {
                                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                    }, MessageConstants.OtpCodeError + " US-571");

                                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                    {
                                        Username = pUserADLoginDto.SamAccountName,
                                        DomainNetBIOS = oDomain.NetBIOS,
                                        FailureReasonId = 17006L,
                                        FailureReasonMessage = MessageConstants.OtpCodeError,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                                        IsDeleted = 0
                                    });

                                    return new ResultItem(false, null, MessageConstants.OtpCodeError, HttpStatusCode.OK, "");
                                }
                            }
                            else
                            {

                                //sms ile girilen otp kodu session'a ait otp kodu ile eşleşirse decision true olur yoksa false

                                if (pUserADLoginDto.OTP == resCurrentPortalValidation.OTPCode)
                                {
                                    // SMS codes are compared with the stored OTPCode as exact
                                    // strings. A match marks the row Verified and falls through to
                                    // token issuance, like the authenticator path.
                                    resCurrentPortalValidation.StatuScopeId = (long)StatuScope.Verified;
                                    resCurrentPortalValidation.ModifiedAt = DateTime.UtcNow;
                                    resCurrentPortalValidation.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                        ? ApplicationConstants.AdminCreatedBy
                                        : SessionHelper.User.User.ObjectGuid;
                                    await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);
                                }
                                else
                                {
                                    // Wrong SMS codes use the same counter, the same limit
                                    // (FailedAttempt, or 3 when unset) and the same reason ids as
                                    // the authenticator branch.
                                    resCurrentPortalValidation.AttemptCount = (short)((resCurrentPortalValidation.AttemptCount ?? 0) + 1);
                                    resCurrentPortalValidation.ModifiedAt = DateTime.UtcNow;
                                    resCurrentPortalValidation.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                        ? ApplicationConstants.AdminCreatedBy
                                        : SessionHelper.User.User.ObjectGuid;

                                    if (resCurrentPortalValidation.AttemptCount > ((short?)portal2FASettings.FailedAttempt ?? 3))
                                    {
                                        // Expired
                                        resCurrentPortalValidation.IsDeleted = 1;
                                        await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);


                                        await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                        {
                                            SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                        }, MessageConstants.OtpCodeAttemptCountError + " US-610");

                                        await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                        {
                                            Username = pUserADLoginDto.SamAccountName,
                                            DomainNetBIOS = oDomain.NetBIOS,
                                            FailureReasonId = 17007L,
                                            FailureReasonMessage = MessageConstants.OtpCodeAttemptCountError,
                                            CreatedAt = DateTime.UtcNow,
                                            CreatedBy = ApplicationConstants.AdminCreatedBy,
                                            IsDeleted = 0
                                        });

                                        return new ResultItem(false, null, MessageConstants.OtpCodeAttemptCountError, HttpStatusCode.OK, "");
                                    }

                                    await _portalMfaValidationsRepository.Update(resCurrentPortalValidation);

                                    await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                                    {
                                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                                    }, MessageConstants.OtpCodeError + " US-631");

                                    await _loginFailureLogRepository.Add(new t_LoginFailureLog
                                    {
                                        Username = pUserADLoginDto.SamAccountName,
                                        DomainNetBIOS = oDomain.NetBIOS,
                                        FailureReasonId = 17006L,
                                        FailureReasonMessage = MessageConstants.OtpCodeError,
                                        CreatedAt = DateTime.UtcNow,
                                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                                        IsDeleted = 0
                                    });

                                    return new ResultItem(false, null, MessageConstants.OtpCodeError, HttpStatusCode.OK, "");
                                }
                            }
                        }

                    }
                }

                // Reached after a verified code, or directly when both methods are disabled. The
                // user's AD data is read again, this time by SamAccountName and ObjectSid, and the
                // related AD objects are synced and linked so the role query below sees current
                // links.
                ADUserGroupAndOUDto oUserAD = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto { SamAccountName = oUser.SamAccountName, UserSID = oUser.ObjectSid }, oDomain, _mapper, oUser);
                oUserAD.FullList.ForEach(a =>
                {
                    a.DomainId = oDomain.Id;
                });

                var oADObjectAdded = await _aDObjectsService.ADObjectSync(oUserAD.FullList);

                if (!string.IsNullOrEmpty(oUserAD.User.Phone))
                {
                    oUserAD.User.Phone = oUserAD.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                }

                // The refreshed user replaces oUser. Its Id is what ADObjectMapUser and the role
                // query use.
                oUser = await _usersRepository.Update(oUserAD.User);

                await _aDObjectMapsService.ADObjectMapUser(oADObjectAdded, oUser.Id);

                // A role applies when its map targets the user directly, or targets a live AD
                // object that has a live map to this user. Deleted maps, roles and users are
                // excluded. The include paths load Role and the related user and domain data.
                var oUserRoles = await _roleMapsRepository.GetList(a => a.IsDeleted == 0
                                                                     && a.Role.IsDeleted == 0
                                                                     && (
                                                                         (a.User.IsDeleted == 0 && a.User.Id == oUser.Id)
                                                                         || (
                                                                             a.ADObject != null && a.ADObject.IsDeleted == 0
                                                                             && a.ADObject.ADObjectMaps != null && a.ADObject.ADObjectMaps.Any(b => b.IsDeleted == 0 && b.User.Id == oUser.Id)
                                                                             )
                                                                       )
                                                                    , new string[] { "Role", "User.Domain", "ADObject.ADObjectMaps.User.Domain" });

                // Users with at least one applicable role get a token listing those roles. Users
                // with none fall through to the default role below.
                if (oUserRoles != null && oUserRoles.Any())
                {
                    // Roles are deduplicated by name, keeping the GUID of the first map seen.
                    // Example: Admin granted both directly and through a group appears once. Roles
                    // and RolesGuid come from the same dictionary enumeration, so entry i of one
                    // pairs with entry i of the other.
                    Dictionary<string, Guid> rolesDictionary = new Dictionary<string, Guid>();
                    foreach (t_RoleMaps user in oUserRoles)
                    {
                        if (user.Role != null && user.Role.Name.IsNotNullOrEmpty() && !rolesDictionary.Any(a => a.Key == user.Role.Name))
                        {
                            rolesDictionary.Add(user.Role.Name, user.Role.ObjectGUID);
                        }
                    }

                    // The token carries the domain GUID, the user mapped to TokenUserInfoDto and
                    // the role lists. Its lifetime comes from the injected token options.
                    LoginUserGroupItem tokenData = new LoginUserGroupItem
                    {
                        DomainObjectGuid = (Guid)pUserADLoginDto.DomainGuid,
                        User = _mapper.Map<TokenUserInfoDto>(oUser),
                        Roles = rolesDictionary.Select(a => a.Key).ToList(),
                        RolesGuid = rolesDictionary.Select(a => a.Value).ToList(),
                    };

                    var tokenTime = _token.AccessTokenExpiration;
                    var token = await _tokenService.GetTokenAsync(tokenData, tokenTime, false);

                    await _logService.AddSyslog(SysEventLogChildEnum.LogSuccessPortalLogonOperations, new SendSyslogMessageDto
                    {
                        SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                    }, "US-703");

                    // Successful logins are also written to the failure-log table, with reason
                    // 17009 and the Success message, so the table records successes as well as
                    // failures.
                    var failedLogLogin = new t_LoginFailureLog
                    {
                        DomainNetBIOS = oDomain.NetBIOS,
                        Username = pUserADLoginDto.SamAccountName,
                        FailureReasonId = 17009L,
                        FailureReasonMessage = MessageConstants.Success,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = ApplicationConstants.AdminCreatedBy,
                        IsDeleted = 0
                    };
                    await _loginFailureLogRepository.Add(failedLogLogin);

                    return new ResultItem(true, new ADLoginResponseDto { Data = token, IsLogin = true }, "", HttpStatusCode.OK, "");
                }

                // No role map applies, so the token gets the single built-in "user" role with its
                // fixed GUID.
                var rolesList = new List<string>();
                var rolesGuidList = new List<Guid>();
                rolesList.Add("user");
                rolesGuidList.Add(new Guid("F11E355B-9C42-4C8A-83EB-B9F3F9F65734".ToLowerEng()));

                LoginUserGroupItem tokenData1 = new LoginUserGroupItem
                {
                    User = _mapper.Map<TokenUserInfoDto>(oUser),
                    Roles = rolesList,
                    RolesGuid = rolesGuidList,
                };

                var tokenTime1 = _token.AccessTokenExpiration;
                var token1 = await _tokenService.GetTokenAsync(tokenData1, tokenTime1, false);


                await _logService.AddSyslog(SysEventLogChildEnum.LogSuccessPortalLogonOperations, new SendSyslogMessageDto
                {
                    SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                }, "US-738");

                var failedLog1 = new t_LoginFailureLog
                {
                    DomainNetBIOS = oDomain.NetBIOS,
                    Username = pUserADLoginDto.SamAccountName,
                    FailureReasonId = 17009L,
                    FailureReasonMessage = MessageConstants.Success,
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = ApplicationConstants.AdminCreatedBy,
                    IsDeleted = 0
                };
                await _loginFailureLogRepository.Add(failedLog1);

                return new ResultItem(true, new ADLoginResponseDto { Data = token1, IsLogin = true }, "", HttpStatusCode.OK , "");



            }
            catch (Exception e)
            {
                // Any exception on the login path ends here. The full exception text is logged,
                // then a syslog event and a failure-log row with reason 17008 are written before
                // IsOk false is returned with an empty message.
                Singleton<LogHelper>.Instance.Write(log: e.ToString(), exceptionId: 9029, isError: true, data: null, methodName: MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                await _logService.AddSyslog(SysEventLogChildEnum.LogFailPortalLogonOperations, new SendSyslogMessageDto
                {
                    SamAccountName = pUserADLoginDto.SamAccountName ?? ""
                }, MessageConstants.UnwantedErrorOccurred + " US-763");

                var faId = new t_LoginFailureLog
                {
                    Username = pUserADLoginDto.SamAccountName,
                    FailureReasonId = 17008L,
                    FailureReasonMessage = MessageConstants.UnwantedErrorOccurred,
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = ApplicationConstants.AdminCreatedBy,
                    IsDeleted = 0
                };
                await _loginFailureLogRepository.Add(faId);

                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Kullanıcı listelemesini sayfalama ile getirir.
        /// </summary>
        /// <param name="pItem"></param>
        /// <returns></returns>
        public async Task<ResultItem> GetUserList(PaginationItem<UserSearchDto> pItem, bool? isDisabled, bool? isNotAgentUser)
        {
            try
            {
                // Paging, the two optional filters and the result shape are all handled by the
                // repository. This method only turns exceptions into a failure result.
                return await _usersRepository.GetPaginationData(pItem, isDisabled, isNotAgentUser);
            }
            catch (Exception e)
            {
                // These administrative methods log only e.Message, unlike ADLogin, which logs the
                // full exception text. The failure result uses HttpStatusCode.OK with an empty
                // message.
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8150, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Kullanıcı bilgilerini getirir
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResultItem> GetUserDetails(long userId)
        {
            try
            {
               
                // Returns whatever ResultItem the repository builds for this id, including its
                // not-found handling.
                return await _usersRepository.GetUserDetails(userId);
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8151, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }


        /// <summary>
        /// Kullanıcı Kayıt Bilgilerini Siler
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserDelete(long userId)
        {
            try
            {
                // The lookup has no IsDeleted filter, so soft-deleted users are found too.
                // Deletion here only clears IsAgentUser and stamps the modifier, and IsDeleted is
                // left unchanged.
                t_Users? oUser = await _usersRepository.Get(p => p.Id == userId);
                if (oUser == null)
                {
                    return new ResultItem(false, null, MessageConstants.UserNotFound, HttpStatusCode.OK, "");
                }

                oUser.IsAgentUser = false;
                oUser.ModifiedAt = DateTime.UtcNow;
                // ModifiedBy falls back to the admin constant when the session user's ObjectGuid
                // is empty. The same pattern recurs for the audit stamps throughout this class.
                oUser.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                await _usersRepository.Update(oUser);

                return new ResultItem(true, null, MessageConstants.UserDeletionSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8152, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Tek otlarak yetki değiştirir
        /// </summary>
        /// <param name="pLimitationSearchDto"></param>
        /// <returns></returns>
        public async Task<ResultItem> TypeChangeNone(List<LimitationSearchDto> pLimitationSearchDto)
        {
            try
            {
                List<long> oUserList = new();
                List<long> oADList = new();
                List<t_PolicyUserMaps> oPolicyUserMaps = new();

                // Entries are split by type: User entries go to the local user list, and every
                // other type goes to the AD objects service as one batch. A null Id is added as 0.
                foreach (var item in pLimitationSearchDto)
                {
                    if (item.AdObjectTypeScopeId == (long)ADObjectTypeEnum.User)
                    {
                        oUserList.Add(item.Id ?? 0);
                    }
                    else
                    {
                        oADList.Add(item.Id ?? 0);
                    }
                }
                if (oADList.Count > 0)
                {
                    await _aDObjectsService.TypeChangeNone(oADList);
                }
                if (oUserList.Count > 0)
                {
                    var oUserTempUpdateList = new List<t_Users>();
                    foreach (var item in oUserList)
                    {
                        // Each user is loaded by its own query, and unknown or deleted ids are
                        // skipped. A found user is reset to type None, and its active policy map,
                        // if any, is soft-deleted.
                        var oUserChange = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == item);
                        if (oUserChange != null)
                        {
                            oUserChange.UserTypeScopeId = (long)UserTypeEnum.None;
                            oUserChange.ModifiedAt = DateTime.UtcNow;
                            oUserChange.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            oUserTempUpdateList.Add(oUserChange);

                            // Get returns a single map, so at most one active policy map per user
                            // is removed here.
                            t_PolicyUserMaps? oUserPolicyMap = await _policyUserMapsRepository.Get(a => a.UserId == oUserChange.Id && a.IsDeleted == 0);
                            if (oUserPolicyMap != null)
                            {
                                oUserPolicyMap.IsDeleted = 1;
                                oUserPolicyMap.ModifiedAt = DateTime.UtcNow;
                                oUserPolicyMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                oPolicyUserMaps.Add(oUserPolicyMap);

                                oUserPolicyMap = null;
                            }
                        }
                    }

                    // All user changes are saved in one UpdateRange after the loop, and the policy
                    // maps afterwards. UpdateRange runs even when no listed user was found, with
                    // an empty list.
                    await _usersRepository.UpdateRange(oUserTempUpdateList);

                    if (oPolicyUserMaps.Count > 0)
                    {
                        //Kullanıcı politika eşleşmelerinin silinme işlemi
                        await _policyUserMapsRepository.UpdateRange(oPolicyUserMaps);
                    }

                }

                // Reported as UpdateSuccess whenever no exception occurs, even when no listed id
                // matched a row.
                return await Task.FromResult(new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, ""));

            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8152, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }
        /// <summary>
        /// Ad kullanıcının ilkeli kullanıcı yetkisini alır.
        /// </summary>
        /// <param name="pUserId"></param>
        /// <returns></returns>
        public async Task<ResultItem> EnableInheritance(long pUserId)
        {
            using TransactionScope tran = new TransactionScope(TransactionScopeOption.Required,
                        new TransactionOptions
                        {
                            IsolationLevel = IsolationLevel.ReadUncommitted
                        },
                        TransactionScopeAsyncFlowOption.Enabled);
            // The TransactionScope above is ambient and, with async flow enabled, follows the
            // awaits. The two updates commit only when Complete is called; disposing the scope
            // without Complete rolls the transaction back.
            try
            {
                // Both an active personal policy map and a live user are required. If either is
                // missing, the method returns a failure with an empty message before anything is
                // written.
                t_PolicyUserMaps? oUserPolicyMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.UserId == pUserId);
                if (oUserPolicyMap == null)
                {
                    tran.Dispose();
                    return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
                }

                t_Users? oUser = await _usersRepository.Get(a => a.IsDeleted == 0 && a.Id == pUserId);
                if (oUser == null)
                {
                    tran.Dispose();
                    return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
                }

                // The map is soft-deleted and the user type reset to None. Both objects are
                // changed in memory before either is saved.
                oUserPolicyMap.IsDeleted = 1;
                oUserPolicyMap.ModifiedAt = DateTime.UtcNow;
                oUserPolicyMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                oUser.UserTypeScopeId = (long)UserTypeEnum.None;
                oUser.ModifiedAt = DateTime.UtcNow;
                oUser.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                t_PolicyUserMaps oUserPolicyUpdated = await _policyUserMapsRepository.Update(oUserPolicyMap);
                // An update that returns null, or an entity with Id zero or below, counts as
                // failed. Disposing the scope without Complete then discards the map update
                // already made.
                if (oUserPolicyUpdated == null || (oUserPolicyUpdated != null && oUserPolicyUpdated.Id <= 0))
                {
                    tran.Dispose();
                    return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
                }

                t_Users oUserUpdated = await _usersRepository.Update(oUser);
                if (oUserUpdated == null || (oUserUpdated != null && oUserUpdated.Id <= 0))
                {
                    tran.Dispose();
                    return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
                }
                // Complete is reached only after both updates succeed.
                tran.Complete();
                return await Task.FromResult(new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, ""));

            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8152, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }
        /// <summary>
        /// Toplu Kullanıcı Kayıt Bilgilerini Siler
        /// </summary>
        /// <param name="userIdList"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserDeleteBulk(List<long> userIdList)
        {
            try
            {
                // Ids with no matching row are ignored. Matching rows are found whatever their
                // IsDeleted value and, as in UserDelete, only lose their agent-user flag.
                List<t_Users> oUserList = await _usersRepository.GetList(p => userIdList.Contains(p.Id));
                foreach (var item in oUserList)
                {
                    item.IsAgentUser = false;
                    item.ModifiedAt = DateTime.UtcNow;
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                }
                await _usersRepository.UpdateRange(oUserList);
                return new ResultItem(true, null, MessageConstants.UserDeletionSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8153, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// kullanıcı doğrulama yöntemini tekli olarak resetleme
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserResetAuthenticator(long userId)
        {
            try
            {
                // Soft-deleting every live key means the next authenticator request finds no used
                // key and goes through the QR step again.
                List<t_MfaKeys>? oMfaKeys = await _mfaKeysRepository.GetList(p => p.UserId == userId && p.IsDeleted == 0);

                // Only a null list is reported as UserAuthenticatorNotFound. An empty list goes to
                // the else branch, and the method reports success with nothing changed.
                if (oMfaKeys == null)
                {
                    return new ResultItem(false, null, MessageConstants.UserAuthenticatorNotFound, HttpStatusCode.OK, "");
                }else
                {
                    foreach (var item in oMfaKeys)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                    }
                    await _mfaKeysRepository.UpdateRange(oMfaKeys);
                }

                return new ResultItem(true, null, MessageConstants.UserAuthenticatorResetSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8154, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// secilen kullanıcılar için toplu olarak authenticator'u reset yapma. 
        /// </summary>
        /// <param name="userIdList"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserResetAuthenticatorBulk(List<long> userIdList)
        {
            try
            {
                // The bulk variant matches keys of the listed users regardless of IsDeleted and
                // soft-deletes them all in one UpdateRange. Users without keys are ignored.
                List<t_MfaKeys>? oMfaKeys = await _mfaKeysRepository.GetList(p => userIdList.Contains(p.UserId) );
                foreach (var item in oMfaKeys)
                {
                    item.IsDeleted = 1;
                    item.ModifiedAt = DateTime.UtcNow;
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                }
                await _mfaKeysRepository.UpdateRange(oMfaKeys);
                return new ResultItem(true, null, MessageConstants.UserAuthenticatorResetSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8155, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Kullanıcı veya kullanıcıların oturumlarını kapama
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserSendLogoff(long userId)
        {
            try
            {
                // Open sessions are those without SessionEnd. Logoff is only queued as
                // ForcedSignOut actions marked Waiting; the session itself is not changed
                // here.
                List<t_Sessions>? oSessionL = await _sessionsRepository.GetList(p => p.UserId == userId && p.SessionEnd == null && p.IsDeleted == 0);
                // No open session yields UserOpenSessionNotFound and queues no actions.
                if (!oSessionL.Any())
                {
                    return new ResultItem(false, null, MessageConstants.UserOpenSessionNotFound, HttpStatusCode.OK, "");
                }

                var oActions = new List<t_Actions>();

                // One Waiting ForcedSignOut action is built per open session, and all of them are
                // saved in a single AddRange.
                foreach (var item in oSessionL)
                {
                    oActions.Add(new t_Actions
                    {
                        ActionStatusScopeId = (long)ActionStatusEnum.Waiting,
                        ActionTypeScopeId = (long)ActionTypeScope.ForcedSignOut,
                        SessionId = item.Id,
                        IsDeleted = 0,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                            ? ApplicationConstants.AdminCreatedBy
                            : SessionHelper.User.User.ObjectGuid,
                    });
                }

                await _actionsRepository.AddRange(oActions);

                return new ResultItem(true, null, MessageConstants.LogoffSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8156, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Seçili kullanıcıların oturumlarını kapama
        /// </summary>
        /// <param name="userIdList"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserSendLogoffBulk(List<long> userIdList)
        {
            try
            {
                // Same as UserSendLogoff across several users. The not-found failure is returned
                // only when none of the listed users has an open session.
                List<t_Sessions>? oSessionL = await _sessionsRepository.GetList(p => userIdList.Contains(p.UserId) && p.SessionEnd == null && p.IsDeleted == 0);
                if (!oSessionL.Any())
                {
                    return new ResultItem(false, null, MessageConstants.UserOpenSessionNotFound, HttpStatusCode.OK, "");
                }

                var oActions = new List<t_Actions>();

                foreach (var item in oSessionL)
                {
                    oActions.Add(new t_Actions
                    {
                        ActionStatusScopeId = (long)ActionStatusEnum.Waiting,
                        ActionTypeScopeId = (long)ActionTypeScope.ForcedSignOut,
                        SessionId = item.Id,
                        IsDeleted = 0,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                            ? ApplicationConstants.AdminCreatedBy
                            : SessionHelper.User.User.ObjectGuid,
                    });
                }
                await _actionsRepository.AddRange(oActions);
                return new ResultItem(true, null, MessageConstants.LogoffSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8157, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Seçimli yetkilendirme
        /// </summary>
        /// <param name="usersChangeTypeDto"></param>
        /// <returns></returns>
        public async Task<ResultItem> LimitationChangeType(UsersChangeTypeDto usersChangeTypeDto)
        {
            try
            {
                List<long> oUserList = new();
                List<long> oADList = new();

                // Same split as TypeChangeNone: User entries go by id to UsersChangeType, and all
                // other types go to ADChangeType.
                foreach (var item in usersChangeTypeDto.UserIdList)
                {
                    if (item.AdObjectTypeScopeId == (long)ADObjectTypeEnum.User)
                    {
                        oUserList.Add(item.Id ?? 0);
                    }
                    else
                    {
                        oADList.Add(item.Id ?? 0);
                    }
                }

                if (oUserList.Count > 0)
                {

                    // Users are processed first, and a failure there returns at once, so AD
                    // objects in the same request are not changed.
                    var resUsers = await UsersChangeType(oUserList, usersChangeTypeDto.UserTypeScopeId, usersChangeTypeDto.PolicyId);
                    if (!resUsers.IsOk)
                        return resUsers;
                }

                if (oADList.Count > 0)
                {
                    await _aDObjectsService.ADChangeType(oADList, usersChangeTypeDto.UserTypeScopeId, usersChangeTypeDto.PolicyId);
                }

                return await Task.FromResult(new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, ""));

            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8158, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Seçimli yetkilendirme
        /// </summary>
        /// <param name="pUserSamAccountNameList"></param>
        /// <param name="pChangeType"></param>
        /// <param name="pPolicyId"></param>
        /// <returns></returns>
        public async Task<ResultItem> UsersChangeType(List<long> pUserSamAccountNameList, long pChangeType, long? pPolicyId)
        {
            try
            {
                List<t_PolicyUserMaps> oAddedPolicyUserMapList = new();
                List<t_PolicyUserMaps> oUpdatePolicyUserMapList = new();


                // pUserSamAccountNameList is matched against user Id values. Only live users are
                // loaded, and an empty result is reported as UserNotFound.
                List<t_Users> userList = await _usersRepository.GetList(a => pUserSamAccountNameList.Contains(a.Id)
                                                                     && a.IsDeleted == 0);

                if (!userList.Any())
                {
                    return new ResultItem(false, null, MessageConstants.UserNotFound, HttpStatusCode.OK, "");
                }

                foreach (t_Users user in userList)
                {
                    #region [--Tip Değiştirme İşlemleri--]
                    // Every loaded user gets the new type first. The policy-map work below depends
                    // on which type was chosen.
                    user.UserTypeScopeId = pChangeType;
                    user.ModifiedAt = DateTime.UtcNow;
                    user.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                        ? ApplicationConstants.AdminCreatedBy
                        : SessionHelper.User.User.ObjectGuid;
                    #endregion

                    // Unprotected users lose group inheritance, and their active personal policy
                    // map is soft-deleted.
                    if (pChangeType == (long)UserTypeEnum.Unprotected)
                    {
                        user.IsGroupInherit = false;
                        t_PolicyUserMaps? resPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.UserId == user.Id);
                        if (resPolicyUserMap != null)
                        {
                            resPolicyUserMap.IsDeleted = 1;
                            resPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                            resPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                                        ? ApplicationConstants.AdminCreatedBy
                                                        : SessionHelper.User.User.ObjectGuid;

                            oUpdatePolicyUserMapList.Add(resPolicyUserMap);
                        }
                    }
                    else
                    {
                        // Any other type needs a policy id. Without one, the method returns
                        // UpdateFail before any UpdateRange or AddRange call.
                        if (pPolicyId == null)
                        {
                            return new ResultItem(false, null, MessageConstants.UpdateFail, System.Net.HttpStatusCode.OK, "");
                        }

                        t_PolicyUserMaps? resPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.UserId == user.Id);

                        //Policy map kaydı yok, insert et.
                        if (resPolicyUserMap == null)
                        {
                            // New maps are marked IsProtected and collected for one AddRange after
                            // the loop.
                            oAddedPolicyUserMapList.Add(new t_PolicyUserMaps
                            {
                                IsDeleted = 0,
                                PolicyId = (long)pPolicyId,
                                UserId = user.Id,
                                IsProtected = true,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                            });
                        }
                        //Policy map kaydı var, update et.
                        else
                        {
                            // An existing active map is pointed at the new policy rather than a
                            // second map being added.
                            resPolicyUserMap.PolicyId = (long)pPolicyId;
                            resPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                            resPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                            oUpdatePolicyUserMapList.Add(resPolicyUserMap);
                        }
                    }
                }

                // Saves run in a fixed order after the loop: users, then new policy maps, then
                // changed policy maps. No TransactionScope wraps these calls, unlike in
                // EnableInheritance.
                if (userList.Count > 0)
                {
                    await _usersRepository.UpdateRange(userList);
                }

                if (oAddedPolicyUserMapList.Count > 0)
                {
                    await _policyUserMapsRepository.AddRange(oAddedPolicyUserMapList);
                }

                if (oUpdatePolicyUserMapList.Count > 0)
                {
                    await _policyUserMapsRepository.UpdateRange(oUpdatePolicyUserMapList);
                }

                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, "");

            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8158, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// Kulanıcının mfa yressini tanımlamak
        /// </summary>
        /// <param name="userSetPolicyDto"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserSetPolicy(UserSetPolicyDto userSetPolicyDto)
        {
            try
            {
                // Upsert of the user's personal policy: an active map is retargeted to the new
                // PolicyId, otherwise a new map is added.
                t_PolicyUserMaps? oPolicyUserMaps = await _policyUserMapsRepository.Get(p => p.UserId == userSetPolicyDto.UserId && p.IsDeleted == 0);
                //Eğer ki kullanıcıya özel bir policy var ise buraya ait bilgileri update ediyor, yoksa ekliyor
                if (oPolicyUserMaps == null)
                {
                    await _policyUserMapsRepository.Add(new t_PolicyUserMaps { PolicyId = userSetPolicyDto.PolicyId, UserId = userSetPolicyDto.UserId, IsDeleted = 0, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid });
                }
                else
                {
                    oPolicyUserMaps.PolicyId = userSetPolicyDto.PolicyId;
                    oPolicyUserMaps.ModifiedAt = DateTime.UtcNow;
                    oPolicyUserMaps.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                        ? ApplicationConstants.AdminCreatedBy
                        : SessionHelper.User.User.ObjectGuid;
                    await _policyUserMapsRepository.Update(oPolicyUserMaps);
                }
                // Same upsert for the user's MFA map, keyed by user id and set to MfaId. The two
                // upserts are saved by separate calls.
                t_MfaMaps? oMfaMaps = await _mfaMapsRepository.Get(p => p.UserId == userSetPolicyDto.UserId && p.IsDeleted == 0);
                if (oMfaMaps == null)
                {
                    await _mfaMapsRepository.Add(new t_MfaMaps { MfaId = userSetPolicyDto.MfaId, UserId = userSetPolicyDto.UserId, IsDeleted = 0, CreatedAt = DateTime.UtcNow, CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid });
                }
                else
                {
                    oMfaMaps.MfaId = userSetPolicyDto.MfaId;
                    oMfaMaps.ModifiedAt = DateTime.UtcNow;
                    oMfaMaps.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                        ? ApplicationConstants.AdminCreatedBy
                        : SessionHelper.User.User.ObjectGuid;
                    await _mfaMapsRepository.Update(oMfaMaps);
                }
                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, "");

            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8159, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
        }

        /// <summary>
        /// kullanıcı üzerindeki açık session bilgilerini getirir.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<ResultItem> UserOpenSessions(long userId)
        {
            // There is no try/catch here, so repository or mapping exceptions reach the caller.
            // Computer is loaded with each open session for the mapping below.
            var includes = new string[] { "Computer" };
            List<t_Sessions>? oSessionL = await _sessionsRepository.GetList(p => p.UserId == userId 
                                                                    && p.SessionEnd == null 
                                                                    && p.IsDeleted == 0, includes);
            if (!oSessionL.Any())
            {
                return new ResultItem(false, null, MessageConstants.UserOpenSessionNotFound, HttpStatusCode.OK, "");
            }
            // AutoMapper turns the session rows into OpenSessionDto items, which are returned as
            // Data.
            List<OpenSessionDto> openSessionIP = _mapper.Map<List<OpenSessionDto>>(oSessionL);
            return new ResultItem(true, openSessionIP, "", HttpStatusCode.OK, "");
        }


        public async Task<ResultItem> SendLogoffToSelectedSessions(List<long> sessionIdList)
        {
            try
            {
                var actions = new List<t_Actions>();
                foreach (var session in sessionIdList)
                {
                    // Each id is checked with its own query and must still have no SessionEnd.
                    // Closed or unknown ids are skipped, duplicate ids queue duplicate actions,
                    // and success is reported even when no action was added.
                    if (await _sessionsRepository.Get(p=>p.Id == session && p.SessionEnd == null) != null
                        ){
                        actions.Add(new t_Actions
                        {
                            ActionStatusScopeId = (long)ActionStatusEnum.Waiting,
                            ActionTypeScopeId = (long)ActionTypeScope.ForcedSignOut,
                            SessionId = session,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                ? ApplicationConstants.AdminCreatedBy
                                : SessionHelper.User.User.ObjectGuid,
                        });
                    }
                }
                await _actionsRepository.AddRange(actions);
                return new ResultItem(true, null, MessageConstants.LogoffSuccessful, HttpStatusCode.OK, "");
            }

            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.Message, exceptionId: 8156, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }

        }

        #region Altyapı

        /// <summary>
        /// Kullanıcı AD Login için parametre kontrolü yapar.
        /// </summary>
        /// <param name="pUserADLoginDto"></param>
        /// <returns></returns>
        private async Task<ResultItem> LoginParameterCheck(UserADLoginDto pUserADLoginDto)
        {
            try
            {
                string oUserName = pUserADLoginDto.SamAccountName.Trim();
                string oSignDomain = string.Empty, oSignUserName = string.Empty;
                string[] array = Array.Empty<string>();

                //Kullanıcı Adı domain\kullaniciadi formatında gelip gelmediğinin kontrolü.
                if (oUserName.Contains('\\') && !oUserName.Contains('@'))
                {
                    array = oUserName.Split("\\");
                    if (array.Length > 1)
                    {
                        oSignDomain = array[0].Trim().ToUpperEng();  //pDomain       
                        oSignUserName = array[1].Trim();   //pSamAccountName
                    }
                    // A leading backslash leaves an empty domain part and fails with
                    // DomainCouldNotBeResolved. A trailing one leaves an empty account part and
                    // fails with SamAccountNameCouldNotBeResolved.
                    if (oSignDomain.Length <= 0)
                    {
                        Singleton<LogHelper>.Instance.Write(log: "Domain adı çözümlenemedi.", exceptionId: 9022, isError: true, data: null, methodName: MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                        return new ResultItem(false, null, MessageConstants.DomainCouldNotBeResolved, HttpStatusCode.OK, "");
                    }
                    if (oSignUserName.Length <= 0)
                    {
                        Singleton<LogHelper>.Instance.Write(log: "Domain adı çözümlenemedi.", exceptionId: 9023, isError: true, data: null, methodName: MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                        return new ResultItem(false, null, MessageConstants.SamAccountNameCouldNotBeResolved, HttpStatusCode.OK, "");
                    }

                    var oResCatcheDomainData = await _domainsRepository.SetCacheDomain();
                    // Domain names are matched case-insensitively, by upper-casing both sides,
                    // against NetBIOS or FQDN among live domains. A row with Id zero or below is
                    // treated as not found.
                    t_Domains? oDomain = oResCatcheDomainData.FirstOrDefault(x => (x.NetBIOS.ToUpperEng() == oSignDomain || x.FQDN.ToUpperEng() == oSignDomain) && x.IsDeleted == 0);
                    if (oDomain == null || oDomain.Id <= 0)
                    {
                        Singleton<LogHelper>.Instance.Write(log: "Domain bilgisi temin edilemedi.", exceptionId: 9024, isError: true, data: null, methodName: MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                        return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                    }

                    // The DTO is rewritten in place with the bare account name and the domain's
                    // NetBIOS name and GUID. It is returned as Data so ADLogin can continue with
                    // it.
                    pUserADLoginDto.SamAccountName = oSignUserName;
                    pUserADLoginDto.DomainNetBios = oDomain.NetBIOS;
                    pUserADLoginDto.DomainGuid = oDomain.ObjectGUID;

                    return new ResultItem(true, pUserADLoginDto, "", HttpStatusCode.OK, "");
                }
                //kullanici@domain (UPN) formatında gelebilir - o sebeple kullanıcıyı her domainde LDAP ile arıyorum.
                else if (oUserName.Contains('@'))
                {
                    // Each live domain is tried in list order, and the first domain whose
                    // directory returns the user wins. A UPN present in two domains therefore
                    // resolves to the earlier one.
                    var oResCatcheDomainData = await _domainsRepository.SetCacheDomain();
                    List<t_Domains>? resultDomainList = oResCatcheDomainData.Where(x => x.IsDeleted == 0).ToList();

                    if (resultDomainList == null || resultDomainList.Count <= 0)
                    {
                        return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                    }

                    foreach (t_Domains? domainInfo in resultDomainList)
                    {

                        // LDAP settings are built from the domain row. The stored bind password is
                        // decrypted with the product key, and a null TLS flag becomes false.
                        ActiveDirectorySettingsDto settingsAdLdap = new ActiveDirectorySettingsDto
                        {
                            AdAuthentication = domainInfo.AdAuthentication,
                            Password = domainInfo.Password?.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                            FQDN = domainInfo.FQDN,
                            UserName = domainInfo.UserName,
                            Port = domainInfo.Port,
                            TLS = domainInfo.TLS ?? false
                        };

                        (bool found, string sAMAccountName) result = await Singleton<LdapHelper>.Instance.IsUserExistsInDomainAsync<object>(settingsAdLdap, $"(&(objectCategory=user)(objectClass=person)(userPrincipalName={EscapeLdapFilterValue(oUserName)}))");
                        // The UPN enters the filter only through EscapeLdapFilterValue, so
                        // characters such as * or ( are matched literally instead of changing the
                        // filter. The directory's sAMAccountName replaces the typed UPN in the
                        // DTO.
                        bool oIsFoundUser = result.found;
                        string? oDomainSamAccountName = result.sAMAccountName;
                        if (oIsFoundUser == true)
                        {
                            pUserADLoginDto.SamAccountName = oDomainSamAccountName;
                            pUserADLoginDto.DomainNetBios = domainInfo.NetBIOS;
                            pUserADLoginDto.DomainGuid = domainInfo.ObjectGUID;

                            return new ResultItem(true, pUserADLoginDto, "", HttpStatusCode.OK, "");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged with their full text and fall through to the same failure
                // result as an unresolved name.
                Singleton<LogHelper>.Instance.Write(log: e.ToString(), exceptionId: 9025, isError: true, data: null, methodName: MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
            }
            return new ResultItem(false, null, "", System.Net.HttpStatusCode.BadRequest, "");
        }

        /// <summary>
        /// LDAP filtresine eklenecek değerdeki özel karakterleri kaçırır.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each filter metacharacter becomes a backslash followed by its two-digit hex code,
            // and all other characters pass through. Example: a*b(c) becomes a\2ab\28c\29.
            var escaped = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // The backslash itself is escaped, so a backslash already in the input cannot
                    // be read as the start of an escape sequence.
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Super admin root için login validation yapar.
        /// </summary>
        /// <param name="pUserADLoginDto"></param>
        /// <returns></returns>
        private async Task<ResultItem> IsSuperAdmin(UserADLoginDto pUserADLoginDto)
        {
            try
            {
                // The password is checked by the settings service. On success, a token is built
                // for a fixed root identity with the single root role and its fixed GUID, with no
                // domain, AD lookup or second factor involved.
                if (await _settingsService.IsSuperAdminControl(pUserADLoginDto.Password))
                {
                    var oRoles = new List<string>();
                    var oRolesGuid = new List<Guid>();
                    oRoles.Add("root");
                    oRolesGuid.Add(new Guid("C74BD85D-679A-4748-96B1-B427C92E0691".ToLowerEng()));

                    LoginUserGroupItem tokenData5 = new LoginUserGroupItem
                    {
                        User = new TokenUserInfoDto
                        {
                            DisplayName = "root",
                            ObjectGuid = new Guid("C74BD85D-679A-4748-96B1-B427C92E0691".ToLowerEng()),
                            SamAccountName = "root",
                            UserPrincipalName = "root"
                        },
                        Roles = oRoles,
                        RolesGuid = oRolesGuid
                    };

                    var tokenTime5 = _token.AccessTokenExpiration;
                    var token5 = await _tokenService.GetTokenAsync(tokenData5, tokenTime5, false);

                    return new ResultItem(true, new ADLoginResponseDto { Data = token5, IsLogin = true }, "", HttpStatusCode.OK, "");

                }
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.ToString(), exceptionId: 9031, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
            }

            // A wrong password, or any exception during the check or token build, is recorded with
            // reason 17001 and answered with UsernamePasswordIncorrect and BadRequest.
            var failedLog2 = new t_LoginFailureLog
            {
                Username = pUserADLoginDto.SamAccountName,
                FailureReasonId = 17001L,
                FailureReasonMessage = MessageConstants.UsernamePasswordIncorrect,
                CreatedAt = DateTime.UtcNow,
                CreatedBy = ApplicationConstants.AdminCreatedBy,
                IsDeleted = 0
            };
            await _loginFailureLogRepository.Add(failedLog2);

            return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, System.Net.HttpStatusCode.BadRequest, "");
        }

        //Kullanıcıların korumalı ve korumasız durumlarını listeler.
        public async Task<ResultItem> ProtectedAndUnprotectedUserCount()
        {
            // Pass-through to the repository, with no error handling here.
            return await _usersRepository.ProtectedAndUnprotectedUserCount();
        }

        #endregion

        /// <summary>
        /// AD'ye ulaşıp kullanıcıları dolaşarak bilgilerini yeniler ve bu sırada politika durumlarını AD kullanıcılarına aktarır.
        /// </summary>
        public async Task<ResultItem> UserAdSync()
        {
            try
            {
                // Domains are loaded once for the whole run and looked up per user by DomainId.
                var oResCatcheDomainData = await _domainsRepository.SetCacheDomain();

                ResultItem agentSettings = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                // Minimum age of the last AD sync, in seconds: 30 by default, or AdItemsSync from
                // the agent settings when they load. Example: AdItemsSync 60 at 12:00:00 UTC
                // selects users last synced before 11:59:00 UTC.
                var seconds = 30;
                if (agentSettings?.Data != null)
                {

                    var data = (SessionLimit.Model.DTOs.Entity.t_SettingsDto)agentSettings.Data;
                    var oAgentSettings = Singleton<JsonHelper>.Instance.DeserializeObject<SessionLimit.Model.DTOs.Agent.Response.AgentSettingResponseDto>(data.JSON);
                    seconds = oAgentSettings is null ? seconds : oAgentSettings.AdItemsSync;
                }

                DateTime AdSyncDatetime = DateTime.UtcNow.AddSeconds(seconds * -1);

                //Bir önceki AD işleminden tam olarak geçtiyse açar aksi taktirde gerçekleştirmez.
                List<t_Users> users = await _usersRepository.GetList(p => p.IsDeleted == 0
                                                                && p.LastADSyncTime < AdSyncDatetime
                                                                && (p.UserTypeScopeId == (long)UserTypeEnum.None || 
                                                                p.UserTypeScopeId == (long)UserTypeEnum.Protected));

                List<t_Users> oUserArray = new List<t_Users>();
                List<t_ADObjectMaps> addedADObjectMapsList = [];
                List<t_ADObjectMaps> updatedADObjectMapsList = [];

                // Users of type None or Protected whose last sync is older than the cut-off are
                // refreshed one by one. A user whose domain is missing, or whose AD lookup returns
                // null, is skipped.
                foreach (var item in users)
                {
                    //Bu kullanıcının veritabanından politikasını getiriyoruz.

                    t_PolicyUserMaps oUserPolicy = await _policyUserMapsService.UserPolicies(item.Id);

                    await _cacheVersionRepository.Get(p => p.CacheTypeScopeId == (long)CacheTypeEnum.MFAPolicyUserMaps && p.IsDeleted == 0);

                    t_Domains userDomain = oResCatcheDomainData.FirstOrDefault(a => a.IsDeleted == 0 && a.Id == item.DomainId);
                    if (userDomain == null)
                    {
                        continue;
                    }

                    ADUserGroupAndOUDto oUserAD = await Singleton<ADHelper>.Instance.CompleteUserInformation(new ADUserRequestDto { SamAccountName = item.SamAccountName, UserSID = item.ObjectSid }, userDomain, _mapper, item);
                    if (oUserAD == null)
                    {
                        continue;
                    }
                    oUserAD.User.IsDeleted = 0;

                    oUserAD.FullList.ForEach(a =>
                    {
                        a.DomainId = userDomain.Id;
                    });

                    var aDObjectAdded = await _aDObjectsService.ADObjectSync(oUserAD.FullList);

                    // A user for whom UserPolicies returns a policy is marked Protected when the
                    // AD data leaves it at None or shows group inheritance.
                    if (oUserPolicy != null)
                    {
                        //AD dan inherit yapıldığı tespit edilirse aşağıdaki code blogu çalışacak ve user type korumalı olarak işaretlenecek
                        if (oUserAD.User.UserTypeScopeId == (long)UserTypeEnum.None 
                            || (oUserAD.User.IsGroupInherit != null && (bool)oUserAD.User.IsGroupInherit))
                        {
                            oUserAD.User.UserTypeScopeId = (long)UserTypeEnum.Protected;
                            oUserAD.User.ModifiedAt = DateTime.UtcNow;
                            oUserAD.User.ModifiedBy = Guid.NewGuid();
                        }
                    }

                    //Kullanıcının AD agent user tasarısı
                    oUserAD.User.IsAgentUser = true;
                    // Every synced user is flagged as an agent user, has its phone encrypted and
                    // is queued. Nothing is written to the database inside the loop.
                    if (!string.IsNullOrEmpty(oUserAD.User.Phone))
                    {
                        oUserAD.User.Phone = oUserAD.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                    }
                    oUserArray.Add(oUserAD.User);
                    // ADObjectMapUserForAdSync returns new and changed maps instead of saving
                    // them, so all map changes can be written in bulk after the loop.
                    var (addedMaps, updatedMaps) = await _aDObjectMapsService.ADObjectMapUserForAdSync(aDObjectAdded, item.Id);
                    addedADObjectMapsList.AddRange(addedMaps);
                    updatedADObjectMapsList.AddRange(updatedMaps);
                }

                //Kullanıcıları toplu olarak db kaydı.
                if (oUserArray.Count > 0)
                {
                    // Writes happen in three bulk calls: users, then inserted maps, then updated
                    // maps. An exception in any of them returns a failure result with
                    // HttpStatusCode.OK.
                    await _usersRepository.BulkUpdateAsync(oUserArray);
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
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(log: e.ToString(), exceptionId: 8162, isError: true, data: null, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }

        }
    }
}

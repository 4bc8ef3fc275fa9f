/*
 * Reads and writes settings rows through ISettingsRepository and serves the portal's test and
 * licence actions. Every internal write (the syslog list and the licence) ends in SaveSettings,
 * which serializes the object and goes through AddOrUpdateSettingsAsync, so stamping and audit
 * entries happen in one place. Reads go through GetRow, which ignores soft-deleted rows, and
 * through GetSettings or GetSettingsList, which deserialize the JSON. Every public method catches
 * exceptions, logs them with its own event number and returns false or a failed ResultItem instead
 * of throwing. Licence reads are checked by a LicenseService built with this instance.
 */
using System.Net;
using System.Reflection;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using SMS.Provider.Enums;
using SMS.Provider.Extentions;
using Telrilix.License.Helpers;
using Telrilix.License.Items;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Each settings kind is one t_Settings row keyed by its SettingsType GUID, with the settings
    /// object as JSON. Syslog servers are kept as a list in the SyslogSettings row.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly ISettingsRepository _settingsRepository;
        private readonly IMapper _mapper;
        private readonly LogService _logService;

        /// <summary>
        /// Audit scopes (add, change) written when a settings row is saved.
        /// </summary>
        private static readonly Dictionary<Guid, (SysEventLogChildEnum Add, SysEventLogChildEnum Change)> _syslogScopes = new()
        {
            { SettingsType.AgentSettings, (SysEventLogChildEnum.LogAddAgentSettings, SysEventLogChildEnum.LogChangeAgentSettings) },
            { SettingsType.ServerSettings, (SysEventLogChildEnum.LogAddServerSettings, SysEventLogChildEnum.LogChangeServerSettings) },
            { SettingsType.EventGrooming, (SysEventLogChildEnum.LogAddServerSettings, SysEventLogChildEnum.LogChangeServerSettings) },
            { SettingsType.SessionGrooming, (SysEventLogChildEnum.LogAddServerSettings, SysEventLogChildEnum.LogChangeServerSettings) },
            { SettingsType.NotificationSettings, (SysEventLogChildEnum.LogAddEMailSettings, SysEventLogChildEnum.LogChangeEMailSettings) },
            { SettingsType.Portal2FASettings, (SysEventLogChildEnum.LogAddPortal2FASettings, SysEventLogChildEnum.LogChangePortal2FASettings) },
            { SettingsType.SmsTextSettings, (SysEventLogChildEnum.LogAddSMSSettings, SysEventLogChildEnum.LogChangeSMSSettings) },
            { SettingsType.SyslogSettings, (SysEventLogChildEnum.LogAddSyslogSettings, SysEventLogChildEnum.LogChangeSyslogSettings) },
            { SettingsType.SyslogMessageSettings, (SysEventLogChildEnum.LogAddSyslogSettings, SysEventLogChildEnum.LogChangeSyslogSettings) }
        };

        public SettingsService(ISettingsRepository settingsRepository, IMapper mapper)
        {
            _settingsRepository = settingsRepository;
            _mapper = mapper;
            // LogService is built here with this service rather than injected, so each
            // SettingsService has its own.
            _logService = new LogService(this);
        }

        /// <summary>
        /// Compares the given password with the built-in user's stored one after both go through
        /// ToDecrypt with the product key. Empty input, a missing row, an empty stored password or
        /// any exception gives false.
        /// </summary>
        public async Task<bool> IsSuperAdminControl(string pPassword)
        {
            try
            {
                if (pPassword.IsNullOrEmpty())
                {
                    return false;
                }

                // BuiltInUserSettings is seeded by DatabaseInitializer with a null password when
                // no root password was configured, which ends at the next check.
                var builtInUser = await GetSettings<BuiltInUserSettingsDto>(SettingsType.BuiltInUserSettings);
                if (builtInUser == null || builtInUser.Password.IsNullOrEmpty())
                {
                    return false;
                }

                // Stored and given passwords may be encrypted with the product key; ToDecrypt
                // leaves plain text as it is.
                return builtInUser.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr) == pPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
            }
            catch (Exception ex)
            {
                // Each method here logs under its own number, 8230 through 8243, so a log entry
                // points back to one method.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8230, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return false;
            }
        }

        public async Task<ResultItem> GetSettingsByGuid(Guid settingsGuid)
        {
            try
            {
                var entity = await GetRow(settingsGuid);
                // A missing or soft-deleted row gives a failed result with status OK, not an
                // exception.
                if (entity == null)
                {
                    return new ResultItem(false, null, MessageConstants.NoRecordFound, HttpStatusCode.OK);
                }

                // Callers get the row mapped to t_SettingsDto with its raw JSON text, not a
                // deserialized object.
                return new ResultItem(true, _mapper.Map<t_SettingsDto>(entity), "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8231, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK);
            }
        }

        public async Task<ResultItem> AddOrUpdateSettingsAsync(t_SettingsDto settingsDto)
        {
            try
            {
                // When the session user has an empty ObjectGuid, the change is attributed to
                // ApplicationConstants.AdminCreatedBy.
                var userGuid = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                // Looking up by RowGUID decides between add and update, and any Id in the DTO is
                // not used for the lookup.
                var entity = await GetRow(settingsDto.RowGUID);
                bool isAdd = entity == null;
                if (isAdd)
                {
                    entity = _mapper.Map<t_Settings>(settingsDto);
                    // A new row always starts with Id 0, not deleted, UTC creation stamps and no
                    // modification fields, whatever the DTO carried.
                    entity.Id = 0;
                    entity.IsDeleted = 0;
                    entity.CreatedAt = DateTime.UtcNow;
                    entity.CreatedBy = userGuid;
                    entity.ModifiedAt = null;
                    entity.ModifiedBy = null;
                    // The repository signals failure by returning null.
                    if (await _settingsRepository.Add(entity) == null)
                    {
                        return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest);
                    }
                }
                else
                {
                    // On update only JSON and the modification stamps change; SettingsName and the
                    // other DTO fields are ignored.
                    entity.JSON = settingsDto.JSON;
                    entity.ModifiedAt = DateTime.UtcNow;
                    entity.ModifiedBy = userGuid;
                    if (await _settingsRepository.Update(entity) == null)
                    {
                        return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest);
                    }
                }

                // Audit entries need a real session user and a RowGUID listed in _syslogScopes, so
                // saving LicenseSettings, for example, writes none.
                if (SessionHelper.User.User.ObjectGuid != Guid.Empty && _syslogScopes.TryGetValue(settingsDto.RowGUID, out var scope))
                {
                    // isAdd picks which member of the pair is logged, so the first save of a row
                    // logs its Add scope and later saves log Change.
                    await _logService.AddSyslog(isAdd ? scope.Add : scope.Change, new SendSyslogMessageDto()
                    {
                        SamAccountName = SessionHelper.User.User.SamAccountName ?? "",
                    });
                }

                return new ResultItem(true, null, isAdd ? MessageConstants.AddSuccess : MessageConstants.UpdateSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8232, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Read-modify-write of the whole list. The incoming server replaces the entry with the
        /// same SyslogGUID, or is appended when none matches.
        /// </summary>
        public async Task<ResultItem> AddOrUpdateSyslogSettings(SyslogSettingsDto syslogSetting)
        {
            try
            {
                var list = await GetSettingsList<SyslogSettingsDto>(SettingsType.SyslogSettings);
                // An incoming empty GUID still replaces any stored entry whose GUID is also empty;
                // a non-empty GUID that matches nothing is appended and keeps that GUID.
                var index = list.FindIndex(a => a.SyslogGUID == syslogSetting.SyslogGUID);
                if (index < 0)
                {
                    if (syslogSetting.SyslogGUID == Guid.Empty)
                    {
                        syslogSetting.SyslogGUID = Guid.NewGuid();
                    }
                    list.Add(syslogSetting);
                }
                else
                {
                    list[index] = syslogSetting;
                }

                // The name passed here is only used when the row is created; an update keeps the
                // stored name.
                return await SaveSettings(SettingsType.SyslogSettings, "SyslogSettings", list);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8233, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest);
            }
        }

        public async Task<ResultItem> DeleteSyslogSetting(Guid syslogSetting)
        {
            try
            {
                var list = await GetSettingsList<SyslogSettingsDto>(SettingsType.SyslogSettings);
                // RemoveAll drops every entry with that GUID; a count of 0 means nothing matched,
                // and nothing is saved.
                if (list.RemoveAll(a => a.SyslogGUID == syslogSetting) == 0)
                {
                    return new ResultItem(false, null, MessageConstants.NoRecordFound, HttpStatusCode.OK);
                }

                var result = await SaveSettings(SettingsType.SyslogSettings, "SyslogSettings", list);
                // The save result is rewrapped so its message speaks of deleting, while its status
                // code passes through.
                return new ResultItem(result.IsOk, null, result.IsOk ? MessageConstants.DeletedSuccess : MessageConstants.DeletedFail, result.StatusCode);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8234, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Takes the same path as every other settings row, including the SmsTextSettings audit
        /// scope.
        /// </summary>
        public async Task<ResultItem> AddOrUpdateSmsTextSettingsAsync(t_SettingsDto settingsDto)
        {
            return await AddOrUpdateSettingsAsync(settingsDto);
        }

        /// <summary>
        /// The uploaded file holds the offline licence as JSON; it is stored only when the licence
        /// check accepts it.
        /// </summary>
        public async Task<ResultItem> OfflineLicenseUpload(IFormFile licenseFile)
        {
            try
            {
                // A null or empty upload is rejected before the stream is opened.
                if (licenseFile == null || licenseFile.Length == 0)
                {
                    return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.BadRequest);
                }

                string content;
                using (var reader = new StreamReader(licenseFile.OpenReadStream()))
                {
                    content = await reader.ReadToEndAsync();
                }

                // Text that deserializes to null is rejected here; any exception while reading or
                // parsing ends in the catch with the same message.
                var offlineLicense = Singleton<JsonHelper>.Instance.DeserializeObject<OfflineLicenseSettingsDto>(content);
                if (offlineLicense == null)
                {
                    return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.BadRequest);
                }

                // The DTO is mapped to the licence library's item type and checked against the
                // product GUID; a failed check's message goes through CheckLanguage.
                var check = await LicenseHelper.Instance.CheckOfflineLicense(ApplicationStatics.ProcudctGUIDStr, _mapper.Map<OfflineLicenseInfoItem>(offlineLicense));
                if (!check.isLicenseValid)
                {
                    return new ResultItem(false, null, MessageConstants.CheckLanguage(check.message), HttpStatusCode.BadRequest);
                }

                // Other stored licence settings are kept and only the selected type and offline
                // part change, so a stored online licence survives a switch to offline.
                var licenseSettings = await GetSettings<LicenseSettingsDto>(SettingsType.LicenseSettings) ?? new LicenseSettingsDto();
                licenseSettings.SelectedLicenseType = (long)LicenseTypeEnum.Offline;
                licenseSettings.OfflineLicense = offlineLicense;
                return await SaveSettings(SettingsType.LicenseSettings, "LicenseSettings", licenseSettings);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8235, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Logs in to the online licence service with the customer account; the account is stored
        /// (encrypted) only when the licence check accepts it.
        /// </summary>
        public async Task<ResultItem> OnlineLicenseLogin(OnlineLicenseItem item)
        {
            try
            {
                if (item == null || item.Email.IsNullOrEmpty() || item.Password.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.OK);
                }

                var licenseSettings = await GetSettings<LicenseSettingsDto>(SettingsType.LicenseSettings) ?? new LicenseSettingsDto();
                // The first login creates the online part with only the product GUID; later logins
                // reuse the stored product details.
                var onlineLicense = licenseSettings.OnlineLicense ?? new OnlineLicenseDto { ProductGuid = ApplicationStatics.ProcudctGUID };
                // The machine id is read again on every login, so the check always uses this
                // machine's id.
                onlineLicense.MachineID = LicenseHelper.Instance.GetMachineId();

                // The form's email and password are sent as typed, while the stored anonymous
                // login pair is decrypted with the product key first.
                var check = await LicenseHelper.Instance.CheckOnlineLicense(ApplicationStatics.ProcudctGUIDStr, new OnlineLicenseInfoItem()
                {
                    ProductGuid = onlineLicense.ProductGuid,
                    ProductName = onlineLicense.ProductName,
                    ProductVersion = onlineLicense.ProductVersion,
                    CustomerEmail = item.Email,
                    CustomerPassword = item.Password,
                    LoginAnonymousEmail = onlineLicense.LoginAnonymousEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                    LoginAnonymousPassword = onlineLicense.LoginAnonymousPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                    MachineID = onlineLicense.MachineID
                }, Telrilix.License.Enumerations.CacheDurationEnum.LicenseKeyInMemoryCache100Minute, true);
                if (!check.isLicenseValid)
                {
                    return new ResultItem(false, null, MessageConstants.CheckLanguage(check.message), HttpStatusCode.OK);
                }

                // Only after a valid check are the email and password encrypted and stored; a
                // failed login changes nothing.
                onlineLicense.CustomerEmail = item.Email.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                onlineLicense.CustomerPassword = item.Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                licenseSettings.SelectedLicenseType = (long)LicenseTypeEnum.Online;
                licenseSettings.OnlineLicense = onlineLicense;
                return await SaveSettings(SettingsType.LicenseSettings, "LicenseSettings", licenseSettings);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8236, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.OK);
            }
        }

        public async Task<ResultItem> GetMachineId()
        {
            try
            {
                // Task.FromResult wraps the synchronous call so the method fits the async
                // interface.
                return await Task.FromResult(new ResultItem(true, LicenseHelper.Instance.GetMachineId(), "", HttpStatusCode.OK));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8237, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK);
            }
        }

        public async Task<ResultItem> GetOfflineLicenseInfo()
        {
            return await GetLicenseInfo(LicenseTypeEnum.Offline, ls =>
            {
                // The password is blanked on the deserialized copy only; nothing is saved
                // afterwards, so the stored row keeps it.
                ls.OfflineLicense.CustomerPassword = null;
                return ls.OfflineLicense;
            });
        }

        public async Task<ResultItem> GetOnlineLicenseInfo()
        {
            return await GetLicenseInfo(LicenseTypeEnum.Online, ls =>
            {
                // The stored email is decrypted for display, and the password and anonymous login
                // pair are removed from the copy.
                ls.OnlineLicense.CustomerEmail = ls.OnlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
                ls.OnlineLicense.CustomerPassword = null;
                ls.OnlineLicense.LoginAnonymousEmail = null;
                ls.OnlineLicense.LoginAnonymousPassword = null;
                return ls.OnlineLicense;
            });
        }

        public async Task<ResultItem> GetOnlineLicenseCustomerInfo()
        {
            // Gives only the decrypted customer email, and only while the stored licence is online
            // and valid.
            return await GetLicenseInfo(LicenseTypeEnum.Online, ls => ls.OnlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr));
        }

        /// <summary>
        /// Sends a test mail to MailAddr with the SMTP settings from the form.
        /// </summary>
        public async Task<ResultItem> SendTestMail(TestMailDto notificationSettings)
        {
            try
            {
                var mailSettings = notificationSettings?.baseSettings;
                // Both the SMTP block and a target address are required; a null form reaches this
                // check through the null-conditional read.
                if (mailSettings == null || notificationSettings.MailAddr.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.NotificationControl, HttpStatusCode.BadRequest);
                }

                // With IsAuth the sender is the login account, otherwise FromTo; the form's
                // password goes through ToDecrypt with the product key.
                var resultEmail = await Singleton<EmailHelper>.Instance.SendEmail(new EmailItem
                {
                    Host = mailSettings.ServerName,
                    EnableSSL = mailSettings.TLS,
                    Port = mailSettings.Port,
                    FromUser = mailSettings.IsAuth ? mailSettings.UserMail : mailSettings.FromTo,
                    Password = mailSettings.UserPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                    ToUser = notificationSettings.MailAddr,
                    EmailAuthenticationType = mailSettings.IsAuth ? EmailSettingsAuthenticationTypeEnum.SpeciedUser : EmailSettingsAuthenticationTypeEnum.Anonymous,
                    Subject = "SessionLimit test mail",
                    Body = "SessionLimit test mail"
                });

                // Any failure from EmailHelper is reported as a mail address problem with 400.
                return resultEmail.IsOk
                    ? new ResultItem(true, null, MessageConstants.Success, HttpStatusCode.OK)
                    : new ResultItem(false, null, MessageConstants.CheckMailAdress, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8238, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.CheckMailAdress, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Sends a test SMS to the number through the provider settings from the form.
        /// </summary>
        public async Task<ResultItem> SendTestSMS(SLSmsProviderItem smsProviderItem, string PhoneNumber)
        {
            try
            {
                if (smsProviderItem?.smsProvider == null)
                {
                    return new ResultItem(false, null, MessageConstants.FailedToSendSMS, HttpStatusCode.OK);
                }

                // The number returned by CorrectPhoneNumberSeslim, not the raw input, is the one
                // sent.
                var (isPhoneCorrect, phoneNumber) = PhoneNumber.CorrectPhoneNumberSeslim();
                if (!isPhoneCorrect)
                {
                    return new ResultItem(false, null, MessageConstants.ADSmsInfoControl, HttpStatusCode.OK);
                }

                // The stored enum is cast through int to SMS.Provider's enum. The provider object
                // is then serialized back to JSON so that ToJsonStringToSmsProviderSP can
                // deserialize it into the concrete provider class for that kind.
                var smsProvider = ((SmsProviderEnum)(int)smsProviderItem.smsProviderEnum)
                    .ToJsonStringToSmsProviderSP(Singleton<JsonHelper>.Instance.SerializeObject(smsProviderItem.smsProvider));
                // Null covers the kinds with no sender in the library, such as None or
                // ILETIYONETIMI, as well as JSON that yields no object.
                if (smsProvider == null)
                {
                    return new ResultItem(false, null, MessageConstants.FailedToSendSMS, HttpStatusCode.OK);
                }

                smsProvider.Message = "SessionLimit test SMS";
                smsProvider.Phones = new List<string> { phoneNumber };
                var sendResult = await smsProvider.SendMessage();

                // On failure the gateway's answer is returned as Data so the portal can show it.
                return sendResult.IsSend
                    ? new ResultItem(true, null, MessageConstants.Success, HttpStatusCode.OK)
                    : new ResultItem(false, sendResult.Result, MessageConstants.FailedToSendSMS, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8239, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.FailedToSendSMS, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Tree of the audit scopes for the syslog message settings: parent scope, child scope, and
        /// under each child one leaf per destination keyed "childScopeId-syslogMessageTypeId" (the
        /// form AddOrUpdateSyslogMessageSettings reads back).
        /// </summary>
        public async Task<ResultItem> GetLogSettingsScopes()
        {
            try
            {
                // Parents are sorted by value so that each one owns the child values up to the
                // next parent.
                var parents = Enum.GetValues<SysEventLogParentEnum>().OrderBy(p => p).ToList();
                // A child belongs to parent i when its value is above that parent and below parent
                // i+1, and the last parent takes every larger child. With parents 100 and 200,
                // child 150 goes under 100 and 250 under 200. A child equal to a parent or below
                // the first one appears nowhere. Under child 150, message type 2 gives the leaf
                // key "150-2".
                var tree = parents.Select((parent, i) => new LogSettingsScopesDto
                {
                    Key = ((int)parent).ToString(),
                    Label = MessageConstants.CheckLanguage(parent.ToString()),
                    Data = ((int)parent).ToString(),
                    Children = Enum.GetValues<SysEventLogChildEnum>()
                        .Where(c => (int)c > (int)parent && (i == parents.Count - 1 || (int)c < (int)parents[i + 1]))
                        .Select(child => new LogSettingsScopesDto
                        {
                            Key = ((int)child).ToString(),
                            Label = MessageConstants.CheckLanguage(child.ToString()),
                            Data = ((int)child).ToString(),
                            Children = Enum.GetValues<SyslogMessageTypeEnum>().Select(type => new LogSettingsScopesDto
                            {
                                Key = $"{(int)child}-{(int)type}",
                                Label = MessageConstants.CheckLanguage(type.ToString()),
                                Data = $"{(int)child}-{(int)type}",
                                Children = new List<LogSettingsScopesDto>()
                            }).ToList()
                        }).ToList()
                }).ToList();

                // Task.FromResult keeps the method async although the tree is built without any
                // awaits.
                return await Task.FromResult(new ResultItem(true, tree, "", HttpStatusCode.OK));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8240, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// The saved selection as "scopeId-syslogMessageTypeId" keys (empty when nothing is saved).
        /// </summary>
        public async Task<ResultItem> GetSyslogMessageSettings()
        {
            try
            {
                // A missing row gives an empty list through GetSettingsList, so this still reports
                // success.
                var list = await GetSettingsList<SyslogMessageSettingsDto>(SettingsType.SyslogMessageSettings);
                return new ResultItem(true, list.Select(a => $"{a.ScopeId}-{a.SyslogMessageTypeId}").ToList(), "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8241, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Sends a test message to every configured syslog server; Data lists the outcome per server.
        /// </summary>
        public async Task<ResultItem> SyslogTest()
        {
            try
            {
                var list = await GetSettingsList<SyslogSettingsDto>(SettingsType.SyslogSettings);
                // Having no configured server counts as a failure rather than an empty success.
                if (list.Count == 0)
                {
                    return new ResultItem(false, null, MessageConstants.NoRecordFound, HttpStatusCode.OK);
                }

                var results = list.Select(s =>
                {
                    // Servers are tried one after another. Every protocol except UDP passes true
                    // for the connection flag, and every format except RFC3164 is sent as RFC5424.
                    var (isOk, message) = Singleton<SyslogHelper>.Instance.Send(new SyslogMessageItem(
                        s.ServerAdress,
                        s.Port,
                        SyslogFacilityEnum.User,
                        SyslogLevelEnum.Information,
                        "SessionLimit syslog test",
                        s.Protocol != SysLogProtocolEnum.UDP,
                        s.TlsSsl,
                        s.Format == SysLogMessageFormatEnum.RFC3164 ? SyslogMessageType.Rfc3164 : SyslogMessageType.Rfc5424,
                        DateTime.Now));
                    return new { s.SyslogGUID, s.ServerAdress, s.Port, IsOk = isOk, Message = message };
                }).ToList();

                // IsOk requires every server to succeed, so one failure makes the whole result
                // false.
                return new ResultItem(results.All(r => r.IsOk), results, "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8242, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Soft-deleted rows are invisible to every read and to the add-or-update choice, so saving
        /// over a deleted row's GUID adds a new row.
        /// </summary>
        private Task<t_Settings> GetRow(Guid settingsGuid) => _settingsRepository.Get(a => a.IsDeleted == 0 && a.RowGUID == settingsGuid);

        /// <summary>
        /// The object kept as JSON in one settings row; default when the row is missing.
        /// </summary>
        private async Task<T> GetSettings<T>(Guid settingsGuid)
        {
            var entity = await GetRow(settingsGuid);
            // A missing row gives default, null for the reference types used here, which callers
            // replace with an empty or new object.
            return entity == null ? default : Singleton<JsonHelper>.Instance.DeserializeObject<T>(entity.JSON);
        }

        /// <summary>
        /// The list kept as JSON in one settings row; empty when the row is missing.
        /// </summary>
        private async Task<List<T>> GetSettingsList<T>(Guid settingsGuid) => await GetSettings<List<T>>(settingsGuid) ?? new List<T>();

        /// <summary>
        /// Sends internal writes through the public add-or-update path, so they get the same
        /// stamps, user attribution and audit entries.
        /// </summary>
        private async Task<ResultItem> SaveSettings(Guid settingsGuid, string settingsName, object value)
        {
            return await AddOrUpdateSettingsAsync(new t_SettingsDto
            {
                RowGUID = settingsGuid,
                SettingsName = settingsName,
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(value)
            });
        }

        /// <summary>
        /// Licence details of the stored licence of the given type, given out only when the
        /// licence check accepts it.
        /// </summary>
        private async Task<ResultItem> GetLicenseInfo(LicenseTypeEnum licenseType, Func<LicenseSettingsDto, object> info)
        {
            try
            {
                var licenseSettings = await GetSettings<LicenseSettingsDto>(SettingsType.LicenseSettings);
                // The stored licence type must match the requested one before any check is made.
                if (licenseSettings == null || licenseSettings.SelectedLicenseType != (long)licenseType)
                {
                    return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.OK);
                }

                // A new LicenseService is built for each call with the mapper and this service.
                var check = await new LicenseService(_mapper, this).CheckLicenseAsync();
                // info runs only on a valid licence, and the check's message is returned in both
                // outcomes.
                return new ResultItem(check.IsLicenseValid, check.IsLicenseValid ? info(licenseSettings) : null, check.Message, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8243, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.LicenseNotFound, HttpStatusCode.OK);
            }
        }
    }
}

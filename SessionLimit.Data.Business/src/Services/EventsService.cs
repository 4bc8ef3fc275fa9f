/*
 * Records incoming session policy events, closes sessions left open by writing matching logoff
 * events, and reads event lists for users, computers and the dashboard through the events
 * repository. Listing methods return the repository result unchanged unless an export is
 * requested. For an export, the rows become an Excel file and its byte array replaces the result
 * data. Emailed reports reuse that export path and build SMTP details from stored notification
 * settings. Most public methods catch exceptions, log them with a numeric code and return a failed
 * ResultItem instead of throwing.
 */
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
        /// <summary>
        /// Unlike the other dependencies, this is built in the constructor from the settings
        /// service rather than injected, and it is not readonly.
        /// </summary>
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
            // LogService receives _settingsService, so this line must stay after that field is
            // assigned; moved above it, the service would get null.
            _logService = new LogService(_settingsService);
            _eventFailuresRepository = eventFailuresRepository;
        }

        /// <summary>
        /// Single-event entry point; the DTO goes to Add and its ResultItem is returned as is.
        /// </summary>
        public async Task<ResultItem> EventAdd(SessionPolicyDto pSessionPolicyDto)
        {
            return await Add(pSessionPolicyDto);
        }

        /// <summary>
        /// With pagination true, the repository result is returned untouched. With it false, the
        /// full row set is exported, Data becomes the Excel byte array and Message is cleared. That
        /// byte-array shape is what SendEmailAttachment depends on.
        /// </summary>
        public async Task<ResultItem> GetPaginationData(PaginationItem<EventsSearchDto> pItem, bool pagination, int? timezone)
        {
            try
            {
                var result = await _eventsRepository.GetPaginationData(pItem, pagination, timezone);

                if (!pagination)
                {
                    string[] columns = { "DomainController", "SamAccountName:User", "ComputerName", "IpAddress", "LogonType", "ActivityTypeScopeName", "EventDate", "LastLogonTime" };

                    // The cast assumes the repository placed a PaginationItem<EventsSearchDto> in
                    // Data; anything else throws here and the catch returns a SystemError result.
                    var excel = FileExportHelper.ExportExcel(((PaginationItem<EventsSearchDto>)result.Data).Rows.ToList(), columns, "-");

                    result.Data = excel.ToArray();

                    result.Message = null;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, under 8061. The caller gets IsOk false,
                // SystemError and status code 0 rather than an HTTP status.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8061, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, statusCode: 0, code: null));
            }
        }

        /// <summary>
        /// Emails the unpaginated event export as an attachment to sendReport.Email. A failed
        /// settings read, a failed send and an exception all return BadRequest with
        /// NotificationControl, so the result alone does not tell them apart.
        /// </summary>
        public async Task<ResultItem> SendEmailAttachment(SendReportEmailItem<EventsSearchDto> sendReport)
        {
            try
            {
                var settings = await _settingsService.GetSettingsByGuid(SettingsType.NotificationSettings);

                if (!settings.IsOk)
                {
                    return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, statusCode: System.Net.HttpStatusCode.BadRequest, code: null);
                }

                var settingsJson = (t_SettingsDto)settings.Data;

                // The settings row holds the notification settings as JSON text in its JSON
                // property.
                var notifSettings = Singleton<JsonHelper>.Instance.DeserializeObject<NotificationSettingsDto>(settingsJson.JSON);

                // The stored SMTP password is decrypted with the application's product key before
                // it is placed on the email item.
                var emailItem = new EmailItem
                {
                    Host = notifSettings.ServerName,
                    EnableSSL = notifSettings.TLS,
                    Port = notifSettings.Port,
                    FromUser = notifSettings.UserMail,
                    Password = notifSettings.UserPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                    ToUser = sendReport.Email,
                    EmailAuthenticationType = Model.Enums.EmailSettingsAuthenticationTypeEnum.SpeciedUser
                };

                // Passing false selects the export branch of GetPaginationData, so Data holds the
                // Excel bytes. If that call failed, Data is null and the cast gives a null
                // attachment.
                var resultPagination = await GetPaginationData(sendReport.tableSearchItem, false, sendReport.Timezone);
                var attachFileByte = (byte[])resultPagination.Data;
                emailItem.AttachmentFile = attachFileByte;

                var resultEmail = await Singleton<EmailHelper>.Instance.SendEmailAttachment(emailItem);

                if (resultEmail.IsOk)
                {
                    return new ResultItem(isOk: true, data: null, message: MessageConstants.Success, System.Net.HttpStatusCode.OK, code: null);
                }

                return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, statusCode: System.Net.HttpStatusCode.BadRequest, code: null);
            }
            catch (Exception ex)
            {
                // The full exception text is logged here, under 8064, not just the message.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8064, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return new ResultItem(isOk: false, data: null, message: MessageConstants.NotificationControl, statusCode: System.Net.HttpStatusCode.BadRequest, code: null);
            }

        }

        /// <summary>
        /// Batch entry point; the list and the sender's IP address are handed to AddEvents and its
        /// result returned unchanged.
        /// </summary>
        public async Task<ResultItem> OfflineEventAdd(List<SessionPolicyDto> pSessionPolicyDto, string pIpAddress)
        {
            return await AddEvents(pSessionPolicyDto, pIpAddress);
        }

        /// <summary>
        /// Ends each session in pSessionList at the incoming event's time and builds one logoff
        /// event per session, then saves sessions and events in two separate repository calls. The
        /// entities in the list are changed in place. It returns true only when both saves return
        /// non-null; any exception is logged under 2055 and gives false. An empty list skips the
        /// loop and still calls both saves with empty lists.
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
                    // Duration is counted in whole seconds from the reported logon time, converted
                    // to UTC, to CreateDate. For example, a logon at 10:00:00 UTC and a CreateDate
                    // of 10:05:30.9 give 330, because the int cast drops the fraction. Every
                    // session in the list gets this same value.
                    item.SessionTime = (int)(pSessionPolicyDto.CreateDate - pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;

                    lOpenedSession.Add(item);

                    // InteractiveLogon maps to InteractiveLogoff, ServiceStartInteractiveLogon to
                    // ServiceStartInteractiveLogoff and RemoteLogon to RemoteLogoff; every other
                    // activity value falls through to ServiceStartRemoteLogoff.
                    var endEventType = pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ? (long)UserActivityEnum.InteractiveLogoff : pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ? (long)UserActivityEnum.ServiceStartInteractiveLogoff : pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ? (long)UserActivityEnum.RemoteLogoff : (long)UserActivityEnum.ServiceStartRemoteLogoff;

                    // One timestamp per session feeds both CreatedAt and the hash input, so the
                    // two match.
                    var createEventTime = DateTime.UtcNow;

                    // EventHash signs, with the product key, the lower-cased session GUID, the end
                    // event type, the lower-cased computer and user object GUIDs and the creation
                    // time to the second, with "»" as the final argument. The time string has no
                    // sub-second part, and changing any element's order or format changes every
                    // hash produced.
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

                // Sessions are saved before the logoff events, and a null result stops here so no
                // events are written. If AddRange then fails, nothing in this method reverts the
                // session update.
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

        /// <summary>
        /// Forwards the id to the repository and returns its result; exceptions are logged under
        /// 8062.
        /// </summary>
        public async Task<ResultItem> GetUserLast20Event(long id)
        {
            try
            {
                var result = await _eventsRepository.GetUserLast20Event(id);

                return result;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8062, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, statusCode: 0, code: null));
            }
        }

        /// <summary>
        /// Same pass-through for a computer id, with exceptions logged under 8063.
        /// </summary>
        public async Task<ResultItem> GetComputerLast20Event(long id)
        {
            try
            {
                var result = await _eventsRepository.GetComputerLast20Event(id);

                return result;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8063, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, statusCode: 0, code: null));
            }
        }

        /// <summary>
        /// Lists each user's latest event for the dashboard. Export depends on exportData alone,
        /// independent of pagination, so a single page can be exported too. There is no try/catch
        /// here, so repository and export exceptions reach the caller.
        /// </summary>
        public async Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, bool exportData, int timezone)
        {
            var result = await _eventsRepository.GetUsersLastEventList(pItem, pagination, timezone);

            if (exportData)
            {
                string[] columns = { "Username:User", "ComputerName", "LogonComputerIp", "SessionStart", "LastHeartBeat", "LastEventName" };

                // As in GetPaginationData, this cast expects Data to hold a
                // PaginationItem<DasboardSessionDto>.
                var excel = FileExportHelper.ExportExcel(((PaginationItem<DasboardSessionDto>)result.Data).Rows.ToList(), columns, "-");

                result.Data = excel.ToArray();
                result.Message = null;
            }

            return result;
        }

        /// <summary>
        /// Hands the search item straight to the repository; exceptions are logged under 8065 and
        /// turned into a SystemError result.
        /// </summary>
        public async Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi)
        {
            try
            {
                return await _eventsRepository.GetUserAllEventPaginationData(pi);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8065, true, null, MethodInfo.GetCurrentMethod().DeclaringType.Name, true);

                return await Task.FromResult(new ResultItem(isOk: false, data: null, message: MessageConstants.SystemError, statusCode: 0, code: null));
            }
        }
    }


}

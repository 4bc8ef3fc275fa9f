/*
 * Turns a logging event into one line of text and sends it to the destinations set up for that
 * event's scope. AddSyslog loads the syslog message settings through the injected settings
 * service. It builds the text from two localized labels, the DTO and an extra message, then keeps
 * only the settings entries whose scope matches the event. Those entries decide whether the text
 * goes to every configured syslog server (which needs a second settings lookup), to the event log,
 * or to both. Exceptions are caught and written to the log, and the caller gets the same success
 * result either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Services 
{
    /// <summary>
    /// Stateless apart from the injected settings service, so one instance can serve many calls;
    /// all settings are read again on each call.
    /// </summary>
    public class LogService : ILogService
    {
        /// <summary>
        /// Source of both settings records used here: the per-scope message routing list and the
        /// list of syslog servers.
        /// </summary>
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The settings service is stored as given and is dereferenced on the first AddSyslog call.
        /// </summary>
        public LogService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// The scope picks the text labels and the routing entries, and additionalMessage is
        /// appended as the last comma-separated field; the default empty string still leaves a
        /// trailing comma and space.
        /// </summary>
        public async Task<ResultItem> AddSyslog(SysEventLogChildEnum scopeType, SendSyslogMessageDto pSendSyslogMessageDto, string additionalMessage = "")
        {
            try
            {
                // Read first because it decides whether anything is sent; without it the method
                // only returns the success result.
                var tSyslogMessageSettings = await _settingsService.GetSettingsByGuid(SettingsType.SyslogMessageSettings);
                // The property pattern requires both a non-null result and non-null Data, so a
                // missing settings record skips all sending without throwing.
                if (tSyslogMessageSettings is { Data: not null })
                {
                    // A Data object of any other type makes this cast throw, which lands in the
                    // catch below.
                    var tSettingsDto = ((t_SettingsDto)tSyslogMessageSettings.Data);
                    // The JSON holds a list of routing entries, each pairing a ScopeId with a
                    // SyslogMessageTypeId.
                    var tSyslogMessageSettingsDto = Singleton<JsonHelper>.Instance.DeserializeObject<List<SyslogMessageSettingsDto>>(tSettingsDto.JSON);

                    // Stays empty for any scope value the switch does not list, and an empty
                    // message is then still sent to whatever destinations match.
                    var text = string.Empty;
                    // Each case joins four parts as "category label, event label, DTO,
                    // additionalMessage", with both labels looked up by key. For
                    // LogFail2FAOperations the keys are "Log2FAOperations" and
                    // "LogFail2FAOperations". The DTO appears through its ToString output, and a
                    // null DTO becomes an empty field.
                    switch (scopeType)
                    {
                        case SysEventLogChildEnum.LogSuccessLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogSuccessLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogFailLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogFailLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogMultilogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogMultilogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        // Computer and IP restrictions share the logon category label with the
                        // logon success and failure cases above.
                        case SysEventLogChildEnum.LogComputerRestrictionOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogComputerRestrictionOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogIPRestrictionOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogIPRestrictionOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogSuccess2FAOperations: { text = $"{MessageConstants.CheckLanguage("Log2FAOperations")}, {MessageConstants.CheckLanguage("LogSuccess2FAOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogFail2FAOperations: { text = $"{MessageConstants.CheckLanguage("Log2FAOperations")}, {MessageConstants.CheckLanguage("LogFail2FAOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        // Policy add, change and delete share one category key, and so do the role
                        // cases that follow.
                        case SysEventLogChildEnum.LogAddPolicyOperations: { text = $"{MessageConstants.CheckLanguage("LogPolicyOperations")}, {MessageConstants.CheckLanguage("LogAddPolicyOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangePolicyOperations: { text = $"{MessageConstants.CheckLanguage("LogPolicyOperations")}, {MessageConstants.CheckLanguage("LogChangePolicyOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogDeletePolicyOperations: { text = $"{MessageConstants.CheckLanguage("LogPolicyOperations")}, {MessageConstants.CheckLanguage("LogDeletePolicyOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddRolOperations: { text = $"{MessageConstants.CheckLanguage("LogRolOperations")}, {MessageConstants.CheckLanguage("LogAddRolOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogDeleteRolOperations: { text = $"{MessageConstants.CheckLanguage("LogRolOperations")}, {MessageConstants.CheckLanguage("LogDeleteRolOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        // The settings cases come in add/change pairs under one category key per
                        // settings area.
                        case SysEventLogChildEnum.LogAddServerSettings: { text = $"{MessageConstants.CheckLanguage("LogServerSettings")}, {MessageConstants.CheckLanguage("LogAddServerSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeServerSettings: { text = $"{MessageConstants.CheckLanguage("LogServerSettings")}, {MessageConstants.CheckLanguage("LogChangeServerSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddLDAPSettings: { text = $"{MessageConstants.CheckLanguage("LogLDAPSettings")}, {MessageConstants.CheckLanguage("LogAddLDAPSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeLDAPSettings: { text = $"{MessageConstants.CheckLanguage("LogLDAPSettings")}, {MessageConstants.CheckLanguage("LogChangeLDAPSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddEMailSettings: { text = $"{MessageConstants.CheckLanguage("LogEMailSettings")}, {MessageConstants.CheckLanguage("LogAddEMailSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeEMailSettings: { text = $"{MessageConstants.CheckLanguage("LogEMailSettings")}, {MessageConstants.CheckLanguage("LogChangeEMailSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddSMSSettings: { text = $"{MessageConstants.CheckLanguage("LogSMSSettings")}, {MessageConstants.CheckLanguage("LogAddSMSSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeSMSSettings: { text = $"{MessageConstants.CheckLanguage("LogSMSSettings")}, {MessageConstants.CheckLanguage("LogChangeSMSSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddSyslogSettings: { text = $"{MessageConstants.CheckLanguage("LogSyslogSettings")}, {MessageConstants.CheckLanguage("LogAddSyslogSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeSyslogSettings: { text = $"{MessageConstants.CheckLanguage("LogSyslogSettings")}, {MessageConstants.CheckLanguage("LogChangeSyslogSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddPortal2FASettings: { text = $"{MessageConstants.CheckLanguage("LogPortal2FASettings")}, {MessageConstants.CheckLanguage("LogAddPortal2FASettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangePortal2FASettings: { text = $"{MessageConstants.CheckLanguage("LogPortal2FASettings")}, {MessageConstants.CheckLanguage("LogChangePortal2FASettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogAddAgentSettings: { text = $"{MessageConstants.CheckLanguage("LogAgentSettings")}, {MessageConstants.CheckLanguage("LogAddAgentSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogChangeAgentSettings: { text = $"{MessageConstants.CheckLanguage("LogAgentSettings")}, {MessageConstants.CheckLanguage("LogChangeAgentSettings")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        // Portal logons use their own category key, "LogPortalLogonOperations",
                        // not the general logon one.
                        case SysEventLogChildEnum.LogSuccessPortalLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogPortalLogonOperations")}, {MessageConstants.CheckLanguage("LogSuccessPortalLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogFailPortalLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogPortalLogonOperations")}, {MessageConstants.CheckLanguage("LogFailPortalLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        // Lock, unlock and logoff are filed under the general logon category, like
                        // the success and failure logons.
                        case SysEventLogChildEnum.LogLockLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogLockLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogUnlockLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogUnlockLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                        case SysEventLogChildEnum.LogLogoffLogonOperations: { text = $"{MessageConstants.CheckLanguage("LogLogonOperations")}, {MessageConstants.CheckLanguage("LogLogoffLogonOperations")}, {pSendSyslogMessageDto}, {additionalMessage}"; break; }
                    }

                    // Matching uses the enum's integer value. For example, two entries whose
                    // ScopeId equals (int)LogFail2FAOperations, one of type Syslog and one of type
                    // EventLog, send the text to both destinations.
                    var tSyslogMessageSettingsDtos = tSyslogMessageSettingsDto.Where(p=>p.ScopeId == (int)scopeType).ToList();
                    // No matching entry means this scope is not routed anywhere, and nothing is
                    // sent.
                    if (tSyslogMessageSettingsDtos is { Count: > 0 })
                    {
                        // Syslog sends to every configured syslog server. Several matching entries
                        // still send each message only once, because Any is checked once.
                        if (tSyslogMessageSettingsDtos.Any(p => p.SyslogMessageTypeId == (int)SyslogMessageTypeEnum.Syslog))
                        {
                            // Fetched only when a matching entry asks for syslog, so scopes routed
                            // only to the event log never read the server list.
                            var tSyslogSettings =
                                await _settingsService.GetSettingsByGuid(SettingsType.SyslogSettings);
                            // Only the result is checked for null here; the Data cast and the
                            // deserialization below rely on the record being complete.
                            if (tSyslogSettings != null)
                            {
                                // Each entry describes one server: address, port, protocol, TLS
                                // flag and message format.
                                var tSyslogSettingsDtos = Singleton<JsonHelper>.Instance
                                    .DeserializeObject<List<SyslogSettingsDto>>(((t_SettingsDto)tSyslogSettings.Data)
                                        .JSON);

                                // Servers are sent to one after another. An exception from any
                                // Send ends the loop, so later servers miss the message.
                                foreach (var syslogSettingsDto in tSyslogSettingsDtos)
                                {
                                    // Every message goes out as facility User at level
                                    // Informational and is timestamped with local time. A Format
                                    // value other than RFC3164 selects RFC5424, and any Protocol
                                    // other than UDP goes over TCP.
                                    Singleton<SyslogHelper>.Instance.Send(new SyslogMessageItem(
                                        syslogSettingsDto.ServerAdress,
                                        syslogSettingsDto.Port,
                                        SyslogFacilityEnum.User,
                                        SyslogLevelEnum.Information,
                                        text,
                                        syslogSettingsDto.Protocol != SysLogProtocolEnum.UDP,
                                        syslogSettingsDto.TlsSsl,
                                        syslogSettingsDto.Format == SysLogMessageFormatEnum.RFC3164
                                            ? SyslogMessageType.Rfc3164
                                            : SyslogMessageType.Rfc5424,
                                        DateTime.Now));
                                }
                            }
                        }

                        // EventLog is checked on its own, separate from Syslog, so an event can go to
                        // both destinations. A failure while sending to syslog skips this step.
                        if (tSyslogMessageSettingsDtos.Any(p => p.SyslogMessageTypeId == (int)SyslogMessageTypeEnum.EventLog))
                        {
                            // The scope's integer value is passed as the second argument, where
                            // the catch path below passes a fixed number.
                            Singleton<LogHelper>.Instance.Write(text, (int)scopeType, false, null, "");
                        }
                    }

                    // Clearing these locals comes after all sending has finished, so it does not
                    // change what was sent.
                    text = null;
                    tSyslogMessageSettingsDtos = null;
                }
            }
            catch (Exception exception)
            {
                // Records the full exception text, including the stack trace, along with the name
                // of the declaring type that reflection reports for the running method.
                Singleton<LogHelper>.Instance.Write(exception.ToString(), 6003, true, null, MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
            }

            // The result is the same successful OK item whether messages went out, nothing
            // matched, or an exception was caught, so callers cannot tell these cases apart.
            return await Task.FromResult(new ResultItem(true, null, "", HttpStatusCode.OK, ""));
        }
    }
}

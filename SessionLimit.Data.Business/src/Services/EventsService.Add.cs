/*
 * Records one session activity reported by an agent (logon, logoff, lock, unlock and the
 * service-start logon variants) and decides whether a logon may proceed. After a license check, it
 * resolves the domain controller, computer, domains and user, and updates computer and MFA state.
 * It then loads the user's policy. With no applicable or enabled policy, the logon is allowed and
 * no session or event row is written. Otherwise it checks the user's sessions on other computers
 * against the policy, opens, reuses or closes the session row, appends a signed event, runs the
 * multi-session check and writes syslog entries.
 */
using Telrilix.License.Interfaces;
using Telrilix.License.Items;
using AutoMapper;
using Newtonsoft.Json;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Business.Services
{
    public partial class EventsService : IEventsService
    {

        /// <summary>
        /// Returns a ResultItem wrapping an EventAddResponseDto whose IsLogonAllowed is the verdict
        /// for the agent. Most lookup or write failures return a not-ok result that still carries
        /// HTTP 200, so callers must check the ok flag rather than the status code. Only an
        /// exception produces BadRequest.
        /// </summary>
        public async Task<ResultItem?> Add(SessionPolicyDto pSessionPolicyDto)
        {
            var oResponse = new EventAddResponseDto();
            var oResult = new ResultItem(true, null, "", HttpStatusCode.OK, "");
            // Holds the session row that the event below attaches to. Each branch that reaches the
            // event code replaces this placeholder with a row read from or written to the
            // repository.
            t_Sessions? oSessionAdd = new t_Sessions();
            try
            {
                // The license is checked before any lookup or write, so an invalid license never
                // touches the database.
                LicenseCheckResultItem data = await _licenseService.CheckLicenseAsync();

                // With an invalid license, logons are allowed and the call reports success without
                // recording a session or event.
                if (!data.IsLicenseValid)
                {
                    oResponse.IsLogonAllowed = true;
                    return new ResultItem(true, oResponse, "", HttpStatusCode.OK, "");
                }

                // Stays null when the agent sends no domain-controller item, and the event's
                // DomainControllerId is then null too.
                t_DomainControllers? oDc = null;
                if (pSessionPolicyDto.LastDcItem != null)
                {
                    // A reported GUID that fails IsValidGuid is replaced by
                    // ApplicationConstants.CacheLogonGuid, so every such report shares one
                    // controller row. The CreatedBy of a new row still receives the value exactly
                    // as reported.
                    var oDcGuid = pSessionPolicyDto.LastDcItem.ObjectGuid.IsValidGuid() ? pSessionPolicyDto.LastDcItem.ObjectGuid : ApplicationConstants.CacheLogonGuid;
                    oDc = await _domainControllersRepository.Get(a => a.ObjectGuid == oDcGuid);

                    if (oDc is null)
                    {
                        // The controller is created on first sight, so later events from the same
                        // controller find this row by its GUID.
                        oDc = await _domainControllersRepository.Add(new t_DomainControllers()
                        {
                            ObjectGuid = oDcGuid,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = pSessionPolicyDto.LastDcItem.ObjectGuid,
                            IsDeleted = 0,
                            Name = pSessionPolicyDto.LastDcItem.Name
                        });
                    }
                }
                // Packs the reported computer and user identity into the request that IdResult
                // resolves into domain, computer and user ids.
                var oADUserComputer = new ADUserComputerMapDto()
                {
                    ComputerInfo = new ADComputerRequestDto()
                    {
                        ComputerName = pSessionPolicyDto.ComputerItem.ComputerName,
                        ComputerUId = pSessionPolicyDto.ComputerItem.ComputerUId,
                        IPAddress = pSessionPolicyDto.ComputerItem.IPAddress
                    },
                    UserDomainFQDN = pSessionPolicyDto.UserInformation.Domain,
                    ComputerDomainFQDN = pSessionPolicyDto.ComputerItem.DomainFQDN,
                    UserInfo = new ADUserRequestDto()
                    {
                        SamAccountName = pSessionPolicyDto.UserInformation.UserName
                    }
                };
                var oIds = await _domainsService.IdResult(oADUserComputer, false);

                // The computer must already be registered and not soft-deleted. Otherwise the call
                // fails before anything is written for the session.
                t_Computers? oComputertData = await _computersRepository.Get(p => p.ComputerUId == pSessionPolicyDto.ComputerItem.ComputerUId
                  && p.IsDeleted == 0);

                if (oComputertData is null)
                {
                    return new ResultItem(false, oResponse, $"resComputer Reponse!!!", HttpStatusCode.OK, "");
                }

                // The user's domain is matched on NetBIOS name against the domain string the agent
                // sent, while the computer's domain is matched by the id that IdResult returned.
                var oDomains = await _domainsRepository.SetCacheDomain();
                var oUserDomainData = oDomains!.FirstOrDefault(a => pSessionPolicyDto.UserInformation.Domain == a.NetBIOS);
                var oComputerDomainData = oDomains!.FirstOrDefault(a => oIds.ComputerDomainId == a.Id);
                if (oUserDomainData is null)
                {
                    return new ResultItem(false, oResponse, $"oUserDomainData Reponse!!!", HttpStatusCode.OK, "");
                }

                // The user is looked up by SamAccountName inside the matched user domain. Its Id
                // becomes the user id used by every later query.
                var oUserData = await _domainsService.GetUserItemCache(new ADUserRequestDto()
                {
                    SamAccountName = pSessionPolicyDto.UserInformation.UserName
                }, oUserDomainData);

                if (oUserData is null)
                {
                    return new ResultItem(false, oResponse, $"oUserData Reponse!!!", HttpStatusCode.OK, "");
                }

                if (oIds is null)
                {
                    return new ResultItem(false, oResponse, $"Id Reponse!!!", HttpStatusCode.OK, "");
                }
                // Overwrites the resolved ids with the ids of the rows loaded here, so the
                // session, policy and denial-log calls below all use these rows.
                oIds.ComputerId = oComputertData.Id;
                oIds.UserId = oUserData.Id;

                // Any logon-type activity records this user as the computer's last logon user.
                if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ||
                    pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ||
                    pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ||
                    pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartRemoteLogon && oComputertData != null)
                {
                    oComputertData.LastLogonUserId = oIds.UserId;
                    oComputertData.ModifiedAt = DateTime.UtcNow;
                    oComputertData.ModifiedBy = ApplicationConstants.AdminCreatedBy;
                    await _computersRepository.Update(oComputertData);
                }

                // On a logoff, MFA validations are marked inactive. A specific validation id
                // closes only that record. Without one, every active validation for this computer
                // UId and user SID is closed; an empty match leads to an UpdateRange call with an
                // empty list.
                if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogoff || pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogoff)
                {
                    if (pSessionPolicyDto.MfaValidationId > 0)
                    {
                        var oMfaUpdateData = await _mfaValidationsRepository.Get(p => p.Id == pSessionPolicyDto.MfaValidationId);
                        if (oMfaUpdateData != null)
                        {
                            oMfaUpdateData!.IsSessionActive = false;
                            await _mfaValidationsRepository.Update(oMfaUpdateData);
                        }
                    }
                    else
                    {
                        var oMfaSessionUpdate = await _mfaValidationsRepository.GetList(x =>
                                                    x.IsSessionActive &&
                                                    x.Computer.ComputerUId == pSessionPolicyDto.ComputerItem.ComputerUId &&
                                                    x.User.ObjectSid == pSessionPolicyDto.UserInformation.UserSID);
                        oMfaSessionUpdate.ForEach(x =>
                        {
                            x.IsSessionActive = false;
                        });
                        await _mfaValidationsRepository.UpdateRange(oMfaSessionUpdate);
                    }
                }

                // Both the user's status and its policy configuration are needed for the branch
                // below.
                var status = await _policiesMapsService.CurrentUserStatus(oIds.UserId);
                var oPolicyUserConfig = await _policiesMapsService.UserPolicies(oIds.UserId);

                // Because && binds tighter than ||, this reads as (no policy and status None) or
                // (policy present but disabled). In that case the activity is only acknowledged:
                // no session row or event is stored.
                if (oPolicyUserConfig is null && status == (long)UserTypeEnum.None || oPolicyUserConfig is not null && !oPolicyUserConfig.Policy.EnableValue)
                {
                    if (pSessionPolicyDto.MfaValidationId > 0)
                    {
                        // The MFA validation is bound with a null session id because this branch
                        // creates no session row.
                        var oMfaUpdateData = await _mfaValidationsService.MfaSessionSet(pSessionPolicyDto.MfaValidationId.GetValueOrDefault(), null, pSessionPolicyDto.UserInformation.LogonUniqueId);
                        if (!oMfaUpdateData.IsOk)
                        {
                            return new ResultItem(false, oResponse, $"oMfaUpdateData", HttpStatusCode.OK, "");
                        }
                    }
                    // Only logon-type activities get a success syslog entry on this path. Lock,
                    // unlock and logoff reports are acknowledged silently.
                    if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartRemoteLogon)
                    {
                        await _logService.AddSyslog(SysEventLogChildEnum.LogSuccessLogonOperations, new SendSyslogMessageDto()
                        {
                            IpAddress = pSessionPolicyDto.IpAddress,
                            SamAccountName = $"{oUserDomainData.NetBIOS}/{oUserData.SamAccountName}",
                            ComputerName = $"{oComputerDomainData.NetBIOS}/{oComputertData.Name}",
                            LogonType = pSessionPolicyDto.UserInformation.IsRemote ? "Remote" : "Interactive",
                            ScopeId = pSessionPolicyDto.UserActivity.ToString()
                        }, "ES-266");
                    }

                    oResponse.IsLogonAllowed = true;
                    return new ResultItem(true, oResponse, "", HttpStatusCode.OK, "");
                }
                else
                {
                    // The logon-type branch evaluates the policy and creates or reuses the session
                    // row. Every other activity takes the else branch and must match an already
                    // open session.
                    if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartRemoteLogon)
                    {
                        // Collects the user's sessions on other computers that are online, not
                        // ended and not soft-deleted, and whose computer and domain are not
                        // deleted. Computer and Domain are loaded because the policy evaluation
                        // receives these rows.
                        var aCloseSessionData = await _sessionRepository.GetList(
                            a =>
                             !a.IsOffline &&
                             a.SessionEnd == null &&
                             a.UserId == oIds.UserId &&
                             a.ComputerId != oIds.ComputerId &&
                             a.IsDeleted == 0 &&
                             a.Computer.IsDeleted == 0 &&
                             a.Domain.IsDeleted == 0,
                            includeProperties: new[] { "Computer", "Domain" });

                        // The logon is allowed without policy evaluation when the user has no
                        // session elsewhere, when no policy row exists (status was not None to
                        // reach here), or when either the user or the AD object is marked
                        // Unprotected.
                        if (aCloseSessionData is null || !aCloseSessionData.Any() ||
                            oPolicyUserConfig is null ||
                            oPolicyUserConfig.User is not null && oPolicyUserConfig.User.UserTypeScopeId == (long)UserTypeEnum.Unprotected ||
                            oPolicyUserConfig.ADObject is not null && oPolicyUserConfig.ADObject.ProtectionScopeId == (long)UserTypeEnum.Unprotected)
                        {
                            oResponse.IsLogonAllowed = true;
                        }
                        else
                        {
                            // The other-computer sessions, the policy and this logon's UTC start
                            // time go to GetSessionList, which returns the allow or deny verdict.
                            var oSessionList = await _sessionService.GetSessionList(new GetSessionListRequestDto()
                            {
                                SessionList = aCloseSessionData,
                                Policy = oPolicyUserConfig.Policy,
                                IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                IsCPUsed = false,
                                CurrentSessionStart = pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime()
                            });
                            // The verdict is only stored in the response. The session and event
                            // below are still recorded even when the logon is denied.
                            oResponse.IsLogonAllowed = oSessionList!.IsLogonAllowed;
                        }

                        // Finds sessions still open for the same computer, user and domain, such
                        // as ones left open by an earlier logon. It applies no IsOffline filter,
                        // unlike the query above.
                        var aOpenSessionData = await _sessionRepository.GetList(
                            a =>
                             a.ComputerId == oIds.ComputerId &&
                             a.UserId == oIds.UserId &&
                             a.DomainId == oIds.UserDomainId &&
                             a.SessionEnd == null &&
                             a.IsDeleted == 0);

                        if (aOpenSessionData != null && aOpenSessionData.Any())
                        {
                            // A false result from CloseSessionThatRemainsOpen aborts the call
                            // before the new session row is written.
                            var oClosed = await CloseSessionThatRemainsOpen(pSessionPolicyDto, aOpenSessionData, oComputertData.ObjectGUID, oUserData.ObjectGUID, oDc?.Id);
                            if (!oClosed)
                                return new ResultItem(false, oResponse, $"oClosed", HttpStatusCode.OK, "");
                        }

                        // A repeated report of the same logon finds its existing row through
                        // LogonUniqueId, so only one session row exists per logon.
                        var oSessionRow = await _sessionRepository.Get(a => a.IsDeleted == 0
                            && a.LogonUniqueId == pSessionPolicyDto.UserInformation.LogonUniqueId);
                        if (oSessionRow == null || oSessionRow.Id == 0)
                        {
                            // SessionStart and UserLogonTime both take the agent's logon time
                            // converted to UTC. CreatedBy is a fresh random GUID, not a user
                            // identity.
                            oSessionAdd = new t_Sessions()
                            {
                                LogonUniqueId = pSessionPolicyDto.UserInformation.LogonUniqueId,
                                ComputerId = oIds.ComputerId,
                                DomainId = oIds.UserDomainId,
                                UserId = oIds.UserId,
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = Guid.NewGuid(),
                                IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                IsDeleted = 0,
                                SessionGUID = pSessionPolicyDto.SessionGUID,
                                SessionStart = pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime(),
                                UserLogonTime = pSessionPolicyDto.UserInformation.LogonTime.ToUniversalTime(),
                                WinSessionId = pSessionPolicyDto.UserInformation.SessionId,
                                IsOffline = false
                            };
                            var oSessionInsertData = await _sessionRepository.Add(oSessionAdd);

                            // The repository result replaces the local object so that the event
                            // below uses the stored row's Id. A null result ends the call as a
                            // failure.
                            oSessionAdd = oSessionInsertData;
                            if (oSessionAdd == null)
                            {
                                return new ResultItem(false, oResponse, $"oSessionRow", HttpStatusCode.OK, "");
                            }
                        }
                        else
                        {
                            // A reused row that was already ended is reopened by clearing
                            // SessionEnd, so the repeated logon counts as an open session again.
                            oSessionAdd = oSessionRow;
                            if (oSessionAdd != null && oSessionAdd.SessionEnd != null)
                            {
                                oSessionAdd.SessionEnd = null;
                                await _sessionRepository.Update(oSessionAdd);
                            }
                        }
                    }
                    else
                    {
                        // Non-logon activities need an open, non-deleted session with the same
                        // LogonUniqueId. Events are loaded so that a logoff can total their idle
                        // time. Without a match, no event is recorded.
                        var aSessionData = await _sessionRepository.Get(a => a.LogonUniqueId == pSessionPolicyDto.UserInformation.LogonUniqueId
                            && a.SessionEnd == null
                            && a.IsDeleted == 0,
                            includeProperties: new[] { "Events" });

                        if (aSessionData == null)
                            return new ResultItem(false, oResponse, $"oSessionData", HttpStatusCode.OK, "");

                        oSessionAdd = aSessionData;

                        if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogoff ||
                            pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogoff)
                        {
                            // Sums the idle time of the events already stored. The event for this
                            // logoff is added later and carries 0 idle time anyway. SessionTime is
                            // the span from SessionStart to CreateDate in whole seconds, rounded:
                            // a start at 10:00:00 and an end at 10:30:29.6 give 1829.6, stored as
                            // 1830.
                            oSessionAdd.IdleTime = (int)aSessionData.Events.Sum(a => a.IdleTime);
                            oSessionAdd.SessionEnd = pSessionPolicyDto.CreateDate;
                            oSessionAdd.ModifiedBy = Guid.NewGuid();
                            oSessionAdd.ModifiedAt = DateTime.UtcNow;
                            oSessionAdd.SessionTime = (int)Math.Round((pSessionPolicyDto.CreateDate - oSessionAdd.SessionStart).TotalSeconds);
                            var aCloseSession = await _sessionRepository.Update(oSessionAdd);
                            if (aCloseSession == null)
                                return new ResultItem(false, oResponse, $"oSessionUpdateRow", HttpStatusCode.OK, "");
                        }
                    }

                    // Every path that reaches here, whether logon or another activity, appends
                    // exactly one event row to the chosen session.
                    var oSessionEvent = new t_Events();

                    oSessionEvent.ActivityTypeScopeId = pSessionPolicyDto.UserActivity;
                    oSessionEvent.IPAddress = pSessionPolicyDto.IpAddress;
                    // The event time comes from the agent's LastActivityTime, not from the server
                    // clock.
                    oSessionEvent.CreatedAt = pSessionPolicyDto.UserInformation.LastActivityTime;
                    oSessionEvent.CreatedBy = Guid.NewGuid();
                    oSessionEvent.IsDeleted = 0;
                    oSessionEvent.IsRemote = pSessionPolicyDto.UserInformation.IsRemote;
                    oSessionEvent.SessionId = oSessionAdd.Id;
                    oSessionEvent.DomainControllerId = oDc?.Id;
                    // Idle time is kept only for lock events, with a missing value becoming 0.
                    // Unlock and logoff events store 0, so logoff totals come only from lock
                    // events.
                    oSessionEvent.IdleTime = pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLock || pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLock ? pSessionPolicyDto.IdleTime ?? 0 : 0;
                    // The signature covers the session GUID, activity code, computer and user
                    // object GUIDs (all lower-cased) and the activity time to the second, in that
                    // order, joined by "»" and keyed with the product GUID string. Changing any
                    // field, its format or the order changes the hash.
                    oSessionEvent.EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr, new[]
                    {
                        oSessionAdd.SessionGUID.ToString().ToLowerEng(),
                        pSessionPolicyDto.UserActivity.ToString(),
                        oComputertData.ObjectGUID.ToString().ToLower(),
                        oUserData.ObjectGUID.ToString().ToLower(),
                        pSessionPolicyDto.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss")
                    }, "»");

                    var oEventAdded = await _eventsRepository.Add(oSessionEvent);

                    // The syslog for non-logon activities is written before the inserted event is
                    // checked, so it is sent even when the insert returned null.
                    if (pSessionPolicyDto.UserActivity != (long)UserActivityEnum.RemoteLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.InteractiveLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.ServiceStartInteractiveLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.ServiceStartRemoteLogon)
                    {
                        // Lock activities map to the lock category and unlock activities to the
                        // unlock category. Every other non-logon activity, including the logoffs,
                        // is logged under the logoff category.
                        await _logService.AddSyslog(pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLock || pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLock ? SysEventLogChildEnum.LogLockLogonOperations :
                                    pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveUnlock || pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteUnlock ? SysEventLogChildEnum.LogUnlockLogonOperations : SysEventLogChildEnum.LogLogoffLogonOperations,
                                    new SendSyslogMessageDto()
                                    {
                                        IpAddress = pSessionPolicyDto.IpAddress,
                                        SamAccountName = $"{oUserDomainData.NetBIOS}/{oUserData.SamAccountName}",
                                        ComputerName = $"{oComputerDomainData.NetBIOS}/{oComputertData.Name}",
                                        LogonType = pSessionPolicyDto.UserInformation.IsRemote ? "Remote" : "Interactive",
                                        ScopeId = pSessionPolicyDto.UserActivity.ToString()
                                    }, "ES-423");
                    }

                    if (oEventAdded == null)
                        return new ResultItem(false, oResponse, $"oEventAdded", HttpStatusCode.OK, "");

                    // The multi-session check runs for ServiceStartInteractiveLogon,
                    // InteractiveLogon, RemoteLogon and InteractiveUnlock. RemoteUnlock is
                    // included only when the user's or AD object's type is None.
                    if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveUnlock ||
                        (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteUnlock &&
                        (oPolicyUserConfig?.User is not null && oPolicyUserConfig.User.UserTypeScopeId == (long)UserTypeEnum.None ||
                        oPolicyUserConfig?.ADObject is not null && oPolicyUserConfig.ADObject.ProtectionScopeId == (long)UserTypeEnum.None)))
                    {
                        var oMultiSessionCheck = await _sessionService.SessionCheck(new MultiLogonRequestDto()
                        {
                            ComputerUId = pSessionPolicyDto.ComputerItem.ComputerUId,
                            IpAddress = pSessionPolicyDto.IpAddress,
                            IsCPUsed = false,
                            IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                            UserSid = pSessionPolicyDto.UserInformation.UserSID,
                            ComputerDomainFQDN = pSessionPolicyDto.ComputerItem.DomainFQDN,
                            IPAddresses = pSessionPolicyDto.ComputerItem.IPAddresses
                        }, oIds);

                        // The check's Data is cast directly to MultiSessionResponseDto. A denial
                        // here is only logged and does not change the verdict already placed in
                        // the response.
                        if (oMultiSessionCheck != null && oMultiSessionCheck.IsOk && oMultiSessionCheck.Data != null)
                        {
                            var oDeniedLogData = (MultiSessionResponseDto)oMultiSessionCheck.Data;
                            if (!oDeniedLogData.IsLogonAllowed)
                            {
                                // The denial log links to the event just stored. A missing denial
                                // type is saved as AccessDeniedEnum.UnDefined.
                                await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs()
                                {
                                    ActivityTypeScopeId = oDeniedLogData.AccessDeniedTypeScopeId ?? (long)AccessDeniedEnum.UnDefined,
                                    ComputerId = oIds.ComputerId,
                                    IsDeleted = 0,
                                    CreatedBy = Guid.NewGuid(),
                                    CreatedAt = DateTime.UtcNow,
                                    UserId = oIds.UserId,
                                    EventId = oEventAdded.Id,
                                    LogonUniqueId = pSessionPolicyDto.UserInformation.LogonUniqueId,
                                    IsRemote = pSessionPolicyDto.UserInformation.IsRemote,
                                    IPAddress = pSessionPolicyDto.IpAddress
                                });

                                // RemoteLimitZero and MaximumOpenSessionReached are both logged as
                                // multi-logon operations. Every other denial type, including a
                                // missing one, is logged as a failed logon.
                                await _logService.AddSyslog(oDeniedLogData.AccessDeniedTypeScopeId == (long)AccessDeniedEnum.RemoteLimitZero ? SysEventLogChildEnum.LogMultilogonOperations :
                                    oDeniedLogData.AccessDeniedTypeScopeId == (long)AccessDeniedEnum.MaximumOpenSessionReached ? SysEventLogChildEnum.LogMultilogonOperations : SysEventLogChildEnum.LogFailLogonOperations,
                                        new SendSyslogMessageDto()
                                        {
                                            IpAddress = pSessionPolicyDto.IpAddress,
                                            SamAccountName = $"{oUserDomainData.NetBIOS}/{oUserData.SamAccountName}",
                                            ComputerName = $"{oComputerDomainData.NetBIOS}/{oComputertData.Name}",
                                            LogonType = pSessionPolicyDto.UserInformation.IsRemote ? "Remote" : "Interactive",
                                            ScopeId = pSessionPolicyDto.UserActivity.ToString()
                                        }, "ES-520");
                            }
                        }
                    }

                    // When an unlock arrives over a different connection kind than the session was
                    // opened with, the session takes the event's remote flag.
                    if (oSessionAdd.IsRemote != oSessionEvent.IsRemote &&
                        (oSessionEvent.ActivityTypeScopeId == (long)UserActivityEnum.RemoteUnlock ||
                        oSessionEvent.ActivityTypeScopeId == (long)UserActivityEnum.InteractiveUnlock))
                    {
                        oSessionAdd.IsRemote = oSessionEvent.IsRemote;
                        var oSessionUpdateData = await _sessionRepository.Update(oSessionAdd);

                        if (oSessionUpdateData == null)
                        {
                            return new ResultItem(false, oResponse, $"oSessionRemoteUpdateRow", HttpStatusCode.OK, "");
                        }
                    }

                    // A positive ActionId marks that action Completed. A failure here returns an
                    // error even though the session and event are already stored.
                    if (pSessionPolicyDto.ActionId > 0)
                    {

                        var oActionData = await _actionsService.ActionStatusSet(pSessionPolicyDto.ActionId,
                            (int)ActionStatusEnum.Completed);

                        if (!oActionData.IsOk)
                        {
                            return new ResultItem(false, oResponse, $"oSessionRemoteUpdateRow", HttpStatusCode.OK, "");
                        }
                    }

                    // The MFA validation is bound to the session row stored or reused above,
                    // unlike the earlier branch that binds it with no session.
                    if (pSessionPolicyDto.MfaValidationId > 0)
                    {
                        var oMfaUpdateData = await _mfaValidationsService.MfaSessionSet(pSessionPolicyDto.MfaValidationId.GetValueOrDefault(), oSessionAdd.Id, pSessionPolicyDto.UserInformation.LogonUniqueId);
                        if (!oMfaUpdateData.IsOk)
                        {
                            return new ResultItem(false, oResponse, $"oMfaUpdateData", HttpStatusCode.OK, "");
                        }
                    }

                    if (pSessionPolicyDto.UserActivity == (long)UserActivityEnum.RemoteLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.InteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartInteractiveLogon ||
                        pSessionPolicyDto.UserActivity == (long)UserActivityEnum.ServiceStartRemoteLogon)
                    {
                        // Logon-type activities get their success syslog only after the event and
                        // follow-up updates have gone through.
                        await _logService.AddSyslog(SysEventLogChildEnum.LogSuccessLogonOperations, new SendSyslogMessageDto()
                        {
                            IpAddress = pSessionPolicyDto.IpAddress,
                            SamAccountName = $"{oUserDomainData.NetBIOS}/{oUserData.SamAccountName}",
                            ComputerName = $"{oComputerDomainData.NetBIOS}/{oComputertData.Name}",
                            LogonType = pSessionPolicyDto.UserInformation.IsRemote ? "Remote" : "Interactive",
                            ScopeId = pSessionPolicyDto.UserActivity.ToString()
                        }, "ES-520");
                    }

                    // Non-logon activities are always allowed. Logon activities keep the verdict
                    // set by the policy step above.
                    if (pSessionPolicyDto.UserActivity != (long)UserActivityEnum.RemoteLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.InteractiveLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.ServiceStartInteractiveLogon &&
                        pSessionPolicyDto.UserActivity != (long)UserActivityEnum.ServiceStartRemoteLogon)
                        oResponse.IsLogonAllowed = true;
                    return new ResultItem(true, oResponse, "", HttpStatusCode.OK, "");
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged with code 11016 under this class's name, and
                // the caller gets BadRequest with the exception message and "-1".
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 11016, true, null,
                MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, oResponse, ex.Message, HttpStatusCode.BadRequest, "-1");
            }

        }
    }
}

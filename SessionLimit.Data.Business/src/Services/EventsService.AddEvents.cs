/*
 * Turns one agent's batch of session events into stored sessions and events. It first drops
 * repeated logons and resolves the computer from the first event, using the domain cache service
 * if the repository has no row for it. It then walks the events in input order, resolving each
 * event's user, skipping events already stored, and routing each one by activity type. Logons open
 * sessions, logoffs close a stored or batch-created session, and other activities are attached to
 * the user's session. New sessions, changed sessions and standalone events are collected in lists
 * and written after the loop, then the queued syslog entries are sent.
 */
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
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
using System.Reflection;
using System.Threading.Tasks;
using System.Net;
using System.Threading;

namespace SessionLimit.Data.Business.Services
{
	public partial class EventsService : IEventsService
	{
		/// <summary>
		/// pIpAddress becomes the IPAddress of every stored event, while each event's own IpAddress
		/// is used only in syslog messages. On success the result carries Data = true. If the
		/// computer or a user cannot be resolved, the result carries a false flag and a message key
		/// instead.
		/// </summary>
		public async Task<ResultItem> AddEvents(List<SessionPolicyDto> pSessionPolicyDto, string pIpAddress)
        {
			// Everything, including the early returns, runs inside this try block, so any
			// exception ends in the catch block below rather than reaching the caller.
			try
			{
				// Groups only logon-type activities (1000, 2000, 3000, 3001) by
				// LogonUniqueId and keeps the groups with more than one member. Example: three
				// Login events with id 7 give one group of count 3.
				var oDuplicateLogons = pSessionPolicyDto.Where(p => p.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogon) || p.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogon)
				|| p.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogon) || p.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartRemoteLogon)).GroupBy(p => p.UserInformation.LogonUniqueId).Where(p => p.Count() > 1).ToList();

				var oDistinctEvents = new List<SessionPolicyDto>();
				foreach (var item1 in pSessionPolicyDto)
				{
					// An event is dropped only if it is itself one of the duplicated logons and a
					// logon of its group has been kept already. So only the first logon per duplicated
					// id survives, in input order. A Lock or Logoff that shares the id with a
					// duplicated logon is kept.
					if (!oDuplicateLogons.Any(p => p.Contains(item1) && p.Any(oDistinctEvents.Contains)))
						oDistinctEvents.Add(item1);
				}
				// From here on, the catch block included, only the filtered list is seen, so
				// dropped duplicate logons are never written as failure rows.
				pSessionPolicyDto = oDistinctEvents;

				// Starts with a null ObjectSid, so the first event always triggers a user lookup.
				// After that it holds the last resolved user from one iteration to the next.
				var oUserData = new t_Users() { };

				// Sessions created in this batch. Their opening and closing events are nested in
				// their Events collections, so a single AddRange inserts both.
				var oSessionsAdd = new List<t_Sessions>();
				// Standalone events for sessions already stored. The logon path also reads this
				// list to find the last event already queued for a session.
				var oEventsAdd = new List<t_Events>();

				ResultItem resultItem = new ResultItem(true, null, "", HttpStatusCode.OK);

				// Stored sessions whose fields changed, plus batch-created sessions closed on the
				// logon path. The list is written with UpdateRange after the new sessions are
				// inserted.
				var oSessionUpdateList = new List<t_Sessions>();
				// Each entry holds the syslog category, the message and a tag. Entries are sent
				// only after all database writes have succeeded.
				var oLogList = new List<(SysEventLogChildEnum, SendSyslogMessageDto, string)>();
				// Loading Events and Computer with each session lets the loop add events to a
				// session's Events collection and filter on a.Computer.ComputerUId.
				var sIncludes = new string[] { "Events", "Computer" };

				// An empty input list makes FirstOrDefault return null, and the member access then
				// throws, so an empty batch ends in the catch block.
				var oFirstEvent = pSessionPolicyDto.FirstOrDefault().UserInformation.LastActivityTime.ToUniversalTime();

				// The whole batch is tied to the first event's computer. Every later event is
				// processed against this one oComputerData, whatever ComputerUId it carries.
				var oComputerData = await _computersRepository.Get(a => a.ComputerUId == pSessionPolicyDto.FirstOrDefault().ComputerItem.ComputerUId && a.IsDeleted == 0);

				if (oComputerData == null)
				{
					// The domain is matched on FQDN compared in upper case. If no domain matches,
					// null is passed on as Domains.
					var adDomains = await _domainsRepository.SetCacheDomain();
					var oDerivedDomain = adDomains.FirstOrDefault(a => a.FQDN.ToUpper() == pSessionPolicyDto.FirstOrDefault().ComputerItem.DomainFQDN.ToUpper());
					oComputerData = await _domainsService.GetComputerItemCache(new ComputerCrudDto()
					{
						ADComputerRequestDto = new ADComputerRequestDto()
						{
							ComputerName = pSessionPolicyDto.FirstOrDefault().ComputerItem.ComputerName,
							ComputerUId = pSessionPolicyDto.FirstOrDefault().ComputerItem.ComputerUId,
							AgentVersion = pSessionPolicyDto.FirstOrDefault().ComputerItem.AgentVersion,
							OperatingSystem = pSessionPolicyDto.FirstOrDefault().ComputerItem.OperatingSystem
						},
						Domains = oDerivedDomain,
						IsUpdateLastHeartBeat = true
					});

					// Returning here writes nothing and records no failure rows.
					if (oComputerData == null)
					{
						Singleton<LogHelper>.Instance.Write("User ve Domian bilgisi temin edilemedi.", 9015, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);

						resultItem = new ResultItem(false, null, "oComputerDataAdded", HttpStatusCode.OK);
						return resultItem;
					}
				}

				// Open sessions on this computer that started at or before the first event. They
				// are loaded once, and the in-memory changes made to them below are what
				// UpdateRange saves.
				var oSessions = await _sessionRepository.GetList(a => a.Computer.ComputerUId == oComputerData.ComputerUId && a.SessionEnd == null && a.SessionStart <= oFirstEvent && a.IsDeleted == 0, sIncludes);

				foreach (var item in pSessionPolicyDto)
				{
					// This local is the variable captured by the repository and LINQ predicates
					// below.
					var oOfflineEvent = item;

					// An event with the same timestamp and activity type already stored for this
					// event's computer and user is treated as already processed, which makes
					// resending a batch idempotent.
					var oMatchDCCTRecord = await _eventsRepository.Get(a => a.IsDeleted == 0 && a.CreatedAt == oOfflineEvent.UserInformation.LastActivityTime && a.ActivityTypeScopeId == oOfflineEvent.UserActivity && a.Session.Computer.ComputerUId == oOfflineEvent.ComputerItem.ComputerUId && a.Session.User.ObjectSid == oOfflineEvent.UserInformation.UserSID);

					// The skip happens before the user lookup, so an already-stored event changes
					// nothing: no computer update, no MFA change and no syslog entry.
					if (oMatchDCCTRecord != null)
						continue;

					// Stays null when the event carries no domain controller item, and the events
					// built for it then get a null DomainControllerId.
					t_DomainControllers oDCData = null;
					if (oOfflineEvent.LastDcItem != null)
					{
						// A domain controller GUID that is not valid is mapped to the cached-logon
						// controller row. A new controller row is added only when the lookup finds
						// none, and it is stored under the GUID that was looked up.
						var oDcGuid = oOfflineEvent.LastDcItem.ObjectGuid.IsValidGuid(true) ? oOfflineEvent.LastDcItem.ObjectGuid : ApplicationConstants.CacheLogonGuid;
						oDCData = await _domainControllersRepository.Get(a => a.ObjectGuid == oDcGuid);

						if (oDCData == null)
							oDCData = await _domainControllersRepository.Add(new()
							{
								ObjectGuid = oDcGuid,
								CreatedAt = DateTime.UtcNow,
								CreatedBy = oOfflineEvent.LastDcItem.ObjectGuid,
								IsDeleted = 0,
								Name = oOfflineEvent.LastDcItem.Name
							});
					}
					// The user is looked up only when the SID differs from the previous event's
					// user. The computer update, MFA shutdown and the policy check below run for
					// every event.
					if (string.IsNullOrEmpty(oUserData.ObjectSid) || oUserData.ObjectSid != oOfflineEvent.UserInformation.UserSID)
					{
						// On a lookup that misses, the fallback resolves the SID against the first
						// event's domain FQDN, not this event's own domain.
						oUserData = await _usersRepository.Get(a => a.ObjectSid == oOfflineEvent.UserInformation.UserSID && a.IsDeleted == 0);
						if (oUserData == null)
						{
							var oBackDomains = await _domainsRepository.SetCacheDomain();
							var oBackDomain = oBackDomains.FirstOrDefault(a => a.FQDN.ToUpper() == pSessionPolicyDto.FirstOrDefault().ComputerItem.DomainFQDN.ToUpper());
							oUserData = await _domainsService.GetUserItemCache(new ADUserRequestDto() { UserSID = oOfflineEvent.UserInformation.UserSID }, oBackDomain);
							// Returning here abandons the whole batch. Sessions and events
							// gathered for earlier events are not written, although repository
							// updates already issued inside the loop were sent.
							if (oUserData == null)
							{
								Singleton<LogHelper>.Instance.Write("User ve Domian bilgisi temin edilemedi.", 9015, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);

								resultItem = new ResultItem(false, null, "oUserDataAdded", HttpStatusCode.OK);
								return resultItem;
							}
						}
					}

					// Logons update the computer's last logon user and save it at once. They also
					// queue a success-logon syslog entry, and both happen before the policy check,
					// so logons of users without an enabled policy are still logged.
					if (oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogon) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogon)
						|| oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogon) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartRemoteLogon))
					{
						if (oComputerData != null)
						{
							oComputerData.LastLogonUserId = oUserData.Id;
							oComputerData.ModifiedAt = DateTime.UtcNow;
							oComputerData.ModifiedBy = ApplicationConstants.AdminCreatedBy;
							await _computersRepository.Update(oComputerData);
						}

						var oDomains = await _domainsRepository.SetCacheDomain();
						// The user's domain is found by comparing stored NetBIOS names with the
						// agent's domain name in upper case. The computer's domain comes from its
						// DomainId. The message names are built as NetBIOS + "/" + name, for
						// example "CORP/jdoe" when the stored NetBIOS is "CORP".
						var oUADNetBIOS = oDomains.FirstOrDefault(a => a.NetBIOS == oOfflineEvent.UserInformation.Domain.ToUpper());
						var oCADNetBIOS = oDomains.FirstOrDefault(a => a.Id == oComputerData.DomainId);
						oLogList.Add((SysEventLogChildEnum.LogSuccessLogonOperations, new SendSyslogMessageDto() { IpAddress = oOfflineEvent.IpAddress, SamAccountName = oUADNetBIOS.NetBIOS + @"/" + (oUserData.SamAccountName), ComputerName = oCADNetBIOS.NetBIOS + @"/" + oComputerData.Name, LogonType = oOfflineEvent.UserInformation.IsRemote ? "Remote" : "Interactive", ScopeId = oOfflineEvent.UserActivity.ToString("D") }, "ES-747"));
					}

					// Logoffs end MFA validations before the policy gate, so this runs for every
					// user. With an id from the agent only that validation is closed. Otherwise
					// every active validation for this computer and SID is closed.
					if (oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogoff) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogoff))
					{
						if (oOfflineEvent.MfaValidationId > 0)
						{
							var oMfaValidation = await _mfaValidationsRepository.Get(p => p.Id == oOfflineEvent.MfaValidationId);
							if (oMfaValidation != null)
							{
								oMfaValidation.IsSessionActive = false;
								await _mfaValidationsRepository.Update(oMfaValidation);
							}
						}
						else
						{
							var oMfaValidations = await _mfaValidationsRepository.GetList(x => x.IsSessionActive && x.Computer.ComputerUId == oOfflineEvent.ComputerItem.ComputerUId && x.User.ObjectSid == oOfflineEvent.UserInformation.UserSID);
							oMfaValidations.ForEach(x => x.IsSessionActive = false);
							await _mfaValidationsRepository.UpdateRange(oMfaValidations);
						}
					}

					// Events of users with no policy, a disabled policy or a status of None stop
					// here. They get no session rows and, on the logoff and lock paths, no syslog
					// entry.
					var nUserStatus = await _policiesMapsService.CurrentUserStatus(oUserData.Id);
					var oUserPolicy = await _policiesMapsService.UserPolicies(oUserData.Id);
					if (oUserPolicy == null || oUserPolicy.Policy == null || nUserStatus == (long)UserTypeEnum.None || !oUserPolicy.Policy.EnableValue)
						continue;

					// Routing by activity: the four logon types go here, logoffs to the next
					// branch, and every other activity to the lock branch or to the branch for
					// stored sessions.
					if (oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogon) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogon)
						|| oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogon) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartRemoteLogon))
					{
						// An open stored session for this user on this computer that started by
						// this logon's time is closed before the new logon opens its own session.
						if (oSessions != null && oSessions.Any() && oSessions.Any(a => (a.Computer.ComputerUId == oComputerData.ComputerUId) && (a.UserId == oUserData.Id) &&
						a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime() && a.IsDeleted == 0))
						{
							var oOnlineToLogoff = oSessions.FirstOrDefault(a => (a.Computer.ComputerUId == oComputerData.ComputerUId) && (a.UserId == oUserData.Id) &&
							a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime());

							oOnlineToLogoff.ModifiedBy = Guid.NewGuid();
							oOnlineToLogoff.ModifiedAt = DateTime.UtcNow;
							// The duration is the agent's CreateDate minus LogonTime in UTC,
							// truncated by the int cast. Example: logon 08:00:00 and CreateDate
							// 09:30:15.9 give 5415 seconds.
							oOnlineToLogoff.SessionTime = (int)(oOfflineEvent.CreateDate - oOfflineEvent.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
							oOnlineToLogoff.IsRemote = oOfflineEvent.UserInformation.IsRemote;

							// The end event type is chosen from the last event already queued for
							// that session in this batch, or from the current activity if none is
							// queued. Mapping: 2000→2003, 3000→3002, 1000→1003,
							// anything else→3003.
							var nActvPreviousScopeID = (oEventsAdd.Count > 0 && oEventsAdd.Any(a => a.SessionId == oOnlineToLogoff.Id) ? oEventsAdd.LastOrDefault(a => a.SessionId == oOnlineToLogoff.Id).ActivityTypeScopeId : oOfflineEvent.UserActivity);
							// Example: if this batch already queued a RemoteLogoff for the
							// session, that id matches no logon, so the final fallback
							// ServiceStartRemoteLogoff is chosen.
							var nActvScopeID = nActvPreviousScopeID == Convert.ToInt64(UserActivityEnum.RemoteLogon) ? Convert.ToInt64(UserActivityEnum.RemoteLogoff) : nActvPreviousScopeID == Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogon) ? Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogoff) : nActvPreviousScopeID == Convert.ToInt64(UserActivityEnum.InteractiveLogon) ? Convert.ToInt64(UserActivityEnum.InteractiveLogoff) : Convert.ToInt64(UserActivityEnum.ServiceStartRemoteLogoff);

							// Every stored event's EventHash is signed over the session GUID, the
							// activity id, the computer and user object GUIDs in lower case, and
							// the event time as yyyyMMddHHmmss, joined by "»".
							oOnlineToLogoff.Events.Add(
							new t_Events()
							{
								ActivityTypeScopeId = nActvScopeID,
								IPAddress = pIpAddress,
								CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
								CreatedBy = Guid.NewGuid(),
								IsDeleted = 0,
								IsRemote = oOfflineEvent.UserInformation.IsRemote,
								SessionId = oOnlineToLogoff.Id,
								DomainControllerId = oDCData?.Id,
								EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
										new string[] { oOnlineToLogoff.SessionGUID.ToString().ToLowerEng(), nActvScopeID.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
							});

							// The guard keeps a stored session from being listed twice when
							// several logons in the batch close it.
							if (!oSessionUpdateList.Any(a => a.SessionGUID == oOnlineToLogoff.SessionGUID))
								oSessionUpdateList.Add(oSessions.FirstOrDefault(a => a.SessionGUID == oOnlineToLogoff.SessionGUID));

							// Queuing the new end event here is what lets a later logon for the
							// same session find it when choosing its end type.
							oEventsAdd.Add(oOnlineToLogoff.Events.LastOrDefault());
							// The closing time is the agent's CreationDate here, whereas the
							// logoff path uses LastActivityTime.
							oSessionUpdateList.FirstOrDefault(a => a.SessionGUID == oOnlineToLogoff.SessionGUID).SessionEnd = oOfflineEvent.UserInformation.CreationDate;
						}

						// A session created earlier in this same batch for this user and still open
						// is closed before the new one is opened. This is skipped if the batch holds
						// an earlier Logoff for the same SID after that session started, because that
						// Logoff is expected to have closed it.
						if (oSessionsAdd.Any(a => a.UserId == oUserData.Id && a.SessionEnd == null))
						{
							var oCurrSession = oSessionsAdd.FirstOrDefault(a => a.UserId == oUserData.Id && a.SessionEnd == null);

							if (!pSessionPolicyDto.Any(p => p.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogoff) && p.UserInformation.UserSID == oOfflineEvent.UserInformation.UserSID && p.UserInformation.LastActivityTime < oOfflineEvent.UserInformation.LastActivityTime && p.UserInformation.LastActivityTime.ToUniversalTime() >= oCurrSession.SessionStart))
							{
								oCurrSession.ModifiedBy = Guid.NewGuid();
								oCurrSession.ModifiedAt = DateTime.UtcNow;
								// This duration uses CreationDate, where the stored-session path
								// above uses CreateDate.
								oCurrSession.SessionTime = (int)(oOfflineEvent.UserInformation.CreationDate - oOfflineEvent.UserInformation.LogonTime.ToUniversalTime()).TotalSeconds;
								oCurrSession.IsRemote = oOfflineEvent.UserInformation.IsRemote;

								// Maps the current logon to its matching logoff, for example
								// RemoteLogon to RemoteLogoff. Any unmatched type becomes
								// ServiceStartRemoteLogoff.
								var nActvScopeID = oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogon) ? Convert.ToInt64(UserActivityEnum.ServiceStartInteractiveLogoff) : oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogon) ? Convert.ToInt64(UserActivityEnum.InteractiveLogoff) : oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogon) ? Convert.ToInt64(UserActivityEnum.RemoteLogoff) : Convert.ToInt64(UserActivityEnum.ServiceStartRemoteLogoff);
								// The session is not saved yet: its end event is inserted with it.
								oCurrSession.Events.Add(
								new t_Events()
								{
									ActivityTypeScopeId = nActvScopeID,
									IPAddress = pIpAddress,
									CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
									CreatedBy = Guid.NewGuid(),
									IsDeleted = 0,
									SessionId = oCurrSession.Id,
									IsRemote = oOfflineEvent.UserInformation.IsRemote,
									DomainControllerId = oDCData?.Id,
									EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
									new string[] { oCurrSession.SessionGUID.ToString().ToLowerEng(), nActvScopeID.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
								});

								oCurrSession.SessionEnd = oOfflineEvent.UserInformation.CreationDate;

								// This session is not in the database yet. AddRange for new
								// sessions therefore runs before UpdateRange.
								oSessionUpdateList.Add(oCurrSession);
							}
						}

						// A stored session with the same LogonUniqueId means this logon was
						// already recorded, so no new session is created.
						var oExistingSession = await _sessionRepository.Get(a => a.IsDeleted == 0 && a.LogonUniqueId == oOfflineEvent.UserInformation.LogonUniqueId);
						if (oExistingSession == null || oExistingSession.Id == 0)
						{
							// SessionStart and UserLogonTime are LogonTime in UTC. The event's
							// CreatedAt keeps LastActivityTime as sent.
							oSessionsAdd.Add(new t_Sessions()
							{
								IsOffline = true,
								LogonUniqueId = oOfflineEvent.UserInformation.LogonUniqueId,
								ComputerId = oComputerData.Id,
								DomainId = oComputerData.DomainId,
								UserId = oUserData.Id,
								CreatedAt = DateTime.UtcNow,
								CreatedBy = Guid.NewGuid(),
								IsRemote = oOfflineEvent.UserInformation.IsRemote,
								IsDeleted = 0,
								SessionGUID = oOfflineEvent.SessionGUID,
								SessionStart = oOfflineEvent.UserInformation.LogonTime.ToUniversalTime(),
								UserLogonTime = oOfflineEvent.UserInformation.LogonTime.ToUniversalTime(),
								WinSessionId = oOfflineEvent.UserInformation.SessionId,
								Events = new List<t_Events>()
								{
									new t_Events()
									{
										// The opening event carries the logon activity itself, not
										// a mapped code.
										ActivityTypeScopeId = oOfflineEvent.UserActivity,
										IPAddress = pIpAddress,
										CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
										CreatedBy = Guid.NewGuid(),
										IsDeleted = 0,
										IsRemote = oOfflineEvent.UserInformation.IsRemote,
										DomainControllerId = oDCData?.Id,
										EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
										new string[] { oOfflineEvent.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
									}
								}
							});
						}
					}
					else if ((oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLogoff) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLogoff))
						&& ((oSessions != null && oSessions.Any()) || oSessionsAdd.Any(a => (a.UserId == oUserData.Id) && (a.SessionEnd == null) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime())))
					{
						// A stored session matches on this user, still open, started by the
						// logoff, and on either the same computer or the same Windows session id.
						if (oSessions != null && oSessions.Any(a => (a.UserId == oUserData.Id) &&
						a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime() && (a.Computer.ComputerUId == oComputerData.ComputerUId || a.WinSessionId == oOfflineEvent.UserInformation.SessionId)))
						{
							var oOnlineToLogoffSession = oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) &&
							a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime() && (a.Computer.ComputerUId == oComputerData.ComputerUId || a.WinSessionId == oOfflineEvent.UserInformation.SessionId));

							oOnlineToLogoffSession.ModifiedBy = Guid.NewGuid();
							oOnlineToLogoffSession.ModifiedAt = DateTime.UtcNow;
							// Rounded to the nearest second from the matched session's start to
							// CreateDate. Example: start 10:00:00 and CreateDate 10:00:09.6 give
							// 10.
							oOnlineToLogoffSession.SessionTime = (int)Math.Round((oOfflineEvent.CreateDate - oSessions.Where(a => (a.UserId == oUserData.Id)
							&& a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime() && (a.Computer.ComputerUId == oComputerData.ComputerUId || a.WinSessionId == oOfflineEvent.UserInformation.SessionId)).FirstOrDefault().SessionStart).TotalSeconds);
							oOnlineToLogoffSession.Events.Add(
							new t_Events()
							{
								ActivityTypeScopeId = oOfflineEvent.UserActivity,
								IPAddress = pIpAddress,
								CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
								CreatedBy = Guid.NewGuid(),
								IsDeleted = 0,
								IsRemote = oOfflineEvent.UserInformation.IsRemote,
								DomainControllerId = oDCData?.Id,
								SessionId = oOnlineToLogoffSession.Id,
								EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
								new string[] { oOnlineToLogoffSession.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
							});
							oOnlineToLogoffSession.SessionEnd = oOfflineEvent.UserInformation.LastActivityTime;
							oSessionUpdateList.Add(oOnlineToLogoffSession);
							// The end event is saved through oEventsAdd, because the session
							// itself goes through UpdateRange.
							oEventsAdd.Add(oOnlineToLogoffSession.Events.LastOrDefault());
						}
						else
						{
							// With no matching stored session, an open batch-created session is
							// closed instead. Finding none skips the event, and no syslog entry is
							// queued.
							var oOnlineToLogoffSession = oSessionsAdd.FirstOrDefault(a => (a.UserId == oUserData.Id) && (a.SessionEnd == null) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime());
							if (oOnlineToLogoffSession == null)
								continue;

							// No update-list entry is needed here, because the insert at the end
							// already carries the end time and the nested event.
							oSessionsAdd.FirstOrDefault(a => (a.UserId == oUserData.Id) && (a.SessionEnd == null) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).SessionEnd = oOfflineEvent.UserInformation.LastActivityTime;
							oOnlineToLogoffSession.ModifiedBy = Guid.NewGuid();
							oOnlineToLogoffSession.ModifiedAt = DateTime.UtcNow;
							oOnlineToLogoffSession.SessionTime = (int)Math.Round((oOfflineEvent.UserInformation.LastActivityTime - oOnlineToLogoffSession.SessionStart).TotalSeconds);
							oOnlineToLogoffSession.Events.Add(
							new t_Events()
							{
								ActivityTypeScopeId = oOfflineEvent.UserActivity,
								IPAddress = pIpAddress,
								CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
								CreatedBy = Guid.NewGuid(),
								IsDeleted = 0,
								IsRemote = oOfflineEvent.UserInformation.IsRemote,
								DomainControllerId = oDCData?.Id,
								EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
								new string[] { oOnlineToLogoffSession.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
							});
						}

						// Reached only when a session was closed, since both unmatched cases above
						// skip ahead with continue.
						var oDomains = await _domainsRepository.SetCacheDomain();
						var oUADNetBIOS = oDomains.FirstOrDefault(a => a.NetBIOS == oOfflineEvent.UserInformation.Domain.ToUpper());
						var oCADNetBIOS = oDomains.FirstOrDefault(a => a.Id == oComputerData.DomainId);
						oLogList.Add((SysEventLogChildEnum.LogLogoffLogonOperations, new SendSyslogMessageDto() { IpAddress = oOfflineEvent.IpAddress, SamAccountName = oUADNetBIOS.NetBIOS + @"/" + (oUserData.SamAccountName), ComputerName = oCADNetBIOS.NetBIOS + @"/" + oComputerData.Name, LogonType = oOfflineEvent.UserInformation.IsRemote ? "Remote" : "Interactive", ScopeId = oOfflineEvent.UserActivity.ToString("D") }, "ES-964"));
					}
					else if ((oSessions != null && oSessions.Any() && !oSessions.Any(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()))
						|| oSessionsAdd.Any(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()))
					{
						// This branch is entered when stored sessions exist but none for this user
						// started by this time, or when a batch session for the user exists. Only
						// the second case finds a session here; in the first case the event is
						// skipped.
						var oSessionToLock = oSessionsAdd.LastOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime());
						if (oSessionToLock == null)
							continue;

						// The event is attached to the latest batch session for the user, whether
						// or not it is closed, and is inserted with that session.
						oSessionToLock.Events.Add(
						new t_Events()
						{
							ActivityTypeScopeId = oOfflineEvent.UserActivity,
							IPAddress = pIpAddress,
							CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
							CreatedBy = Guid.NewGuid(),
							IsDeleted = 0,
							IsRemote = oOfflineEvent.UserInformation.IsRemote,
							EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
							new string[] { oSessionToLock.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
						});

						// If the user also has an open stored session, a second copy of the event
						// is queued for it, so the same activity can be stored under both
						// sessions.
						if (oSessions != null && oSessions.Any(a => (a.UserId == oUserData.Id) && a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()))
						{
							var oSessionToUnLock = oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionEnd == null && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime());
							oEventsAdd.Add(
							new t_Events()
							{
								SessionId = oSessionToUnLock.Id,
								ActivityTypeScopeId = oOfflineEvent.UserActivity,
								IPAddress = pIpAddress,
								CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
								CreatedBy = Guid.NewGuid(),
								IsDeleted = 0,
								IsRemote = oOfflineEvent.UserInformation.IsRemote,
								DomainControllerId = oDCData?.Id,
								EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
								new string[] { oSessionToUnLock.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
							});
						}

						// A change between remote and local is copied onto the first stored
						// session for the user that started by this time, without checking
						// SessionEnd, and that session is queued for update.
						if (oSessions != null && oSessions.Any(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()) && oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote != oOfflineEvent.UserInformation.IsRemote)
						{
							oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote = oOfflineEvent.UserInformation.IsRemote;
							oSessionUpdateList.Add(oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()));
						}

						// The batch session is only changed in memory, because its insert comes
						// later.
						if (oSessionsAdd.Any(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()) && oSessionsAdd.LastOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote != oOfflineEvent.UserInformation.IsRemote)
						{
							oSessionsAdd.LastOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote = oOfflineEvent.UserInformation.IsRemote;
						}

						// Codes 1002 and 2002 are logged as a lock, and every other activity
						// reaching this branch is logged as an unlock.
						var eSessionEnum = (oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLock) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLock)) ? SysEventLogChildEnum.LogLockLogonOperations : SysEventLogChildEnum.LogUnlockLogonOperations;

						var oDomain = await _domainsRepository.SetCacheDomain();
						var oUADNetBIOS = oDomain.FirstOrDefault(a => a.NetBIOS == oOfflineEvent.UserInformation.Domain.ToUpper());
						var oCADNetBIOS = oDomain.FirstOrDefault(a => a.Id == oComputerData.DomainId);

						oLogList.Add((eSessionEnum, new SendSyslogMessageDto() { IpAddress = oOfflineEvent.IpAddress, SamAccountName = oUADNetBIOS.NetBIOS + @"/" + (oUserData.SamAccountName), ComputerName = oCADNetBIOS.NetBIOS + @"/" + oComputerData.Name, LogonType = oOfflineEvent.UserInformation.IsRemote ? "Remote" : "Interactive", ScopeId = oOfflineEvent.UserActivity.ToString("D") }, "ES-1027"));
					}
					else if (oSessions != null && oSessions.Any())
					{
						// Reaching this branch means the lock-branch condition failed while stored
						// sessions exist, so a stored session for this user that started by this
						// time exists and this lookup is not null.
						var oSessionToUnLock = oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime());

						oEventsAdd.Add(
						new t_Events()
						{
							ActivityTypeScopeId = oOfflineEvent.UserActivity,
							IPAddress = pIpAddress,
							CreatedAt = oOfflineEvent.UserInformation.LastActivityTime,
							CreatedBy = Guid.NewGuid(),
							IsDeleted = 0,
							IsRemote = oOfflineEvent.UserInformation.IsRemote,
							SessionId = oSessionToUnLock.Id,
							DomainControllerId = oDCData?.Id,
							EventHash = Singleton<HashHelper>.Instance.GenerateSignature(ApplicationStatics.ProcudctGUIDStr,
							new string[] { oSessionToUnLock.SessionGUID.ToString().ToLowerEng(), oOfflineEvent.UserActivity.ToString(), oComputerData.ObjectGUID.ToString().ToLower(), oUserData.ObjectGUID.ToString().ToLower(), oOfflineEvent.UserInformation.LastActivityTime.ToString("yyyyMMddHHmmss") }, "»")
						});

						// The first stored session matching the same user and start-time test has
						// IsRemote updated when it differs from the event, and it is queued for
						// update.
						if (oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote != oOfflineEvent.UserInformation.IsRemote)
						{
							oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()).IsRemote = oOfflineEvent.UserInformation.IsRemote;
							oSessionUpdateList.Add(oSessions.FirstOrDefault(a => (a.UserId == oUserData.Id) && a.SessionStart <= oOfflineEvent.UserInformation.LastActivityTime.ToUniversalTime()));
						}

						// Lock and unlock are told apart in the same way as in the lock branch.
						var eSessionEnum = (oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.InteractiveLock) || oOfflineEvent.UserActivity == Convert.ToInt64(UserActivityEnum.RemoteLock)) ? SysEventLogChildEnum.LogLockLogonOperations : SysEventLogChildEnum.LogUnlockLogonOperations;

						var oDomains = await _domainsRepository.SetCacheDomain();
						var oUADNetBIOS = oDomains.FirstOrDefault(a => a.NetBIOS == oOfflineEvent.UserInformation.Domain.ToUpper());
						var oCADNetBIOS = oDomains.FirstOrDefault(a => a.Id == oComputerData.DomainId);
						oLogList.Add((eSessionEnum, new SendSyslogMessageDto() { IpAddress = oOfflineEvent.IpAddress, SamAccountName = oUADNetBIOS.NetBIOS + @"/" + (oUserData.SamAccountName), ComputerName = oCADNetBIOS.NetBIOS + @"/" + oComputerData.Name, LogonType = oOfflineEvent.UserInformation.IsRemote ? "Remote" : "Interactive", ScopeId = oOfflineEvent.UserActivity.ToString("D") }, "ES-1069"));
					}
				}

				// Write order: new sessions are inserted with their nested events, then changed
				// sessions are updated, then standalone events are inserted. A null result from
				// any step throws and ends in the catch block.
				if (oSessionsAdd.Count > 0)
				{
					var oAddSessions = await _sessionRepository.AddRange(oSessionsAdd);
					if (oAddSessions == null)
					{
						throw new Exception("Save Failed");
					}
				}
				if (oSessionUpdateList.Count > 0)
				{
					var oUpdatedSessions = await _sessionRepository.UpdateRange(oSessionUpdateList);
					if (oUpdatedSessions == null)
					{
						throw new Exception("Save Failed");
					}
				}

				if (oEventsAdd.Count > 0)
				{
					var oAddedEvents = await _eventsRepository.AddRange(oEventsAdd);
					if (oAddedEvents == null)
					{
						throw new Exception("Save Failed");
					}
				}

				// Entries are sent one by one in queue order, and only after every save above has
				// succeeded.
				if (oLogList.Count > 0)
				{
					foreach (var item in oLogList)
					{
						await _logService.AddSyslog(item.Item1, item.Item2, item.Item3);
					}
				}

				resultItem.Data = true;
				return await Task.FromResult(resultItem);
			}
			catch (Exception ex)
			{
				// Every event of the filtered batch is serialized into a failure row. CreatedBy is
				// the current session user's object GUID, or the admin constant when that GUID is
				// empty.
				var oEventFailures = new List<t_EventFailures>();
				foreach (var item in pSessionPolicyDto)
				{
					oEventFailures.Add(new t_EventFailures()
					{
						ComputerFQDN = item.ComputerItem.DomainFQDN,
						ComputerName = item.ComputerItem.ComputerName,
						IsDeleted = 0,
						CreatedAt = DateTime.UtcNow,
						CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
						JSON = item.Serialize(),
						IsRemote = item.UserInformation.IsRemote,
						UserActivity = item.UserActivity,
						LogonTime = item.UserInformation.LogonTime,
						SessionType = item.SessionType,
						UserName = item.UserInformation.UserName,
						UserNetBIOS = item.UserInformation.Domain
					});
				}
				await _eventFailuresRepository.AddRange(oEventFailures);

				// The exception text goes to the log helper after the failure rows are written.
				Singleton<LogHelper>.Instance.Write(ex.ToString(), 2002, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
				// The result still reports success with Data = true. A caller can tell this
				// outcome apart only by the "OfflineEventAdd" message key.
				return await Task.FromResult(new ResultItem(true, true, "OfflineEventAdd", HttpStatusCode.OK));
			}
		}
	}
}

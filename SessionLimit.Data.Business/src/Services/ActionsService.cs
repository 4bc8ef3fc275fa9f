/*
 * Turns operator requests into t_Actions rows stored through the actions repository, and updates
 * the status of an existing row. Each new row starts with ActionStatusScopeId 6001 and carries a
 * fixed ActionTypeScopeId per method, keyed either to a session or to a computer. Restart,
 * shutdown and agent-restart requests first re-check the caller's password. For the account named
 * root this goes through the settings service; for everyone else it is a directory login against
 * the caller's cached, non-deleted domain. Only after that check passes are the selected
 * non-deleted computers loaded. The caller is read from SessionHelper.User, and every method
 * catches exceptions, logs them with a numeric code and returns a failed ResultItem with HTTP 200
 * instead of throwing.
 */
#region Using Directives

using SessionLimit.Web.Common.Extensions;
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Actions;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;

#endregion

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Holds no mutable state of its own; all per-call context comes from the arguments and from
    /// SessionHelper.User.
    /// </summary>
    public class ActionsService : IActionsService
    {
        /// <summary>
        /// Used only to convert a domain entity into the ActiveDirectorySettingsDto that LoginUser
        /// needs.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IActionsRepository _actionsRepository;
        /// <summary>
        /// Loads computers with their sessions for logoff, by id for the password-checked actions,
        /// and singly for ping.
        /// </summary>
        private readonly IComputersRepository _computersRepository;
        /// <summary>
        /// Used only for the password check of the account named root.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Supplies the cached domain list from which the caller's directory connection settings
        /// are taken.
        /// </summary>
        private readonly IDomainsRepository _domainsRepository;

        #region Constructor

        public ActionsService(IActionsRepository actionsRepository, IComputersRepository computersRepository, ISettingsService settingsService, IDomainsRepository domainsRepository, IMapper mapper)
        {
            _actionsRepository = actionsRepository;
            _computersRepository = computersRepository;
            _settingsService = settingsService;
            _domainsRepository = domainsRepository;
            _mapper = mapper;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Sets the status of the action with id pId to pStatusScopeId and stamps ModifiedAt with
        /// the UTC time. IsOk is true only when Update returns a non-null entity. A missing id, a
        /// failed update and an exception each return IsOk false and are logged under codes 9001,
        /// 9002 and 9003 in that order.
        /// </summary>
        public async Task<ResultItem> ActionStatusSet(long pId,long pStatusScopeId)
        {
            // Starts as a failure result with HTTP 200, so every early return reports failure
            // unless the success path sets IsOk.
            ResultItem oDeleteUserOuByGuidResultItem = new ResultItem(false, null, "", HttpStatusCode.OK, "");
            try
            {
                var actions = await _actionsRepository.Get(a => a.Id == pId);
                // No message is set on this path, so callers see a failure with an empty message,
                // unlike the UpdateFail case below.
                if(actions == null)
                {
                    Singleton<LogHelper>.Instance.Write("Gönderilen action bilgisine dair kayıt mevcut değil.", 9001, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    return oDeleteUserOuByGuidResultItem;
                }
                actions.ActionStatusScopeId = pStatusScopeId;
                actions.ModifiedAt = DateTime.UtcNow;
                actions.ModifiedBy = Guid.NewGuid();
                var result = await _actionsRepository.Update(actions);
                // Update signals failure by returning null; the returned entity is not otherwise
                // used.
                if (result == null)
                {
                    Singleton<LogHelper>.Instance.Write("Gönderilen action bilgisine dair kayıt güncellenemedi.", 9002, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                    oDeleteUserOuByGuidResultItem.Message = MessageConstants.UpdateFail;
                    return oDeleteUserOuByGuidResultItem;
                }
                oDeleteUserOuByGuidResultItem.Message = MessageConstants.UpdateSuccess;
                oDeleteUserOuByGuidResultItem.IsOk = true;
                return oDeleteUserOuByGuidResultItem;
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 9003, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return oDeleteUserOuByGuidResultItem;
            }
        }

        /// <summary>
        /// Creates one logoff action for each session of every requested computer; these rows carry
        /// SessionId and no ComputerId. For example, computers 1 and 2 with three and zero sessions
        /// give three rows, all from computer 1's sessions. An empty id list, or computers without
        /// sessions, still reach AddRange with an empty list and report LogoffSuccessful.
        /// </summary>
        public async Task<ResultItem> SendLogoffToComputerSessions(List<long> computerIdList)
        {
            try
            {
                // The inner loop reads t_Sessions straight from each returned computer, so that
                // collection must come back loaded from this call.
                var computerList = await _computersRepository.GetComputersSessions(computerIdList);
                List<t_Actions> t_ActionList = new List<t_Actions>();

                foreach (var computer in computerList)
                {
                    foreach(var session in computer.t_Sessions)
                    {
                        // When the current user's ObjectGuid is Guid.Empty it is replaced by
                        // ApplicationConstants.AdminCreatedBy, so CreatedBy never holds
                        // Guid.Empty.
                        t_ActionList.Add(new t_Actions() 
                        { 
                            ActionStatusScopeId = 6001, 
                            ActionTypeScopeId = 5001, 
                            SessionId = session.Id,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid
                        });
                    }
                }

                // All rows are written in one AddRange call after both loops, so nothing is stored
                // if building the list throws partway through.
                await _actionsRepository.AddRange(t_ActionList);

                return new ResultItem(true, null, MessageConstants.LogoffSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                // Any exception yields IsOk false with an empty message and HTTP 200, the same
                // shape as every other failure in this class.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8021, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Queues an action with ActionTypeScopeId 5002 for each requested, non-deleted computer,
        /// but only after the re-entered password verifies. A null or empty password returns HTTP
        /// 400 with code "-1". A missing domain returns DomainNotFound, and a wrong password or
        /// failed login returns UsernamePasswordIncorrect with HTTP 200.
        /// </summary>
        public async Task<ResultItem> SendRestartToComputer(ComputerRestartRequestDto pComputerRestartRequestDto)
        {
            try
            {
                // For non-root users this flag only records that the directory login succeeded
                // with the re-entered password.
                bool isAdmin = false;
                if (pComputerRestartRequestDto.CurrentUserPassword == null || pComputerRestartRequestDto.CurrentUserPassword.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.BadRequest, "-1");
                }
                // The account named root is verified through the settings service instead of
                // against a directory.
                if (SessionHelper.User.User.SamAccountName == "root")
                {
                    isAdmin = await _settingsService.IsSuperAdminControl(pComputerRestartRequestDto.CurrentUserPassword);
                }
                else
                {
                    // The domain must be non-deleted and match the session's DomainObjectGuid; if
                    // several match, the first one is used.
                    var domainList = await _domainsRepository.SetCacheDomain();
                    var domain = domainList.FirstOrDefault(a => a.IsDeleted == 0 && a.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (domain == null)
                    {
                        return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                    }
                    var oUserAdLoginDto = new UserADLoginDto
                    {
                        SamAccountName = SessionHelper.User.User.SamAccountName,
                        Password = pComputerRestartRequestDto.CurrentUserPassword,
                    };
                    // The domain entity is mapped to directory settings so the login runs against
                    // the caller's own domain with the re-entered password.
                    var oLoginResult = await Singleton<LoginHelper>.Instance.LoginUser(_mapper.Map<ActiveDirectorySettingsDto>(domain), oUserAdLoginDto);
                    if (oLoginResult.IsSuccess)
                    {
                        isAdmin = oLoginResult.IsSuccess;
                    }
                }
                if (isAdmin)
                {
                    // Ids that do not exist or belong to deleted computers are dropped without
                    // notice, so fewer rows than requested ids can be created.
                    var computers = await _computersRepository.GetList(p => pComputerRestartRequestDto.ComputerIdList.Contains(p.Id) && p.IsDeleted == 0);
                    List<t_Actions> t_ActionList = new List<t_Actions>();
                    foreach (var item in computers)
                    {
                        t_ActionList.Add(new t_Actions() 
                        { 
                            ActionStatusScopeId = 6001,
                            ActionTypeScopeId = 5002,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                            ComputerId = item.Id
                        });
                    }

                    // If no ids matched, an empty list is stored and RestartSuccessful is still
                    // returned.
                    await _actionsRepository.AddRange(t_ActionList);

                    return new ResultItem(true, null, MessageConstants.RestartSuccessful, HttpStatusCode.OK, "");
                }
                return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                // Exceptions from the password check, the domain lookup or storage all end here
                // under log code 8022.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8022, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Uses the same password check and computer filtering as SendRestartToComputer, but stores
        /// rows with ActionTypeScopeId 5003, reports ShutDownSuccessful, and logs exceptions under
        /// 8023.
        /// </summary>
        public async Task<ResultItem> SendShutDownToComputer(ComputerShutDownRequestDto pComputerShutDownRequestDto)
        {
            try
            {
                bool isAdmin = false;
                if (pComputerShutDownRequestDto.CurrentUserPassword == null || pComputerShutDownRequestDto.CurrentUserPassword.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.BadRequest, "-1");
                }
                if (SessionHelper.User.User.SamAccountName == "root")
                {
                    isAdmin = await _settingsService.IsSuperAdminControl(pComputerShutDownRequestDto.CurrentUserPassword);
                }
                else
                {
                    var domainList = await _domainsRepository.SetCacheDomain();
                    var domain = domainList.FirstOrDefault(a => a.IsDeleted == 0 && a.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (domain == null)
                    {
                        return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                    }
                    var oUserAdLoginDto = new UserADLoginDto
                    {
                        SamAccountName = SessionHelper.User.User.SamAccountName,
                        Password = pComputerShutDownRequestDto.CurrentUserPassword,
                    };
                    var oLoginResult = await Singleton<LoginHelper>.Instance.LoginUser(_mapper.Map<ActiveDirectorySettingsDto>(domain), oUserAdLoginDto);
                    if (oLoginResult.IsSuccess)
                    {
                        isAdmin = oLoginResult.IsSuccess;
                    }
                }
                if (isAdmin)
                {
                    var computers = await _computersRepository.GetList(p => pComputerShutDownRequestDto.ComputerIdList.Contains(p.Id) && p.IsDeleted == 0);
                    List<t_Actions> t_ActionList = new List<t_Actions>();
                    foreach (var item in computers)
                    {
                        t_ActionList.Add(new t_Actions()
                        {
                            ActionStatusScopeId = 6001,
                            ActionTypeScopeId = 5003,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                            ComputerId = item.Id
                        });
                    }
                    await _actionsRepository.AddRange(t_ActionList);
                    return new ResultItem(true, null, MessageConstants.ShutDownSuccessful, HttpStatusCode.OK, "");
                }
                return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8023, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Stores one action per id in ComputerIdList with ActionTypeScopeId 5004 and the message
        /// text. There is no password check and no computer lookup, so ids are used exactly as
        /// given, duplicates included, and an empty list still reports success.
        /// </summary>
        public async Task<ResultItem> SendMessageToComputerSessions(SendMessageToComputerDto sendMessageToComputer)
        {
            try
            {
                // Cuts the message to its first 800 characters and writes it back into the DTO;
                // for example, a 1,000-character text keeps characters 0 to 799. A null message
                // throws here and ends in the failed result from the catch block.
                sendMessageToComputer.Messsage = sendMessageToComputer.Messsage.Length > 800 ? sendMessageToComputer.Messsage.Substring(0, 800) : sendMessageToComputer.Messsage;
                List<t_Actions> t_ActionList = new List<t_Actions>();
                foreach (var computer in sendMessageToComputer.ComputerIdList)
                {

                    t_ActionList.Add(new t_Actions()
                    {
                        ActionStatusScopeId = 6001,
                        ActionTypeScopeId = 5004,
                        Message = sendMessageToComputer.Messsage,
                        IsDeleted = 0,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                        ComputerId = computer
                    });
                }
                await _actionsRepository.AddRange(t_ActionList);
                return new ResultItem(true, null, MessageConstants.SendMessageSuccessful, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8024, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Uses the same verification and non-deleted computer filtering as the restart and
        /// shutdown methods, storing ActionTypeScopeId 5005 and reporting
        /// RestartAgentServiceSuccessful; errors are logged under 8025.
        /// </summary>
        public async Task<ResultItem> SendRestartAgentToComputer(ComputerAgentRequestDto pComputerAgentRequestDto)
        {
            try
            {
                bool isAdmin = false;
                if (pComputerAgentRequestDto.CurrentUserPassword == null || pComputerAgentRequestDto.CurrentUserPassword.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.BadRequest, "-1");
                }
                if (SessionHelper.User.User.SamAccountName == "root")
                {
                    isAdmin = await _settingsService.IsSuperAdminControl(pComputerAgentRequestDto.CurrentUserPassword);
                }
                else
                {
                    var domainList = await _domainsRepository.SetCacheDomain();
                    var domain = domainList.FirstOrDefault(a => a.IsDeleted == 0 && a.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    if (domain == null)
                    {
                        return new ResultItem(false, null, MessageConstants.DomainNotFound, HttpStatusCode.OK, "");
                    }
                    var oUserAdLoginDto = new UserADLoginDto
                    {
                        SamAccountName = SessionHelper.User.User.SamAccountName,
                        Password = pComputerAgentRequestDto.CurrentUserPassword,
                    };
                    var oLoginResult = await Singleton<LoginHelper>.Instance.LoginUser(_mapper.Map<ActiveDirectorySettingsDto>(domain), oUserAdLoginDto);
                    if (oLoginResult.IsSuccess)
                    {
                        isAdmin = oLoginResult.IsSuccess;
                    }
                }
                if (isAdmin)
                {
                    var computers = await _computersRepository.GetList(p => pComputerAgentRequestDto.ComputerIdList.Contains(p.Id) && p.IsDeleted == 0);
                    List<t_Actions> t_ActionList = new List<t_Actions>();
                    foreach (var item in computers)
                    {
                        t_ActionList.Add(new t_Actions()
                        {
                            ActionStatusScopeId = 6001,
                            ActionTypeScopeId = 5005,
                            IsDeleted = 0,
                            CreatedAt = DateTime.UtcNow,
                            CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                            ComputerId = item.Id
                        });
                    }
                    await _actionsRepository.AddRange(t_ActionList);
                    return new ResultItem(true, null, MessageConstants.RestartAgentServiceSuccessful, HttpStatusCode.OK, "");
                }
                return new ResultItem(false, null, MessageConstants.UsernamePasswordIncorrect, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8025, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        /// <summary>
        /// Pings the stored IP address of one non-deleted computer and returns the output as
        /// console-style text lines in the result data. IsOk is true whenever the ping call
        /// completes, even if every reply failed.
        /// </summary>
        public async Task<ResultItem> SendPingToComputer(long computerId)
        {
            try
            {
                var computer = await _computersRepository.Get(p => p.Id == computerId && p.IsDeleted == 0);
                // A computer with no stored IP address is reported as ComputerNotFound, because
                // there is no target to ping.
                if (computer == null || computer.IpAddress.IsNullOrEmpty())
                {
                    return new ResultItem(false, null, MessageConstants.ComputerNotFound, HttpStatusCode.OK, "");
                }
                var replies = await Singleton<ComputerHelper>.Instance.PingToMachineAsync(computer.IpAddress, null);
                List<string> pingPlot = new List<string>();
                // The header is fixed text; the byte count in it is not read from the replies.
                pingPlot.Add("Pinging " + computer.IpAddress + " with 32 bytes of data:");
                // A null or empty reply list adds a single timeout line, so the returned list
                // always has at least two lines.
                if(replies != null && (replies?.Count > 0))
                {
                    foreach (PingReply reply in replies)
                    {
                        // Any non-success status is printed as "Request timed out.", not only
                        // actual timeouts.
                        if (reply.Status == IPStatus.Success)
                        {
                            // This line reads reply.Options.Ttl only for successful replies; Options is null
                            // where the ping runs without raw sockets (Linux).
                            pingPlot.Add($"Reply from {computer.IpAddress}: bytes=32 time={reply.RoundtripTime}ms TTL={reply.Options?.Ttl}");
                        }
                        else
                        {
                            pingPlot.Add("Request timed out.");
                        }
                    }
                }
                else
                {
                    pingPlot.Add("Request timed out.");
                }
                
                return new ResultItem(true, pingPlot, "", HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                // Exceptions, including any from the ping helper, return IsOk false with no lines,
                // and are logged under code 8027.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8027, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, "", HttpStatusCode.OK, "");
            }
        }

        #endregion

    }
}

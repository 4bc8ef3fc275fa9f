/*
 * Declares asynchronous commands on computers and their sessions, plus setting an action's status,
 * each answered with a ResultItem.
 */
using SessionLimit.Model.DTOs.Web.Actions;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces;

public interface IActionsService
{
    Task<ResultItem> ActionStatusSet(long pId, long pStatusScopeId);
    /// <summary>
    /// Logoff takes a list of computer ids and ping takes one id, while restart, shutdown, message
    /// and agent restart each take a request DTO.
    /// </summary>
    Task<ResultItem> SendLogoffToComputerSessions(List<long> computerIdList);
    Task<ResultItem> SendRestartToComputer(ComputerRestartRequestDto pComputerRestartRequestDto);
    Task<ResultItem> SendShutDownToComputer(ComputerShutDownRequestDto pComputerShutDownRequestDto);
    Task<ResultItem> SendMessageToComputerSessions(SendMessageToComputerDto sendMessageToComputer);
    Task<ResultItem> SendRestartAgentToComputer(ComputerAgentRequestDto pComputerAgentRequestDto);
    Task<ResultItem> SendPingToComputer(long computerId);
} 

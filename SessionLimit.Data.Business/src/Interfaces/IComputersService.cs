/*
 * Declares computer and agent operations: heartbeat intake in a plain and a cache form,
 * multi-session checks, dashboard totals and paging, soft deletion, open sessions, details and AD
 * sync.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;
using SessionLimit.Model.DTOs.Web.Dashboard;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IComputersService
    {
        Task<ResultItem> SendHeartBeat(HeartBeatRequestDto pHeartBeatRequestDto);
        /// <summary>
        /// Takes the same HeartBeatRequestDto and returns the same type as SendHeartBeat.
        /// </summary>
        Task<ResultItem> SendHeartBeatCache(HeartBeatRequestDto pHeartBeatRequestDto);
        /// <summary>
        /// Unlike its neighbours, returns a typed list of HBMultiSessionResponseDto and needs the
        /// computer's t_Domains row passed in.
        /// </summary>
        Task<List<HBMultiSessionResponseDto>> HBMultiSessionCheck(HeartBeatSessionCheckRequestDto pRequestDto, t_Domains pComputerDomains);
        Task<ResultItem> GetTotalAgentsInfo();
        /// <summary>
        /// Takes a PaginationItem that wraps AgentDashboardSearchDto filter criteria.
        /// </summary>
        Task<ResultItem> GetAgentDashboardPaginationData(
            PaginationItem<AgentDashboardSearchDto> pItem);

        Task<ResultItem> SoftDeleteAgents(List<long> computerIdList);
        Task<ResultItem> GetComputerOpenSessions(long computerId);
        Task<ResultItem> GetAgentDetail(long computerId);
        Task<ResultItem> ComputerAdSync();
    }
}

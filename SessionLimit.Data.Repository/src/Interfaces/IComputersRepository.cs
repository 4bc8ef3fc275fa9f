/*
 * Repository contract for t_Computers that adds two ResultItem queries, one of them paged through
 * an AgentDashboardSearchDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IComputersRepository : IRepository<t_Computers>
    {
        Task<ResultItem> GetTotalAgentsInfo();
        Task<ResultItem> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem);
        /// <summary>
        /// Takes a whole batch of ids in one call and returns DTOs, not t_Computers entities.
        /// </summary>
        Task<List<t_ComputersDto>> GetComputersSessions(List<long> computerIdList);
    }
}

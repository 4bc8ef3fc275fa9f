/*
 * Both operations are asynchronous and return a ResultItem; ComputerController's grid endpoint
 * calls the second one with an AgentDashboardSearchDto wrapped in a PaginationItem.
 */
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    /// <summary>
    /// Agent dashboard cards and grid.
    /// </summary>
    public interface IDashboardService
    {
        Task<ResultItem> GetAgentDashboardCardData();
        Task<ResultItem> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem);
    }
}

using System.Threading.Tasks;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Servicio para operaciones de dashboard
    /// </summary>
    public class DashboardService : IDashboardService
    {
        /// <summary>
        /// Every query in this service goes through this repository. The service adds no filtering,
        /// caching or mapping of its own.
        /// </summary>
        private readonly IComputersRepository _computersRepository;

        public DashboardService(IComputersRepository computersRepository)
        {
            _computersRepository = computersRepository;
        }

        #region Implementacion Publica

        /// <summary>
        /// Obtiene la data de cards
        /// </summary>
        /// <returns>Data de tipo ResultItem</returns>
        public async Task<ResultItem> GetAgentDashboardCardData()
        {
            // Totals for the dashboard cards come straight from the repository. The ResultItem is
            // returned as built there, and a failure inside the repository reaches the caller
            // unchanged.
            return await _computersRepository.GetTotalAgentsInfo();
        }

        /// <summary>
        /// Obtiene la data de la grilla para el dashboard
        /// </summary>
        /// <param name="pItem">DTO de paginación</param>
        /// <returns>Data de tipo ResultItem</returns>
        public async Task<ResultItem> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem)
        {
            // The paging and search criteria in pItem are passed through without validation. Page
            // bounds and empty search terms are handled by the repository.
            return await _computersRepository.GetAgentDashboardPaginationData(pItem);
        }

        #endregion
    }
}

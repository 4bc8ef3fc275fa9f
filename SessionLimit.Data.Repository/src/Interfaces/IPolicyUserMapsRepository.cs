/*
 * Repository contract for t_PolicyUserMaps that adds a count and a paged LimitationSearchDto
 * search, both returning ResultItem, along with three parameterless methods that each return a
 * List of t_PolicyUserMaps entities.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;
using System.Collections.Generic;
using System.Threading.Tasks;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IPolicyUserMapsRepository : IRepository<t_PolicyUserMaps>
    {
        Task<ResultItem> GetPolicyUserMapsCount();
        Task<ResultItem> GetPaginationData(PaginationItem<LimitationSearchDto> pItem, bool pagination);
        Task<List<t_PolicyUserMaps>> SetCachePolicyUserMaps();
        Task<List<t_PolicyUserMaps>> GetPolicyUserMapsForCache();
        Task<List<t_PolicyUserMaps>> GetCachePolicyUserMaps();
    }
}

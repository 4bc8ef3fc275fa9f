/*
 * Repository contract for t_Sessions that adds a parameterless totals query and a paged
 * SessionsSearchDto search, which also takes a user id and a nullable timezone.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.Items;
using System.Threading.Tasks;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface ISessionsRepository : IRepository<t_Sessions>
    {
        Task<ResultItem> GetTotalSessionsInfo();
        Task<ResultItem> GetPaginationData(PaginationItem<SessionsSearchDto> pItem, bool pagination, long pUserId, int? timezone);
    }
}

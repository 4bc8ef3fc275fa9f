using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using System.Threading.Tasks;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    /// <summary>
    /// User repository with paging, details and agent and protection counts.
    /// </summary>
    public interface IUsersRepository : IRepository<t_Users>
    {
        /// <summary>
        /// Both filters are nullable, so a null value can leave that filter out.
        /// </summary>
        Task<ResultItem> GetPaginationData(PaginationItem<UserSearchDto> pItem, bool? isDisabled, bool? isNotAgentUser);
        Task<ResultItem> GetUserDetails(long userId);
        Task<ResultItem> GetAgentUserCount();
        Task<ResultItem> ProtectedAndUnprotectedUserCount();
        /// <summary>
        /// Soft-deletes the user's object map to the AD object of the given policy map.
        /// </summary>
        Task SoftDeleteObjectMap(long userId, t_PolicyUserMaps pPolicyUserMap);
    }
}

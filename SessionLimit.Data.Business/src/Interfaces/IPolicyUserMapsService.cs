/*
 * Declares user-to-policy map operations: a user's t_PolicyUserMaps row, counts, per-policy maps,
 * upsert and delete, paged limitation searches, marking AD users or groups unprotected and a
 * user's status.
 */
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IPolicyUserMapsService
    {
        /// <summary>
        /// Returns the entity itself rather than a ResultItem.
        /// </summary>
        Task<t_PolicyUserMaps> UserPolicies(long pUserId);
        Task<ResultItem> GetPolicyUserMapsCount();
        Task<ResultItem> GetPolicyUserMaps(long policyId);
        Task<ResultItem> AddOrUpdatePolicyUserMaps(ComputerUserMapsDto computerUserMapsDto);
        Task<ResultItem> DeletePolicyUserMaps(long policyId);
        Task<ResultItem> GetPaginationData(PaginationItem<LimitationSearchDto> pItem, bool pagination);
        Task<ResultItem> AddUserAndGroupUnprotected(List<ADSearchResponseDto> pADSearchResponseDto);
        /// <summary>
        /// The status comes back as a bare long.
        /// </summary>
        Task<long> CurrentUserStatus(long pUserId);
    }
}

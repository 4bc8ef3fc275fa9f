/*
 * Declares asynchronous CRUD for session protection policies using SessionProtectionPolicyDto,
 * with deletion by a list of ids.
 */
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IPoliciesService
    {
        Task<ResultItem> GetSPPById(long id);
        Task<ResultItem> GetAllSPPolicy();
        Task<ResultItem> AddSessionProtectionPolicy(SessionProtectionPolicyDto policy);
        Task<ResultItem> UpdateSessionProtectionPolicy(SessionProtectionPolicyDto policy);
        Task<ResultItem> DeleteSessionProtectionPolicies(List<long> idList);
        /// <summary>
        /// Priority changes arrive together as a list of PolicyPriorityOrderDto items in a single
        /// call.
        /// </summary>
        Task<ResultItem> UpdatePolicyPriority(List<PolicyPriorityOrderDto> policyPriorityOrderList);
    }
}

/*
 * Declares asynchronous IP restriction operations for policies, each returning a ResultItem.
 */
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IIPPoliciesService
    {
        Task<ResultItem> GetPolicyIpRestriction(long policyId);
        Task<ResultItem> AddPolicyIpRestriction(List<IPAddressDto> iPAddressList);
        /// <summary>
        /// Both Add and AddOrUpdate take a list of IPAddressDto, and deletion comes in two forms:
        /// by id and by IP table id.
        /// </summary>
        Task<ResultItem> AddOrUpdatePolicyIpRestriction(List<IPAddressDto> iPAddressList);
        Task<ResultItem> DeletePolicyIpRestriction(long id);
        Task<ResultItem> DeleteIpRestrictionFromIPTable(long ipId);
    }
}

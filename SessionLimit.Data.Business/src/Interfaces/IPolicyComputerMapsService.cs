/*
 * Declares reading, upserting and deleting the computer maps of one policy, keyed by policy id
 * except for the upsert, which takes a ComputerUserMapsDto.
 */
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces;

public interface IPolicyComputerMapsService
{
    Task<ResultItem> GetPolicyComputerMaps(long policyId);
    Task<ResultItem> AddOrUpdatePolicyComputerMaps(ComputerUserMapsDto computerUserMapsDto);
    Task<ResultItem> DeletePolicyComputerMaps(long policyId);
}

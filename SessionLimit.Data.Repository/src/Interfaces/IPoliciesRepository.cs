/*
 * Repository contract for t_Policies that adds a batch update taking SessionProtectionPolicyDto
 * objects rather than entities and reporting the outcome as a bool, plus a nullable priority
 * lookup.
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
    public interface IPoliciesRepository : IRepository<t_Policies>
    {
        Task<bool> UpdatePolicyList(List<SessionProtectionPolicyDto> policyList);
        Task<int?> GetMaxPolicyPriority();
    }
}

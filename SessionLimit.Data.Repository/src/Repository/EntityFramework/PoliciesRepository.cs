/*
 * Stores t_Policies rows through the generic Entity Framework base and adds two policy operations.
 * UpdatePolicyList copies editable fields from each DTO onto the stored row with the same Id, then
 * saves every row in one transaction, so one bad entry stops the whole batch. GetMaxPolicyPriority
 * reports the highest PriorityOrder among rows whose IsDeleted is 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class PoliciesRepository : EntityFrameworkRepositoryBase<t_Policies, SessionLimit20Arge>, IPoliciesRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        public PoliciesRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }

        public async Task<bool> UpdatePolicyList(List<SessionProtectionPolicyDto> policyList)
        {
            // The transaction wraps the whole loop and the single save, so rows are committed
            // together or rolled back together.
            IDbContextTransaction trans = sessionLimit20.Database.BeginTransaction();

            try
            {
                foreach (SessionProtectionPolicyDto policy in policyList)
                {
                    // An Id with no stored row yields null, so the assignment below throws and the
                    // catch rolls back and returns false.
                    t_Policies t_Policies = sessionLimit20.t_Policies.Where(p => p.Id == policy.Id).FirstOrDefault();

                    t_Policies.Name = policy.Name;
                    t_Policies.Description = policy.Description;
                    t_Policies.RemoteLimit = policy.RemoteLimit;
                    t_Policies.RemoteLimitEnabled = policy.RemoteLimitEnabled;
                    t_Policies.InteractiveLimit = policy.InteractiveLimit;
                    t_Policies.InteractiveLimitEnabled = policy.InteractiveLimitEnabled;
                    t_Policies.ModifiedAt = DateTime.Now;
                    // When the session user's ObjectGuid is Guid.Empty,
                    // ApplicationConstants.AdminCreatedBy is recorded as the modifier instead.
                    t_Policies.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                    // Returning false here skips both the save and the commit for the whole list.
                    if (sessionLimit20.t_Policies.Update(t_Policies) == null)
                        return false;
                }

                // One save covers every policy in the list, and the commit only follows if it
                // succeeds.
                await sessionLimit20.SaveChangesAsync();
                trans.Commit();
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the field copy, the save or the commit lands
                // here, and the caller sees only false.
                trans.Rollback();

                Singleton<LogHelper>.Instance.Write(ex.ToString(), 10081, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return await Task.FromResult(false);
            }
        }

        public async Task<int?> GetMaxPolicyPriority()
        {
            // Rows with IsDeleted other than 0 are ignored, so with live priorities 2 and 5 plus a
            // deleted 9, the result is 5.
            var maxPriority = await sessionLimit20.t_Policies
                .Where(p => p.IsDeleted == 0)
                .MaxAsync(p => p.PriorityOrder);

            // A null maximum becomes 0.
            return maxPriority == null ? 0 : maxPriority;
        }
    }
}

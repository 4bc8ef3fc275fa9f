/*
 * Gives the rest of the code access to t_IPPolicies rows through the generic Entity Framework
 * repository base over the SessionLimit20Arge context, which the constructor passes on and also
 * keeps.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class IPPoliciesRepository : EntityFrameworkRepositoryBase<t_IPPolicies, SessionLimit20Arge>, IIPPoliciesRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// The context handed to the base and the one kept in the field are the same instance.
        /// </summary>
        public IPPoliciesRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }
    }
}

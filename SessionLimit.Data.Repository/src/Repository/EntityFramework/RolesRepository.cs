/*
 * Serves t_Roles records through IRolesRepository by specializing the generic Entity Framework
 * repository base with that entity type and the SessionLimit20Arge context.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class RolesRepository : EntityFrameworkRepositoryBase<t_Roles, SessionLimit20Arge>, IRolesRepository
    { 
       
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// Both the base class and this field hold the same injected context instance.
        /// </summary>
        public RolesRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            this.sessionLimit20 = dbContext;
        }
    }
}

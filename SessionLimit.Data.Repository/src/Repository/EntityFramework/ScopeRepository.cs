/*
 * Serves t_Scopes records through IScopesRepository by specializing the generic Entity Framework
 * repository base with that entity type and the SessionLimit20Arge context.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;
namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class ScopeRepository : EntityFrameworkRepositoryBase<t_Scopes, SessionLimit20Arge>, IScopesRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// Both the base class and this field keep the same injected context instance.
        /// </summary>
        public ScopeRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            this.sessionLimit20 = dbContext;
        }
    }
}

/*
 * Exposes t_RoleMaps records through IRoleMapsRepository by specializing the generic Entity
 * Framework repository base with that entity and the SessionLimit20Arge context.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;
namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class RoleMapsRepository : EntityFrameworkRepositoryBase<t_RoleMaps, SessionLimit20Arge>, IRoleMapsRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// One context instance goes to both the base class and this field, so they share it.
        /// </summary>
        public RoleMapsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            this.sessionLimit20 = dbContext;
        }
    }
}

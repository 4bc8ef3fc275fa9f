/*
 * Binds the generic Entity Framework repository base to t_Settings rows in the SessionLimit20Arge
 * context and exposes it as ISettingsRepository; the class declares no query methods of its own,
 * so any it has are inherited.
 */
using System.Linq.Expressions;

using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Model.Models;
using SessionLimit.Data.Repository.Interfaces;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class SettingsRepository : EntityFrameworkRepositoryBase<t_Settings, SessionLimit20Arge>, ISettingsRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;
        public SettingsRepository(SessionLimit20Arge dbContext)
            : base(dbContext)
        {
            // Keeps the same context instance that the base receives.
            sessionLimit20 = dbContext;
        }
    }
}

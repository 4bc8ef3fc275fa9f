using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    /// <summary>
    /// Repository for t_ReleaseNotes rows; generic data access comes from EntityFrameworkRepositoryBase
    /// over SessionLimit20Arge.
    /// </summary>
    public class ReleaseNotesRepository : EntityFrameworkRepositoryBase<t_ReleaseNotes, SessionLimit20Arge>, IReleaseNotesRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// Keeps the same context instance passed to the base constructor in its own field.
        /// </summary>
        public ReleaseNotesRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }
    }
}

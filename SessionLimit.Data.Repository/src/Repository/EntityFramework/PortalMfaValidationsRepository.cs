/*
 * Implements IPortalMfaValidationsRepository by inheriting the Entity Framework base, so one
 * SessionLimit20Arge context supplied through the constructor backs every operation.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    /// <summary>
    /// Repository for t_PortalMfaValidations rows; generic data access comes from EntityFrameworkRepositoryBase
    /// over SessionLimit20Arge.
    /// </summary>
    public class PortalMfaValidationsRepository : EntityFrameworkRepositoryBase<t_PortalMfaValidations, SessionLimit20Arge>, IPortalMfaValidationsRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;

        /// <summary>
        /// The context is not created here; the same reference goes to the base constructor and
        /// into sessionLimit20.
        /// </summary>
        public PortalMfaValidationsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }
    }
}

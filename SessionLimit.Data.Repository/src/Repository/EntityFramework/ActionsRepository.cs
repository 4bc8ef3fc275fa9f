/*
 * Repository for t_Actions rows on the SessionLimit20Arge context; it has no members of its own
 * beyond the constructor.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{


    public class ActionsRepository : EntityFrameworkRepositoryBase<t_Actions, SessionLimit20Arge>, IActionsRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;




        public ActionsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            // Same context instance that the base class was given.
            sessionLimit20 = dbContext;
        }

    }
}

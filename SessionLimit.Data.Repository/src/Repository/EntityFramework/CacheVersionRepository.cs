/*
 * Repository for t_CacheVersion rows over the SessionLimit20Arge context; apart from the
 * constructor, everything is inherited from the generic base class.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{


    public class CacheVersionRepository : EntityFrameworkRepositoryBase<t_CacheVersion, SessionLimit20Arge>, ICacheVersionRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;




        public CacheVersionRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            // Keeps a reference to the context shared with the base class.
            sessionLimit20 = dbContext;
        }

    }
}

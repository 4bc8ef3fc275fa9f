/*
 * Repository for t_ADObjectMaps rows on the SessionLimit20Arge context; it defines nothing beyond
 * its constructor, so any data access comes from the generic base class.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{


    public class ADObjectMapsRepository : EntityFrameworkRepositoryBase<t_ADObjectMaps, SessionLimit20Arge>, IADObjectMapsRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;




        public ADObjectMapsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            // Keeps the same context instance that the base class was given.
            sessionLimit20 = dbContext;
        }

    }
}

/*
 * Repository for t_ActivityDeniedLogs rows; it defines no queries of its own and relies on the
 * generic base class for access to the context.
 */
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{


    public class ActivityDeniedLogsRepository : EntityFrameworkRepositoryBase<t_ActivityDeniedLogs, SessionLimit20Arge>, IActivityDeniedLogsRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;




        public ActivityDeniedLogsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            // Holds the context that is also passed to the base class.
            sessionLimit20 = dbContext;
        }

    }
}

/*
 * Repository for t_EventFailures rows over the SessionLimit20Arge context. All data access comes
 * from EntityFrameworkRepositoryBase; the constructor passes the context to the base and keeps its
 * own reference.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class EventFaluresRepository : EntityFrameworkRepositoryBase<t_EventFailures, SessionLimit20Arge>, IEventFaluresRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;


        public EventFaluresRepository(SessionLimit20Arge dbContext)
        : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }
    }
}

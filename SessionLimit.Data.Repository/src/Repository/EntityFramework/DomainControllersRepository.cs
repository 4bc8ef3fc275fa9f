/*
 * Repository for t_DomainControllers rows over the SessionLimit20Arge context. It adds nothing to
 * EntityFrameworkRepositoryBase: the constructor hands the context to the base and also keeps its
 * own reference.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class DomainControllersRepository : EntityFrameworkRepositoryBase<t_DomainControllers, SessionLimit20Arge>, IDomainControllersRepository
    {
        private readonly SessionLimit20Arge sessionLimit20;


        public DomainControllersRepository(SessionLimit20Arge dbContext)
        : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }
    }
}

/*
 * Repository contract for t_DomainControllers rows, adding nothing beyond IRepository.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IDomainControllersRepository : IRepository<t_DomainControllers>
    {
    }
}

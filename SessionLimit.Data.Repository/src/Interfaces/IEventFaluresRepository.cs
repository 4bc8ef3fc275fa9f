/*
 * Repository contract for t_EventFailures rows, adding nothing beyond IRepository.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IEventFaluresRepository : IRepository<t_EventFailures>
    {
    }
}

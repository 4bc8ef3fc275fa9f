using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public partial class EventsRepository : EntityFrameworkRepositoryBase<t_Events, SessionLimit20Arge>, IEventsRepository
    {
    }
}

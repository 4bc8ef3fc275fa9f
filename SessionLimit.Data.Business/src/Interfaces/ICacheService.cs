/*
 * Declares heartbeat caching for computers and users, with synchronous Set methods that take cache
 * DTOs and asynchronous Sync methods, all returning bool.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Cache;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ICacheService
    {
        bool SetComputerHeartBeat(ComputerCacheDto computerCacheDto);
        Task<bool> SyncComputerHeartBeat();
        bool SetUserHeartBeat(UserCacheDto computerCacheDto);
        Task<bool> SyncUserHeartBeat();
    }
}

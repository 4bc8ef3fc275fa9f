using SessionLimit.Model.Enums;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ICacheVersionService
    {
        /// <summary>
        /// Checks the cache version for one cache type.
        /// </summary>
        Task CheckCacheVersionAsync(CacheTypeEnum cacheType);
    }
}

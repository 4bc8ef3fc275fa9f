/*
 * Keeps cached lists in step with a version number stored per cache type in the database.
 * CheckCacheVersionAsync maps the cache type to a version key and a reload method, reads the
 * non-deleted version row, and compares it with the version number held in the cache. When the row
 * is missing, or the cached number is absent or lower, it runs the reload method and writes the
 * version key only if that method returns true. Each reload method replaces one cache entry from
 * its repository, logs, and returns true. Any exception makes it return false, which leaves the
 * version key unchanged so the next check tries again.
 */
using System.Reflection;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Helpers;

namespace SessionLimit.Data.Business.Services
{
    public class CacheVersionService : ICacheVersionService
    {
        private readonly ICacheVersionRepository _cacheVersionRepository;
        private readonly IDomainsRepository _domainsRepository;
        private readonly ISettingsRepository _settingsRepository;
        private readonly IMfaMapsRepository _mfaMapsRepository;
        private readonly IPolicyUserMapsRepository _policyUserMapsRepository;

        public CacheVersionService(ICacheVersionRepository cacheVersionRepository,
            IDomainsRepository domainsRepository,
            ISettingsRepository settingsRepository,
            IMfaMapsRepository mfaMapsRepository,
            IPolicyUserMapsRepository policyUserMapsRepository)
        {
            _cacheVersionRepository = cacheVersionRepository;
            _domainsRepository = domainsRepository;
            _settingsRepository = settingsRepository;
            _mfaMapsRepository = mfaMapsRepository;
            _policyUserMapsRepository = policyUserMapsRepository;
        }

        /// <summary> Cache Versiyon degerini kontrol edilir. Yoksa veritabanindan getirilir ve cachede tutulur. Degisiklik varsa guncellenir  </summary>
        /// <param name="cacheType">CacheTypeEnum</param>
        public async Task CheckCacheVersionAsync(CacheTypeEnum cacheType)
        {
            var cacheKey = string.Empty;
            Func<Task<bool>>? getCacheDataMethod = null;
            // Picks the version key and the reload delegate together, so the version key and the
            // data it guards always refer to the same cache type.
            switch (cacheType)
            {
                case CacheTypeEnum.Domains:
                    cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_DomainsCatchVersion";
                    getCacheDataMethod = GetDomainListAndSetCache;
                    break;
                case CacheTypeEnum.Settings:
                    cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_SettingsCatchVersion";
                    getCacheDataMethod = GetSettingsListAndSetCache;
                    break;
                case CacheTypeEnum.PolicyUserMaps:
                    cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_PolicyUserMapsCatchVersion";
                    getCacheDataMethod = GetPolicyUserMapsAndSetCache;
                    break;
                case CacheTypeEnum.MFAPolicyUserMaps:
                    cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_MFAPolicyUserMapsCatchVersion";
                    getCacheDataMethod = GetMFAPolicyUserMapsAndSetCache;
                    break;
                case CacheTypeEnum.License:
                    cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_LicenseCatchVersion";
                    getCacheDataMethod = DeleteLicenseCache;
                    break;
            }

            // The enum value is cast to long to match CacheTypeScopeId, and rows flagged with
            // IsDeleted are ignored.
            var cacheVersion = await _cacheVersionRepository.Get(p => p.CacheTypeScopeId == (long)cacheType && p.IsDeleted == 0);
            // No version row yet: the data is reloaded first, and version 1 is inserted only when
            // the reload succeeds.
            if (cacheVersion == null)
            {
                // cache version veritabanından okunamazsa cachi reset atıyoruz.
                if (await getCacheDataMethod.Invoke())
                {
                    cacheVersion = await _cacheVersionRepository.Add(new t_CacheVersion { CacheTypeScopeId = (long)cacheType, CacheVersion = 1, IsDeleted = 0, CreatedAt = DateTime.Now, CreatedBy = ApplicationConstants.AdminCreatedBy });
                    // If Add returns null, the version key is not written, so the next call finds
                    // no row and reloads again.
                    if (cacheVersion != null)
                    {
                        CacheHelper.Remove(cacheKey);
                        // The CachedItem is never assigned, so only its construction is used, with
                        // the key, the version and a 15-minute duration.
                        new CachedItem<int?>(cacheKey, cacheVersion?.CacheVersion, CacheDurationEnum.Minute15);
                    }
                }
            }
            else
            {
                // The cached version may be absent because its 15-minute entry has expired, or
                // because no earlier check has stored it.
                var cacheValue = CacheHelper.Get<int?>(cacheKey);
                // Reloads when the cached number is behind the database. For example, cached 3
                // against stored 5 reloads and caches 5. Cached 5 against stored 5 does nothing,
                // and so does a cached 6, since only a lower value triggers a reload.
                if (!cacheValue.HasValue || (cacheValue.Value < cacheVersion.CacheVersion))
                {
                    // cache versiyon degerleri uygun degilse cachi yenileyecegiz.
                    if (await getCacheDataMethod.Invoke())
                    {
                        CacheHelper.Remove(cacheKey);
                        // Stores the database version read before the reload, so a version bumped
                        // during the reload is picked up on a later check.
                        new CachedItem<int?>(cacheKey, cacheVersion?.CacheVersion, CacheDurationEnum.Minute15);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the domain list through the repository's cache-specific query and replaces the
        /// domains entry.
        /// </summary>
        private async Task<bool> GetDomainListAndSetCache()
        {
            try
            {
                var cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_Domains";
                var list = await _domainsRepository.GetDomainListForCache();
                // A null list leaves the previous entry in place, yet the method still logs and
                // returns true, so the version key is still advanced.
                if (list != null)
                {
                    CacheHelper.Remove(cacheKey);
                    new CachedItem<List<t_Domains>?>(cacheKey, list, CacheDurationEnum.Minute15);
                }
                LogHelper.Instance.Write("The domain list is cached.", 8160, false, null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        private async Task<bool> GetSettingsListAndSetCache()
        {
            try
            {

                var cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_Settings";
                // Takes every settings row not flagged as deleted, with no include paths.
                var list = await _settingsRepository.GetList(p => p.IsDeleted == 0, null);
                if (list != null)
                {
                    CacheHelper.Remove(cacheKey);
                    new CachedItem<List<t_Settings>?>(cacheKey, list, CacheDurationEnum.Minute15);
                }
                LogHelper.Instance.Write("The setting list is cached.", 8160, false, null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        private async Task<bool> GetMFAPolicyUserMapsAndSetCache()
        {
            try
            {
                var cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_MFAPolicyUserMaps";
                // Include paths passed to the repository so that each map carries its Mfa with its
                // SmsProvider, its User's ADObjectMaps with their ADObject, and its ADObject's
                // ADObjectMaps.
                var includes = new string[] { "Mfa.SmsProvider", "User.ADObjectMaps.ADObject", "ADObject.ADObjectMaps" };
                // Drops maps that are themselves deleted and also maps whose Mfa record is
                // deleted.
                var list = await _mfaMapsRepository.GetList(p => p.IsDeleted == 0 && p.Mfa.IsDeleted == 0, includes);
                if (list != null)
                {
                    CacheHelper.Remove(cacheKey);
                    new CachedItem<List<t_MfaMaps>?>(cacheKey, list, CacheDurationEnum.Minute15);
                }
                LogHelper.Instance.Write("MFA policy user map list is cached.", 8160, false, null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary> Policy User Map list cache </summary>
        private async Task<bool> GetPolicyUserMapsAndSetCache()
        {
            try
            {
                var cacheKey = $"{ApplicationStatics.ProcudctGUIDStr}_PolicyUserMaps";
                // Uses the repository's cache-specific query instead of a generic filter, and
                // caches the result under the PolicyUserMaps key.
                var list = await _policyUserMapsRepository.GetPolicyUserMapsForCache();
                if (list != null)
                {
                    CacheHelper.Remove(cacheKey);
                    new CachedItem<List<t_PolicyUserMaps>?>(cacheKey, list, CacheDurationEnum.Minute15);
                }
                LogHelper.Instance.Write("Policy user map list is cached.", 8160, false, null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// For the License type, refreshing means clearing both the offline and the online license
        /// entries rather than loading a list.
        /// </summary>
        private async Task<bool> DeleteLicenseCache()
        {
            try
            {
                CacheHelper.Remove(ApplicationStatics.ProcudctGUIDStr + "_OfflineLicense");
                CacheHelper.Remove(ApplicationStatics.ProcudctGUIDStr + "_OnlineLicense");
                LogHelper.Instance.Write("Policy user map list is cached.", 8160, false, null,
                    MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // Returns true unless a Remove call throws, so the license version key is updated
                // after every clearing that completes.
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

/*
 * Looks up domains and returns them as t_DomainsDto results, and prepares the domain list for
 * caching. GetByFQDN searches the list from SetCacheDomain, which reads the cache entry keyed by
 * product GUID and falls back to the database. GetByObjectGuid queries the table directly. The
 * lookups turn a miss into a false result with OK status, and an exception into a BadRequest
 * result.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class DomainsRepository : EntityFrameworkRepositoryBase<t_Domains, SessionLimit20Arge>, IDomainsRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;
        private readonly IMapper _mapper;

        public DomainsRepository(SessionLimit20Arge dbContext, IMapper mapper)
        : base(dbContext)
        {
            sessionLimit20 = dbContext;
            _mapper = mapper;
        }

        public async Task<ResultItem> GetByFQDN(string fqdn)
        {
            try
            {
                // Both sides are upper-cased so the match ignores case. IsDeleted is checked again
                // because the list may come from the cache rather than the filtered query. A null
                // fqdn, or a row with a null FQDN, throws and ends in the catch below.
                var dbData = (await SetCacheDomain()).FirstOrDefault(x => x.FQDN.ToUpper().Equals(fqdn.ToUpper()) && x.IsDeleted == 0);

                if (dbData != null)
                {
                    var dtoData = _mapper.Map<t_DomainsDto>(dbData);

                    return await Task.FromResult(new ResultItem(true, dtoData, "", HttpStatusCode.OK, ""));
                }

                // A miss still has OK status and an empty code, which separates it from the
                // BadRequest and -1 of an exception.
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                // Any failure, including mapping, is logged and becomes a BadRequest result with a
                // general message, so callers never see an exception.
                LogHelper.Instance.Write(ex.ToString(), 9999, true, null, System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.BadRequest, "-1"));
            }
        }


        public async Task<ResultItem> GetByObjectGuid(Guid pObjectGuid)
        {
            try
            {
                // This reads the table directly, bypassing the cache, and does not filter on
                // IsDeleted, so a deleted domain with this GUID is still returned.
                var dbData = sessionLimit20.t_Domains.FirstOrDefault(x => x.ObjectGUID == pObjectGuid);
                if (dbData != null)
                {
                    var dtoData = _mapper.Map<t_DomainsDto>(dbData);

                    return await Task.FromResult(new ResultItem(true, dtoData, "", HttpStatusCode.OK, ""));
                }

                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 9999, true, null, System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.Name);
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.BadRequest, "-1"));
            }
        }


        public async Task<List<t_Domains>> SetCacheDomain()
        {
            List<t_Domains> domainList = new List<t_Domains>();
            try
            {
                var DomainsListForCache = CacheHelper.Get<List<t_Domains>>(ApplicationStatics.ProcudctGUIDStr + "_Domains");

                // A cached empty list counts as a miss, like a missing entry. The method only
                // reads the cache; a list loaded from the database is not stored back.
                if (DomainsListForCache == null || (DomainsListForCache != null && DomainsListForCache.Count == 0))
                {
                    domainList = await sessionLimit20.t_Domains.Where(a => a.IsDeleted == 0).ToListAsync();
                }
                else
                {
                    domainList = DomainsListForCache;
                }

                return await Task.FromResult(domainList);
            }
            catch (Exception)
            {
                // On any failure the list as initialised is returned, so a failed read yields an
                // empty list instead of an exception.
                return await Task.FromResult(domainList);
            }
        }

        /// <summary>
        /// There is no exception handling here, so database or save errors reach the caller.
        /// </summary>
        public async Task<List<t_Domains>> GetDomainListForCache()
        {
            var dbSource = await sessionLimit20.t_Domains.Where(a => a.IsDeleted == 0).ToListAsync();

            bool saveCheck = false;

            // Defaults are written only when some row needs one. For example, with three rows
            // where one has a null attribute, that row becomes "mobile", and all three are then
            // updated and saved synchronously.
            if (dbSource.Any(a => a.MobileAttribute == null || a.MobileAttribute == string.Empty))
            {
                saveCheck = true;
                foreach (var item in dbSource)
                {
                    item.MobileAttribute = (item.MobileAttribute == null || item.MobileAttribute == string.Empty) ? "mobile" : item.MobileAttribute;
                }
            }

            if (saveCheck && dbSource != null)
            {
                sessionLimit20.t_Domains.UpdateRange(dbSource);
                sessionLimit20.SaveChanges();
            }

            return dbSource;
        }
    }
}

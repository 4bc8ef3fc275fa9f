/*
 * Repository contract for t_Domains that adds lookups by FQDN string or object Guid, each wrapped
 * in a ResultItem, and two methods that return t_Domains lists as plain entities.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IDomainsRepository : IRepository<t_Domains>
    {
        Task<ResultItem> GetByFQDN(string fqdn);
        Task<ResultItem> GetByObjectGuid(Guid pObjectGuid);
        Task<List<t_Domains>> SetCacheDomain();
        Task<List<t_Domains>> GetDomainListForCache();
    }
}

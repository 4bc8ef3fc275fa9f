/*
 * Repository contract over t_ReportLookup that adds report storage from a t_ReportDto, file lookup
 * by Guid, and parameterless search-item builders returning ResultItem. Of these builders, only
 * the access-denied one takes an argument.
 */
using System;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Items;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IReportReportsitory : IRepository<t_ReportLookup>
    {
        Task<ResultItem> AddReport(t_ReportDto report);
        Task<ResultItem> GetReportFileByGuid(Guid guid);

        /// <summary>
        /// Creates a report access denied search item.
        /// </summary>
        /// <param name="pAccessDeniedScopeId">The parameter access denied scope identifier.</param>
        /// <returns>search dto item</returns>
        Task<ResultItem> GetAccessDeniedSearchItem(long pAccessDeniedScopeId);

        Task<ResultItem> GetUserReportsSearchItem();
        Task<ResultItem> GetLoginFailureSearchItem();
        Task<ResultItem> GetPolicyChangeItem();
        Task<ResultItem> GetSessionInformationUserSearchItem();
        Task<ResultItem> GetSessionInformationComputerSearchItem();
        Task<ResultItem> GetMultiLogonPredictionSearchItem();
        /// <summary>
        /// Returns a bare Task, so callers can await completion but get no result value.
        /// </summary>
        Task Decode();
        /// <summary>
        /// Reports its outcome only as a bool, without the ResultItem wrapper that most methods
        /// here use.
        /// </summary>
        Task<bool> UserReportSchedule();
    }
}

/*
 * Builds the report data for the session-limit screens on an Entity Framework Core context: it
 * stores uploaded report definitions, reads their files back, and gathers filter option lists for
 * the report searches. AddReport writes a lookup row and a file row that share one ReportGuid, and
 * GetReportFileByGuid later finds the file by that same guid. Each search method builds one query
 * and then projects it several times, and each projection runs as its own database query. Each
 * projection is grouped on its Id and DisplayName so that every option appears once.
 * UserReportSchedule refreshes the summary table that GetUserReportsSearchItem reads. The search
 * and add methods catch all exceptions, log them, and return a failed ResultItem instead of
 * throwing.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Report.Base;
using SessionLimit.Model.DTOs.Web.Report.Response;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Constants;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Transactions;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    /// <summary>
    /// Repository for t_ReportLookup that also reaches the other report, log, session and directory
    /// tables of the same context through the typed field below.
    /// </summary>
    public class ReportRepository
        : EntityFrameworkRepositoryBase<t_ReportLookup, SessionLimit20Arge>, IReportReportsitory
    {
        /// <summary>
        /// The same context instance that is passed to the base class, kept here with its concrete
        /// type so that all of its table sets can be used; the class never disposes it.
        /// </summary>
        private readonly SessionLimit20Arge sessionLimit20;
        public ReportRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }

        /// <summary>
        /// Saves a report in two parts: a lookup row with its name, order and scope, and a file row
        /// with the raw bytes. Both parts carry report.ReportGuid, and GetReportFileByGuid finds
        /// the bytes by that link. OrderNum, ScopeId and ReportGuid must be set, because calling
        /// .Value on an empty nullable throws, and that throw ends in the failure result.
        /// </summary>
        public async Task<ResultItem> AddReport(t_ReportDto report)
        {
            // Async flow is enabled so the ambient transaction stays with the code after each
            // await; without it, SaveChangesAsync could resume outside the scope.
            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            try
            {
                // CreatedBy walks SessionHelper.User.User; a null anywhere in that chain throws,
                // nothing is written, and the caller gets the failure result.
                var reporturl = new t_ReportLookup
                {
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = SessionHelper.User.User.ObjectGuid,
                    OrderNum = report.OrderNum.Value,
                    ReportName = report.ReportName,

                    ScopeId = report.ScopeId.Value,
                    ReportGuid = report.ReportGuid.Value
                };

                // AddAsync only starts tracking the entity; no row reaches the database until
                // SaveChangesAsync runs.
                await sessionLimit20.t_ReportLookup.AddAsync(reporturl).ConfigureAwait(false);

                // CreatedAt is read from the clock again here, so the two rows can differ by a few
                // ticks.
                var reportFile = new t_ReportFiles
                {
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = SessionHelper.User.User.ObjectGuid,
                    ReportGuid = report.ReportGuid.Value,
                    ReportByte = report.ReportByte

                };
                await sessionLimit20.t_ReportFiles.AddAsync(reportFile).ConfigureAwait(false);

                // One save sends both inserts, so a report is never stored with only its lookup
                // row or only its file.
                await sessionLimit20.SaveChangesAsync();
                // Complete only marks the scope as successful; the commit takes place when the
                // using declaration disposes tran as the method returns.
                tran.Complete();

                return new ResultItem(true, null, "", System.Net.HttpStatusCode.OK, "");

            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                // A scope that is disposed without Complete rolls back, so neither row is kept
                // when either insert or the save fails.
                tran.Dispose();
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred,
                    HttpStatusCode.InternalServerError, "-1");
            }

        }

        /// <summary>
        /// A guid with no matching file still returns success, with null as the data; callers must
        /// check the payload, not just the success flag.
        /// </summary>
        public async Task<ResultItem> GetReportFileByGuid(Guid guid)
        {
            try
            {

                // The query runs synchronously and has no ordering, so if several files share the
                // guid, which one comes back depends on the database.
                var file = sessionLimit20.t_ReportFiles.Where(a => a.ReportGuid == guid).FirstOrDefault();


                // Nothing was awaited, so the finished result is wrapped in a completed task to
                // fit the async signature.
                return await Task.FromResult(new ResultItem(
                    true,
                    file,
                    "",
                    System.Net.HttpStatusCode.OK,
                    ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred,
                    HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Collects the filter choices for the login failure report: the failure reasons, the
        /// domains and the user names that appear in live failure log rows.
        /// </summary>
        public async Task<ResultItem> GetLoginFailureSearchItem()
        {
            try
            {
                // The inner join drops any failure whose reason id has no live row in t_Scopes.
                // The reason's display text comes from the scope's Description.
                var report = from loginFailure in sessionLimit20.t_LoginFailureLog
                             join scope in sessionLimit20.t_Scopes on loginFailure.FailureReasonId equals scope.Id
                             where loginFailure.IsDeleted == 0 && scope.IsDeleted == 0
                             select new LoginFailureSummarySearchDto
                             {
                                 DomainNetbios = loginFailure.DomainNetBIOS,
                                 FailureReasonId = loginFailure.FailureReasonId,
                                 FailureReasonScopeName = scope.Description,
                                 UserSamAccountName = loginFailure.Username
                             };

                var response = new LoginFailureSearchResponseDto();

                // GroupBy on the pair followed by the first item of each group works as a
                // distinct. For example, failures with reasons 3, 3 and 5 give two FailureType
                // entries. A null name or domain forms an entry of its own.
                response.FailureType = report.Select(a => new ReportResponseDto { Id = a.FailureReasonId, DisplayName = a.FailureReasonScopeName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserDomainList = report.Select(a => new ReportNonIdResponseDto { Id = a.DomainNetbios, DisplayName = a.DomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserList = report.Select(a => new ReportNonIdResponseDto { Id = a.UserSamAccountName, DisplayName = a.UserSamAccountName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }
        /// <summary>
        /// Collects the domains, policy names and user names found in live policy change rows. No
        /// other table is joined, so every live row adds its values.
        /// </summary>
        public async Task<ResultItem> GetPolicyChangeItem()
        {
            try
            {
                var report = from pcl in sessionLimit20.t_PolicyChangeLog
                             where pcl.IsDeleted == 0
                             select new PolicyChangeSummarySearchDto
                             {
                                 DomainNetbios = pcl.DomainNetBIOS,
                                 PolicyName = pcl.PolicyName,
                                 Username = pcl.Username
                             };
                var response = new PolicyChangeSearchResponseDto();
                // Id and DisplayName carry the same text, so an entry is unique by its domain
                // string alone.
                response.UserDomainList = report.Select(a => new ReportNonIdResponseDto { Id = a.DomainNetbios, DisplayName = a.DomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.PolicyList = report.Select(a => new ReportNonIdResponseDto { Id = a.PolicyName, DisplayName = a.PolicyName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserList = report.Select(a => new ReportNonIdResponseDto { Id = a.Username, DisplayName = a.Username }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }
        /// <summary>
        /// Lists the users who have at least one session row. Neither sessions nor users are
        /// filtered on IsDeleted here, so a deleted user still appears, with the suffix added.
        /// </summary>
        public async Task<ResultItem> GetSessionInformationUserSearchItem()
        {
            try
            {
                var report = from session in sessionLimit20.t_Sessions
                             join user in sessionLimit20.t_Users
                             on session.UserId equals user.Id
                             select new UserofSessionInformationSummarySearchDto
                             {
                                 UserId = user.Id,
                                 UserSamAccountName = user.SamAccountName,
                                 UserIsDeleted = user.IsDeleted
                             };

                var response = new UserofSessionInformationSearchResponseDto();
                // A user with many sessions gives many rows, but grouping on Id and DisplayName
                // collapses them into a single entry.
                response.UserList = report.Select(a => new ReportResponseDto { Id = a.UserId, DisplayName = a.UserIsDeleted == 1 ? a.UserSamAccountName + "(D)" : a.UserSamAccountName, Type = "User" }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }
        /// <summary>
        /// Lists the computers that have at least one session row, under the same rules as the user
        /// list above. These entries get no Type value.
        /// </summary>
        public async Task<ResultItem> GetSessionInformationComputerSearchItem()
        {
            try
            {
                var report = from session in sessionLimit20.t_Sessions
                             join computer in sessionLimit20.t_Computers
                             on session.ComputerId equals computer.Id
                             select new ComputerofSessionInformationSummarySearchDto
                             {
                                 ComputerId = computer.Id,
                                 ComputerName = computer.Name,
                                 ComputerIsDeleted = computer.IsDeleted
                             };

                var response = new ComputerofSessionInformationSearchResponseDto();
                response.ComputerList = report.Select(a => new ReportResponseDto { Id = a.ComputerId, DisplayName = a.ComputerIsDeleted == 1 ? a.ComputerName + "(D)" : a.ComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Gathers every filter list for the denied-activity report of one activity type, given by
        /// pAccessDeniedScopeId. A denied row is dropped when its user, its computer or either of
        /// their domains has no matching row, because those are inner joins.
        /// </summary>
        public async Task<ResultItem> GetAccessDeniedSearchItem(long pAccessDeniedScopeId)
        {
            try
            {
                // One row per denied logon of the given type and per live object map of its user;
                // a user with no map gives one row with AdObjectId 0.
                var report = from denied in sessionLimit20.t_ActivityDeniedLogs
                             join user in sessionLimit20.t_Users on denied.UserId equals user.Id
                             join computer in sessionLimit20.t_Computers on denied.ComputerId equals computer.Id
                             join userDomain in sessionLimit20.t_Domains on user.DomainId equals userDomain.Id
                             join computerDomain in sessionLimit20.t_Domains on computer.DomainId equals computerDomain.Id
                             join objectMap in sessionLimit20.t_ADObjectMaps.Where(a => a.IsDeleted == 0) on (long?)user.Id equals objectMap.UserId into objectMaps
                             from objectMap in objectMaps.DefaultIfEmpty()
                             where denied.IsDeleted == 0 && denied.ActivityTypeScopeId == pAccessDeniedScopeId
                             select new ActivityDeniedSummarySearchDto
                             {
                                 // The ADObject and scope values are read through navigation
                                 // properties. These become further joins in the same SQL query,
                                 // so no extra round trip takes place.
                                 UserId = user.Id,
                                 UserSamAccountName = user.SamAccountName,
                                 UserIsDeleted = user.IsDeleted,
                                 ComputerId = computer.Id,
                                 ComputerName = computer.Name,
                                 ComputerIsDeleted = computer.IsDeleted,
                                 AdObjectId = objectMap == null ? 0 : objectMap.ADObjectId,
                                 AdObjectName = objectMap == null ? null : objectMap.ADObject.Name,
                                 AdObjectType = objectMap == null ? null : objectMap.ADObject.ADObjectTypeScope.ScopeName,
                                 AdObjectIsDeleted = objectMap == null ? 0 : objectMap.ADObject.IsDeleted,
                                 IpAddress = denied.IPAddress,
                                 UserDomainId = userDomain.Id,
                                 UserDomainNetbios = userDomain.NetBIOS,
                                 UserDomainIsDeleted = userDomain.IsDeleted,
                                 ComputerDomainId = computerDomain.Id,
                                 ComputerDomainNetbios = computerDomain.NetBIOS,
                                 ComputerDomainIsDeleted = computerDomain.IsDeleted
                             };

                var response = new ActivityDeniedSearchResponseDto();
                // Users and their groups or OUs share one list, told apart by Type; "(D)" marks a
                // deleted entry as in the session information lists.
                response.UserList = report.Select(a => new ReportResponseDto { Id = a.UserId, DisplayName = a.UserIsDeleted == 1 ? a.UserSamAccountName + "(D)" : a.UserSamAccountName, Type = "User" }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                // Rows with AdObjectId 0 come from users without a map and are skipped. Type is
                // part of the group key because a user id and an object id can be equal. For
                // example, user 7 "bob" who is mapped to object 12 gives {7, bob, User} followed
                // by {12, name of object 12, its type}.
                response.UserList.AddRange(report.Where(a => a.AdObjectId != 0).Select(a => new ReportResponseDto { Id = a.AdObjectId, DisplayName = a.AdObjectIsDeleted == 1 ? a.AdObjectName + "(D)" : a.AdObjectName, Type = a.AdObjectType }).GroupBy(a => new { a.Id, a.DisplayName, a.Type }).Select(g => g.FirstOrDefault()).ToList());
                response.ComputerList = report.Select(a => new ReportResponseDto { Id = a.ComputerId, DisplayName = a.ComputerIsDeleted == 1 ? a.ComputerName + "(D)" : a.ComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserDomainList = report.Select(a => new ReportResponseDto { Id = a.UserDomainId, DisplayName = a.UserDomainIsDeleted == 1 ? a.UserDomainNetbios + "(D)" : a.UserDomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.ComputerDomainList = report.Select(a => new ReportResponseDto { Id = a.ComputerDomainId, DisplayName = a.ComputerDomainIsDeleted == 1 ? a.ComputerDomainNetbios + "(D)" : a.ComputerDomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                // Null addresses are removed first, so the IP list never holds an empty entry.
                response.IpAddressList = report.Where(a => a.IpAddress != null).Select(a => new ReportNonIdResponseDto { Id = a.IpAddress, DisplayName = a.IpAddress }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                // The logon types come from the denied log itself, filtered only on IsDeleted and
                // the type. A row that the joins above dropped can therefore still add its logon
                // type.
                response.LogonTypeList = LogonTypeList(sessionLimit20.t_ActivityDeniedLogs.Where(a => a.IsDeleted == 0 && a.ActivityTypeScopeId == pAccessDeniedScopeId).Select(a => a.IsRemote));

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Same lists as the denied-activity search, but read from the precomputed
        /// t_UserReportSummary. There is no IP list and no activity type filter.
        /// </summary>
        public async Task<ResultItem> GetUserReportsSearchItem()
        {
            try
            {
                // t_UserReportSummary is filled by the GenerateUserReportSummary procedure.
                var report = from summary in sessionLimit20.t_UserReportSummary
                             where summary.IsDeleted == 0
                             select new UserReportsSummarySearchDto
                             {
                                 // AdObjectId and AdObjectIsDeleted are coalesced to 0, so a
                                 // summary row without an object is treated like an unmapped user
                                 // in the denied search. The AdObjectId != 0 test below then
                                 // leaves it out of the object entries.
                                 UserId = summary.UserId,
                                 UserSamAccountName = summary.UserSamAccountName,
                                 UserIsDeleted = summary.UserIsDeleted,
                                 ComputerId = summary.ComputerId,
                                 ComputerName = summary.ComputerName,
                                 ComputerIsDeleted = summary.ComputerIsDeleted,
                                 AdObjectId = summary.AdObjectId ?? 0,
                                 AdObjectName = summary.AdObjectName,
                                 AdObjectType = summary.AdObjectType,
                                 AdObjectIsDeleted = summary.AdObjectIsDeleted ?? 0,
                                 UserDomainId = summary.UserDomainId,
                                 UserDomainNetbios = summary.UserDomainNetbios,
                                 UserDomainIsDeleted = summary.UserDomainIsDeleted,
                                 ComputerDomainId = summary.ComputerDomainId,
                                 ComputerDomainNetbios = summary.ComputerDomainNetbios,
                                 ComputerDomainIsDeleted = summary.ComputerDomainIsDeleted
                             };

                var response = new UserReportsSearchResponseDto();
                response.UserList = report.Select(a => new ReportResponseDto { Id = a.UserId, DisplayName = a.UserIsDeleted == 1 ? a.UserSamAccountName + "(D)" : a.UserSamAccountName, Type = "User" }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserList.AddRange(report.Where(a => a.AdObjectId != 0).Select(a => new ReportResponseDto { Id = a.AdObjectId, DisplayName = a.AdObjectIsDeleted == 1 ? a.AdObjectName + "(D)" : a.AdObjectName, Type = a.AdObjectType }).GroupBy(a => new { a.Id, a.DisplayName, a.Type }).Select(g => g.FirstOrDefault()).ToList());
                response.ComputerList = report.Select(a => new ReportResponseDto { Id = a.ComputerId, DisplayName = a.ComputerIsDeleted == 1 ? a.ComputerName + "(D)" : a.ComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserDomainList = report.Select(a => new ReportResponseDto { Id = a.UserDomainId, DisplayName = a.UserDomainIsDeleted == 1 ? a.UserDomainNetbios + "(D)" : a.UserDomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.ComputerDomainList = report.Select(a => new ReportResponseDto { Id = a.ComputerDomainId, DisplayName = a.ComputerDomainIsDeleted == 1 ? a.ComputerDomainNetbios + "(D)" : a.ComputerDomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                // The summary has no logon type, so the types come from the live sessions.
                response.LogonTypeList = LogonTypeList(sessionLimit20.t_Sessions.Where(a => a.IsDeleted == 0).Select(a => a.IsRemote));

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Lists the users and computers that take part in overlapping sessions, for the
        /// multi-logon prediction report. Deleted flags are not shown here, so no "(D)" suffix is
        /// added.
        /// </summary>
        public async Task<ResultItem> GetMultiLogonPredictionSearchItem()
        {
            try
            {
                // Pairs of sessions of one user on two computers whose times overlap; an open
                // session counts as running until now.
                var now = DateTime.UtcNow;
                // Pairs are ordered by their start times. For example, session A on computer 1
                // runs 09:00 to 10:00 and session B on computer 2 starts at 09:30 and is still
                // open. The pair (A, B) matches, since 09:00 <= 09:30 <= 10:00, but (B, A) does
                // not. Two sessions with equal starts match in both orders. The ComputerId
                // inequality stops a session from pairing with itself.
                var report = from first in sessionLimit20.t_Sessions
                             join second in sessionLimit20.t_Sessions on first.UserId equals second.UserId
                             where first.IsDeleted == 0 && second.IsDeleted == 0 && first.ComputerId != second.ComputerId
                                   && first.SessionStart <= second.SessionStart && second.SessionStart <= (first.SessionEnd ?? now)
                             select new MultiLogonPredictionSummarySearchDto
                             {
                                 // User and computer names come through navigation properties, so
                                 // they are read in the same query as the pair.
                                 UserId = first.UserId,
                                 UserSamAccountName = first.User.SamAccountName,
                                 FirstComputerId = first.ComputerId,
                                 FirstComputerName = first.Computer.Name,
                                 SecondComputerId = second.ComputerId,
                                 SecondComputerName = second.Computer.Name
                             };

                var response = new MultiLogonPredictionResponseDto();
                // All three lists run the same pair query with the same captured now. The
                // earlier-starting computer of each pair lands in FirstComputerList and the later
                // one in SecondComputerList.
                response.UserList = report.Select(a => new ReportResponseDto { Id = a.UserId, DisplayName = a.UserSamAccountName, Type = "User" }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.FirstComputerList = report.Select(a => new ReportResponseDto { Id = a.FirstComputerId, DisplayName = a.FirstComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.SecondComputerList = report.Select(a => new ReportResponseDto { Id = a.SecondComputerId, DisplayName = a.SecondComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Distinct logon types: Id "1" is remote and "0" interactive, the values the report
        /// templates take as isRemote.
        /// </summary>
        private static List<ReportNonIdResponseDto> LogonTypeList(IQueryable<bool> isRemoteQuery)
        {
            // Distinct runs in the database, and the mapping runs in memory after ToList. The
            // result therefore has at most two entries, and it is empty when no row matches; the
            // order of the entries is left to the database.
            return isRemoteQuery.Distinct().ToList().Select(r => new ReportNonIdResponseDto { Id = r ? "1" : "0", DisplayName = r ? "Remote" : "Interactive" }).ToList();
        }

        public  async Task Decode()
        {
           try
            {
                var list = sessionLimit20.t_ReportFiles.ToList();
                foreach (var item in list)
                {
                   await File.WriteAllBytesAsync($@"C:\testReport\{item.ReportGuid}.frx", item.ReportByte);
                }
               }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Until this succeeds, GetUserReportsSearchItem keeps reading whatever rows the last
        /// successful run of the procedure left in the summary table.
        /// </summary>
        public async Task<bool> UserReportSchedule() 
        {
            try
            {


                // The procedure is run with no parameters. Any exception, including a missing
                // procedure, is logged and reduced to a false return.
                await sessionLimit20.Database.ExecuteSqlAsync($"exec GenerateUserReportSummary");
                return await Task.FromResult(true);
                
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(false);
            }
        }
    }
}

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
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Transactions;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public class ReportRepository
        : EntityFrameworkRepositoryBase<t_ReportLookup, SessionLimit20Arge>, IReportReportsitory
    {
        private readonly SessionLimit20Arge sessionLimit20;
        public ReportRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }

        public async Task<ResultItem> AddReport(t_ReportDto report)
        {
            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it the scope would not cover the SaveChangesAsync call, which runs on a
            // continuation.
            using var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            try
            {
                // OrderNum, ScopeId and ReportGuid are read with .Value, so a null in any of them
                // throws InvalidOperationException, and the catch below turns it into a failed
                // result.
                var reporturl = new t_ReportLookup
                {
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = SessionHelper.User.User.ObjectGuid,
                    OrderNum = report.OrderNum.Value,
                    ReportName = report.ReportName,

                    ScopeId = report.ScopeId.Value,
                    ReportGuid = report.ReportGuid.Value
                };

                await sessionLimit20.t_ReportLookup.AddAsync(reporturl).ConfigureAwait(false);

                var reportFile = new t_ReportFiles
                {
                    CreatedAt = DateTime.UtcNow,
                    CreatedBy = SessionHelper.User.User.ObjectGuid,
                    ReportGuid = report.ReportGuid.Value,
                    ReportByte = report.ReportByte

                };
                await sessionLimit20.t_ReportFiles.AddAsync(reportFile).ConfigureAwait(false);

                // Both inserts go to the database in one SaveChangesAsync call inside the scope,
                // so a lookup row is never kept without its matching file row. Both are linked
                // only by ReportGuid.
                await sessionLimit20.SaveChangesAsync();
                // Complete must come after the save; if the scope is disposed without it, the
                // transaction rolls back.
                tran.Complete();

                return new ResultItem(true, null, "", System.Net.HttpStatusCode.OK, "");

            }
            catch (Exception ex)
            {
                // Failures are logged and returned as a ResultItem with status 500 and code "-1"
                // instead of being rethrown, so callers must check the result flag.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                tran.Dispose();
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace,
                    HttpStatusCode.InternalServerError, "-1");
            }

        }

        public async Task<ResultItem> GetReportFileByGuid(Guid guid)
        {
            try
            {

                // This query runs synchronously; Task.FromResult only wraps the result. When no
                // file has this guid, the result still reports success, with a null payload.
                var file = sessionLimit20.t_ReportFiles.Where(a => a.ReportGuid == guid).FirstOrDefault();


                return await Task.FromResult(new ResultItem(
                    true,
                    file,
                    "",
                    System.Net.HttpStatusCode.OK,
                    ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace,
                    HttpStatusCode.InternalServerError, "-1");
            }
        }

        public async Task<ResultItem> GetLoginFailureSearchItem()
        {
            try
            {
                // Inner join on FailureReasonId to the scope table: a failure whose reason has no
                // scope row, or whose scope row is soft-deleted (IsDeleted not 0), is left out of
                // every list below.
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

                // Each list is a separate query over the same unexecuted join, so the database is
                // read three times. The GroupBy on Id and DisplayName with FirstOrDefault removes
                // duplicate pairs, one entry per distinct failure reason.
                response.FailureType = report.Select(a => new ReportResponseDto { Id = a.FailureReasonId, DisplayName = a.FailureReasonScopeName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserDomainList = report.Select(a => new ReportNonIdResponseDto { Id = a.DomainNetbios, DisplayName = a.DomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserList = report.Select(a => new ReportNonIdResponseDto { Id = a.UserSamAccountName, DisplayName = a.UserSamAccountName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace, HttpStatusCode.InternalServerError, "-1");
            }
        }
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
                // Each list runs as its own query over the non-deleted policy change rows, and
                // repeated values collapse to a single entry. With rows for policies P1, P1, P2,
                // PolicyList holds P1 and P2.
                response.UserDomainList = report.Select(a => new ReportNonIdResponseDto { Id = a.DomainNetbios, DisplayName = a.DomainNetbios }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.PolicyList = report.Select(a => new ReportNonIdResponseDto { Id = a.PolicyName, DisplayName = a.PolicyName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();
                response.UserList = report.Select(a => new ReportNonIdResponseDto { Id = a.Username, DisplayName = a.Username }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace, HttpStatusCode.InternalServerError, "-1");
            }
        }
        public async Task<ResultItem> GetSessionInformationUserSearchItem()
        {
            try
            {
                // Only users with at least one session row appear, because of the inner join.
                // Soft-deleted users are not filtered out here; they are marked below instead.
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
                // A deleted user gets "(D)" added to the display name. The same Id can therefore
                // appear twice only if IsDeleted differs between joined rows, and since it is one
                // user row it cannot. So the result is one entry per user who has sessions.
                response.UserList = report.Select(a => new ReportResponseDto { Id = a.UserId, DisplayName = a.UserIsDeleted == 1 ? a.UserSamAccountName + "(D)" : a.UserSamAccountName, Type = "User" }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace, HttpStatusCode.InternalServerError, "-1");
            }
        }
        public async Task<ResultItem> GetSessionInformationComputerSearchItem()
        {
            try
            {
                // Only computers referenced by some session are listed, deleted ones included.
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
                // "(D)" marks a computer whose IsDeleted is 1. For example, a deleted computer
                // named PC01 shows as "PC01(D)".
                response.ComputerList = report.Select(a => new ReportResponseDto { Id = a.ComputerId, DisplayName = a.ComputerIsDeleted == 1 ? a.ComputerName + "(D)" : a.ComputerName }).GroupBy(a => new { a.Id, a.DisplayName }).Select(g => g.FirstOrDefault()).ToList();

                return await Task.FromResult(new ResultItem(true, response, "", HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), (int)LogType.SERVICE_ERROR, true, soruceName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem(false, null, ex.Message + " " + ex.StackTrace, HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Writes every stored template to a fixed local folder as &lt;ReportGuid&gt;.frx,
        /// overwriting files of the same name. The whole table, including the bytes, is loaded into
        /// memory first.
        /// </summary>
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

        public async Task<bool> UserReportSchedule() 
        {
            try
            {


                // The procedure is run with no parameters. Any exception, including a missing
                // procedure, is reduced to a false return with nothing logged.
                await sessionLimit20.Database.ExecuteSqlAsync($"exec GenerateUserReportSummary");
                return await Task.FromResult(true);
                
            }
            catch
            {
                return await Task.FromResult(false);
            }
        }
    }
}

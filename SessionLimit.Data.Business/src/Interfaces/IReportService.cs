/*
 * Declares report operations: uploading a report from an IFormFile, listing lookups, showing a
 * report or its parameters by GUID, plus Decode and a scheduling pass that returns bool.
 */
using Microsoft.AspNetCore.Http;
using SessionLimit.Model.DTOs.Web.Report.Response;
using SessionLimit.Model.DTOs.Web.Report.Search;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces;

public interface IReportService
{
    Task<ResultItem> AddReportAsync(IFormFile fromFile);
    Task<ResultItem> GetAllReportLookup();
    Task<ResultItem> ShowReportByGuid(ReportRequestDto request);
    /// <summary>
    /// The report GUID here is a string, not a Guid.
    /// </summary>
    Task<ResultItem> GetReportParametersByGuid(string reportGuid);
    Task Decode();
    Task<bool> UserReportSchedule();
}

/*
 * Stores FastReport templates (.frx) and builds reports from them for the SessionLimit web layer.
 * An upload is checked, read into bytes and saved through the report repository, with a report
 * GUID chosen from the file name. Showing a report loads those bytes by GUID and points the
 * template at the decrypted SQL Server connection. It then fills the template parameters from a
 * JSON search object whose shape depends on the GUID, watermarks the first page with the caller's
 * name and prepares it. The prepared WebReport is either returned for viewing or emailed as a PDF
 * using notification settings. Every public method reports outcome through a ResultItem rather
 * than throwing, except UserReportSchedule.
 */
using System.IdentityModel.Tokens.Jwt;
using AutoMapper;
using FastReport;
using FastReport.Data;
using FastReport.Export.Email;
using FastReport.Export.Pdf;
using FastReport.Utils;
using FastReport.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Model.DTOs.Web.Report.Base;
using SessionLimit.Model.DTOs.Web.Report.Request;
using SessionLimit.Model.DTOs.Web.Report.Response;
using SessionLimit.Model.DTOs.Web.Report.Search;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using static SessionLimit.Web.Common.Constants.ApplicationConstants;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Service behind IReportService; each method wraps repository or FastReport work in a
    /// try/catch that logs the exception and turns it into a failed ResultItem.
    /// </summary>
    public class ReportService : IReportService
    {
        #region members
        /// <summary>
        /// Maps repository report rows to lookup DTOs for the report list.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Bound connection-string options; DbConnectionString is held encrypted and is decrypted
        /// per report run in ShowReportByGuid.
        /// </summary>
        private readonly ConnectionStringsItem _connectionStrings;
        /// <summary>
        /// Repository for report rows, template bytes and the per-report search items used by
        /// GetReportParametersByGuid.
        /// </summary>
        private readonly IReportReportsitory _fastReportRepo;
        /// <summary>
        /// Used only to read the notification settings needed for emailing a report.
        /// </summary>
        private readonly ISettingsService _settingsService;
        #endregion

        #region Fast Report
        /// <summary>
        /// The connection strings are pulled from the service provider as IOptions once, so a
        /// missing options registration fails here at construction rather than at report time.
        /// </summary>
        public ReportService(IMapper mapper, IReportReportsitory fastReportRepo, ISettingsService settingsService, IServiceProvider serviceProvider)
        {
            _mapper = mapper;
            _fastReportRepo = fastReportRepo;
            _settingsService = settingsService;
            _connectionStrings = serviceProvider.GetRequiredService<IOptions<ConnectionStringsItem>>().Value;
        }

        /// <summary>
        /// Accepts an uploaded .frx template, validates it and stores it as a new report row;
        /// returns BadRequest with code "-1" on any rejection.
        /// </summary>
        public async Task<ResultItem> AddReportAsync(IFormFile fromFile)
        {
            try
            {
                // Single pass/fail flag: every check below runs and may clear it, and one combined
                // failure is returned afterwards, so the caller is not told which check failed.
                var sart = true;
                // The stored report name is the upload's file name with directory and extension
                // stripped, e.g. "Login Failure.frx" becomes "Login Failure".
                var fileName = Path.GetFileName(fromFile.FileName);
                fileName = fileName.GetFileNameWithoutExtension();
                // Rejects the upload unless its content type is application/octet-stream, it is
                // longer than 10 bytes and its extension is frx.
                if (fromFile.ContentType.ToLowerEng() != "application/octet-stream".ToLowerEng()) { sart = false; }
                if (fromFile.Length <= 10) { sart = false; }
                if (fromFile.FileName.GetExtension().ToLowerEng() != "frx") { sart = false; }
                // Names must be unique case-insensitively: uploading "login failure.frx" when
                // "Login Failure" exists is refused.
                var checkReport = await _fastReportRepo.GetList(a => a.ReportName.ToLower() == fileName.ToLowerEng());
                if (checkReport != null && checkReport.Count > 0) { sart = false; }
                // The file name is prefixed to the failure message so the user can see which
                // upload was refused.
                if (!sart) return await Task.FromResult(new ResultItem(false, null, fileName + " " + MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest, "-1"));

                byte[] data;
                using (var memoryStream = new MemoryStream())
                {
                    // The whole upload is buffered in memory before the content check and before
                    // it is stored as ReportByte.
                    fromFile.CopyTo(memoryStream);
                    data = memoryStream.ToArray();
                }

                // A content check on top of the extension: the bytes are read as ASCII text and
                // tested with HasContains against FastReport element names that appear in report
                // XML.
                var isdataOk = System.Text.Encoding.ASCII.GetString(data).HasContains(new string[] { "ReportPage", "GroupHeaderBand", "TextObject" });
                if (!isdataOk) return await Task.FromResult(new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest, "-1"));
                // OrderNum and ScopeId are fixed at 1 for every upload.
                var dto = new t_ReportDto()
                {
                    ReportName = fileName,
                    ReportByte = data,
                    OrderNum = 1,
                    ReportGuid = fileName == "Computer Restriction" ? ApplicationConstants.ComputerRestricted : (fileName == "Login Failure" ? LoginFailure : (fileName == "Multi Logon" ? ApplicationConstants.MultiReport : (fileName == "Policy Change" ? ApplicationConstants.PolicyChange : (fileName == "Session Information" ? ApplicationConstants.SessionInformation : (fileName == "Session Information Of User" ? ApplicationConstants.SessionInformationUser : (fileName == "Session Information Of Computer" ? ApplicationConstants.SessionInformationComputer : (fileName == "Multi-Logon Prediction Report" ? ApplicationConstants.MultiLogonPredictionReport : ApplicationConstants.UserReports))))))),
                    ScopeId = 1
                };
                // Only the repository's IsOk decides success; the row it created is not returned
                // to the caller.
                var result = await _fastReportRepo.AddReport(dto);
                return result.IsOk ? new ResultItem(true, null, MessageConstants.AddSuccess, System.Net.HttpStatusCode.OK, "") : new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest, "-1");
            }
            catch (Exception ex)
            {
                // Failures are logged with the declaring type name and returned as a BadRequest
                // whose message carries the exception text.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8081, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.AddFail + " " + ex.Message, System.Net.HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Returns every report row with IsDeleted == 0, mapped to ReportLookupDto, for a report
        /// selection list.
        /// </summary>
        public async Task<ResultItem> GetAllReportLookup()
        {
            try
            {
                var dto = await _fastReportRepo.GetList(a => a.IsDeleted == 0);
                if (dto != null)
                {
                    // AutoMapper turns the row list into List<ReportLookupDto>; an empty list is
                    // still a success.
                    var ret = _mapper.Map<List<ReportLookupDto>>(dto);
                    return new ResultItem(true, ret, "", System.Net.HttpStatusCode.OK, "");
                }
                else
                {
                    // When the repository returns null, Data holds a single empty ReportLookupDto
                    // rather than a list, and the result is still OK.
                    return new ResultItem(true, new ReportLookupDto(), "", System.Net.HttpStatusCode.OK, "");
                }
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8082, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.AddFail + " " + ex.Message, System.Net.HttpStatusCode.BadRequest, "-1");
            }
        }

        /// <summary>
        /// Builds and prepares a report from its stored template. Control runs: token expiry and
        /// user, template bytes, database connection, GUID-specific parameters, watermark, Prepare,
        /// then either email or return. Data is the WebReport only on the view path.
        /// </summary>
        public async Task<ResultItem> ShowReportByGuid(ReportRequestDto request)
        {
            try
            {
                // The token is only parsed here; its ValidTo is compared with UTC now and an
                // expired token gives Unauthorized before any database work.
                var jwtToken = new JwtSecurityToken(request.Token);
                if (jwtToken.ValidTo < DateTime.UtcNow) return await Task.FromResult(new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.Unauthorized, "-1"));

                // The "name" claim carries a JSON LoginUserGroupItem. If the claim is missing,
                // FirstOrDefault returns null and .Value throws, which ends in the outer catch as
                // a BadRequest.
                string userClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "name").Value;
                LoginUserGroupItem user = Singleton<JsonHelper>.Instance.DeserializeObject<LoginUserGroupItem>(userClaim);
                // Display name and user principal name joined by a space become the watermark text
                // stamped on the first page below.
                string userDisplayName = user.User.DisplayName + " " + user.User.UserPrincipalName;

                var rGuid = request.Guid.ToGuid();
                // The report row is found by GUID; an unknown GUID returns BadRequest without
                // loading any template.
                var oRow = await _fastReportRepo.Get(a => a.ReportGuid.Equals(rGuid));
                if (oRow == null) return await Task.FromResult(new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadRequest, "-1"));

                // Template bytes come from a separate file record fetched by the row's GUID, and
                // its Data is cast straight to t_ReportFiles.
                var oFiles = (t_ReportFiles)(await _fastReportRepo.GetReportFileByGuid(oRow.ReportGuid)).Data;
                var fileName = oRow.ReportName;
                Stream s = new MemoryStream(oFiles.ReportByte);
                // Registers the MS SQL connection type with FastReport before Load, so a template
                // whose dictionary declares that connection type can be read.
                RegisteredObjects.AddConnection(typeof(MsSqlDataConnection));
                WebReport webReport = new WebReport();
                webReport.Report.Load(s);
                var connection = new MsSqlDataConnection();
                // The configured connection string is decrypted with the lower-cased product GUID
                // string as key; the mail password below uses the same string without
                // lower-casing.
                var connectionStr = _connectionStrings.DbConnectionString.ToDecrypt(SessionLimit.Web.Common.Constants.ApplicationStatics.ProcudctGUIDStr.ToLowerEng());
                connection.ConnectionString = connectionStr;
                // CreateAllTables reads the database schema into the connection so the template's
                // data sources have tables to bind to before Prepare.
                connection.CreateAllTables();
                webReport.Report.Dictionary.Connections.Add(connection);
                // Connections[0] is the first connection in the dictionary. If the template
                // already declared one, that is the one overwritten here, so its queries run
                // against the configured database rather than whatever the template held.
                webReport.Report.Dictionary.Connections[0].ConnectionString = connectionStr;
                // The file name used for viewer exports is the report name plus the local
                // timestamp, run through ToFixFileName.
                webReport.Report.FileName = $"{oRow.ReportName} {DateTime.Now}".Trim().ToFixFileName();

                // Each branch deserializes request.Json into the search DTO for that report, joins
                // each list with commas and sets template parameters. An empty join is sent as
                // DBNull.Value, e.g. UserIdList [3, 7] gives "3,7" while [] gives NULL. A GUID
                // with no branch runs with the template's own parameter values.
                if (request.Guid == ApplicationConstants.MultiReport || request.Guid == ApplicationConstants.ComputerRestricted)
                {
                    AccessDeniedSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<AccessDeniedSearchDto>(request.Json);
                    var userIdList = string.Join(",", json.UserIdList);
                    var userGroupOUList = string.Join(",", json.UserGroupOUList);
                    var computerIdList = string.Join(",", json.ComputerIdList);
                    var computerGroupOUList = string.Join(",", json.ComputerGroupOUList);
                    var startDate = json.StartDate.ToString();
                    var endDate = json.EndDate.ToString();
                    var logonType = string.Join(",", json.LogonTypeList);
                    var ipList = string.Join(",", json.IpList);
                    var ComputerDomainIdList = string.Join(",", json.ComputerDomainIdList);
                    var UserDomainIdList = string.Join(",", json.UserDomainIdList);
                    var Timezone = string.Join(",", json.TimeZone);
                    // Parameter names must match the names defined in the loaded template; this
                    // branch uses lower-camel names such as "userList" and "isRemote", where the
                    // other branches use Pascal names.
                    webReport.Report.SetParameterValue("userList", userIdList != string.Empty ? userIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("userGroupAndOu", userGroupOUList != string.Empty ? userGroupOUList : DBNull.Value);
                    webReport.Report.SetParameterValue("computerList", computerIdList != string.Empty ? computerIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("computerGroupAndOu", computerGroupOUList != string.Empty ? computerGroupOUList : DBNull.Value);
                    // Start and end dates are always sent as text and never replaced by
                    // DBNull.Value in this branch.
                    webReport.Report.SetParameterValue("startDate", startDate);
                    webReport.Report.SetParameterValue("endDate", endDate);
                    webReport.Report.SetParameterValue("isRemote", logonType != string.Empty ? logonType : DBNull.Value);
                    webReport.Report.SetParameterValue("ipList", ipList != string.Empty ? ipList : DBNull.Value);
                    webReport.Report.SetParameterValue("ComputerDomainList", ComputerDomainIdList != string.Empty ? ComputerDomainIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("UserDomainList", UserDomainIdList != string.Empty ? UserDomainIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", Timezone != string.Empty ? Timezone : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.UserReports)
                {
                    UserReportsSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<UserReportsSearchDto>(request.Json);
                    var userIdList = string.Join(",", json.UserIdList);
                    var computerIdList = string.Join(",", json.ComputerIdList);
                    var startDate = json.StartDate.ToString();
                    var endDate = json.EndDate.ToString();
                    var logonType = string.Join(",", json.LogonTypeList);
                    var ComputerDomainIdList = string.Join(",", json.ComputerDomainIdList);
                    var UserDomainIdList = string.Join(",", json.UserDomainIdList);
                    var Timezone = string.Join(",", json.TimeZone);
                    // IsWorkingHour is sent as its ToString text; the start and end work hours
                    // stay empty, and so go as DBNull.Value, when absent from the JSON.
                    var IsWorkingHour = json.IsWorkingHour.ToString();
                    var StartWorkHour = string.Empty;
                    var EndWorkHour = string.Empty;
                    if (json.StartWorkHour != null)
                    {
                        // The working-hour strings must match "dd.MM.yyyy HH:mm:ss" exactly, or
                        // ParseExact throws and the outer catch returns BadRequest. Only hour and
                        // minute are kept, so a time part of 08:30:45 becomes "08:30:00".
                        var date = DateTime.ParseExact(json.StartWorkHour, "dd.MM.yyyy HH:mm:ss", null);
                        StartWorkHour = new TimeSpan(date.Hour, date.Minute, 0).ToString();
                    }
                    if (json.EndWorkHour != null)
                    {
                        var date = DateTime.ParseExact(json.EndWorkHour, "dd.MM.yyyy HH:mm:ss", null);
                        EndWorkHour = new TimeSpan(date.Hour, date.Minute, 0).ToString();
                    }

                    // The same filters as the branch above, but under Pascal names such as
                    // "UserList" and "IsRemote", plus the three work-hour parameters.
                    webReport.Report.SetParameterValue("UserList", userIdList != string.Empty ? userIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("ComputerList", computerIdList != string.Empty ? computerIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("StartDate", startDate);
                    webReport.Report.SetParameterValue("EndDate", endDate);
                    webReport.Report.SetParameterValue("IsRemote", logonType != string.Empty ? logonType : DBNull.Value);
                    webReport.Report.SetParameterValue("ComputerDomainList", ComputerDomainIdList != string.Empty ? ComputerDomainIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("UserDomainList", UserDomainIdList != string.Empty ? UserDomainIdList : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", Timezone != string.Empty ? Timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("IsWorkHour", IsWorkingHour != string.Empty ? IsWorkingHour : DBNull.Value);
                    webReport.Report.SetParameterValue("IsWorkStart", StartWorkHour != string.Empty ? StartWorkHour : DBNull.Value);
                    webReport.Report.SetParameterValue("IsWorkEnd", EndWorkHour != string.Empty ? EndWorkHour : DBNull.Value);

                }
                else if (request.Guid == ApplicationConstants.LoginFailure)
                {
                    LoginFailureSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<LoginFailureSearchDto>(request.Json);
                    var domainList = string.Join(",", json.DomainList);
                    var userList = string.Join(",", json.UserList);
                    var scopeId = string.Join(",", json.ScopeId);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    // The request's language code is mapped through the LanguageCode table. When
                    // the code is not in the table, languageCode stays null, which is not equal to
                    // string.Empty, so null is passed instead of DBNull.Value.
                    SessionLimit.Web.Common.Constants.ApplicationConstants.LanguageCode.TryGetValue(json.LanguageCode, out string languageCode);
                    webReport.Report.SetParameterValue("DomainList", domainList != string.Empty ? domainList : DBNull.Value);
                    webReport.Report.SetParameterValue("UserList", userList != string.Empty ? userList : DBNull.Value);
                    webReport.Report.SetParameterValue("ScopeId", scopeId != string.Empty ? scopeId : DBNull.Value);
                    // Unlike the branches above, here the dates are joined and may become
                    // DBNull.Value when empty.
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("LanguageId", languageCode != string.Empty ? languageCode : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.PolicyChange)
                {
                    // Policy-change filters: dates, time zone, policy, user and domain lists; only
                    // the parameters set here change from the template's values.
                    PolicyChangeSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<PolicyChangeSearchDto>(request.Json);
                    var domainList = string.Join(",", json.DomainList);
                    var userList = string.Join(",", json.UserList);
                    var PolicyList = string.Join(",", json.PolicyList);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("PolicyList", PolicyList != string.Empty ? PolicyList : DBNull.Value);
                    webReport.Report.SetParameterValue("UserList", userList != string.Empty ? userList : DBNull.Value);
                    webReport.Report.SetParameterValue("DomainList", domainList != string.Empty ? domainList : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.SessionInformation)
                {
                    // The general session report takes only the date range and time zone.
                    SessionInformationSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<SessionInformationSearchDto>(request.Json);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.SessionInformationUser)
                {
                    // Same as the general session report plus the user list.
                    SessionInformationofUserSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<SessionInformationofUserSearchDto>(request.Json);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    var userList = string.Join(",", json.UserList);
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("UserList", userList != string.Empty ? userList : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.SessionInformationComputer)
                {
                    // Same as the general session report plus the computer list.
                    SessionInformationofComputerSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<SessionInformationofComputerSearchDto>(request.Json);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    var computerList = string.Join(",", json.ComputerList);
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("ComputerList", computerList != string.Empty ? computerList : DBNull.Value);
                }
                else if (request.Guid == ApplicationConstants.MultiLogonPredictionReport)
                {
                    // The prediction report takes two separate computer lists and a user list
                    // besides the date range and time zone.
                    SimultaneousSessionsSearchDto json = Singleton<JsonHelper>.Instance.DeserializeObject<SimultaneousSessionsSearchDto>(request.Json);
                    var startDate = string.Join(",", json.StartDate);
                    var endDate = string.Join(",", json.EndDate);
                    var timezone = string.Join(",", json.TimeZone);
                    var firstComputerList = string.Join(",", json.FirstComputerList);
                    var secondComputerList = string.Join(",", json.SecondComputerList);
                    var userList = string.Join(",", json.UserList);
                    webReport.Report.SetParameterValue("StartDate", startDate != string.Empty ? startDate : DBNull.Value);
                    webReport.Report.SetParameterValue("EndDate", endDate != string.Empty ? endDate : DBNull.Value);
                    webReport.Report.SetParameterValue("Timezone", timezone != string.Empty ? timezone : DBNull.Value);
                    webReport.Report.SetParameterValue("FirstComputerList", firstComputerList != string.Empty ? firstComputerList : DBNull.Value);
                    webReport.Report.SetParameterValue("SecondComputerList", secondComputerList != string.Empty ? secondComputerList : DBNull.Value);
                    webReport.Report.SetParameterValue("UserList", userList != string.Empty ? userList : DBNull.Value);

                }

                ((ReportPage)webReport.Report.Pages[0]).Watermark.Enabled = true;
                ((ReportPage)webReport.Report.Pages[0]).Watermark.Text = userDisplayName;
                // Prepare runs the template's queries with the parameters set above, so it must
                // come after them and after the watermark on Pages[0]. That cast assumes the first
                // page is a ReportPage; otherwise it throws into the outer catch.
                webReport.Report.Prepare();

                // Viewer toolbar for the returned WebReport: export is limited to PDF, Excel 2007
                // and Word 2007, printing goes through PDF, and the zoom button is hidden. The
                // email path does not use it.
                var toolBarSetting = new ToolbarSettings()
                {
                    Color = System.Drawing.Color.FromArgb(11, 94, 172),
                    ShowOnDialogPage = true,
                    Show = true,
                    ShowBottomToolbar = true,
                    ShowZoomButton = false,
                    PrintInPdf = true,
                    ContentPosition = ContentPositions.Right,
                    PrintInHtml = false,
                    IconColor = IconColors.White,
                    Position = Positions.Top,
                    Exports = new ExportMenuSettings()
                    {
                        ExportTypes = Exports.Pdf | Exports.Excel2007 | Exports.Word2007,
                        EnableSettings = true
                    }
                };

                webReport.Toolbar = toolBarSetting;

                // A non-empty Email switches from returning the viewer to mailing the prepared
                // report as a PDF; the result then carries no report object.
                if (!request.Email.IsNullOrEmpty())
                {
                    // Mailing needs the notification settings record; if it is missing or failed,
                    // the method returns BadRequest with the NotificationControl message and
                    // nothing is sent.
                    var resultItem = await _settingsService.GetSettingsByGuid(SettingsType.NotificationSettings);
                    if (resultItem.Data == null || !resultItem.IsOk)
                    {
                        return new ResultItem(false, null, MessageConstants.NotificationControl, System.Net.HttpStatusCode.BadRequest, "");
                    }
                    var oSatirDto = (t_SettingsDto)resultItem.Data;
                    // The SMTP host, TLS flag, port, account and sender come from the settings
                    // row's JSON.
                    NotificationSettingsDto ntfDto = Singleton<JsonHelper>.Instance.DeserializeObject<NotificationSettingsDto>(oSatirDto.JSON);

                    EmailExport email = new EmailExport();
                    email.Account.Host = ntfDto.ServerName;
                    email.Account.EnableSSL = ntfDto.TLS;
                    email.Account.Port = ntfDto.Port;
                    email.Account.UserName = ntfDto.UserMail;
                    // The stored mail password is decrypted with the product GUID string as given,
                    // not lower-cased as for the connection string.
                    email.Account.Password = ntfDto.UserPassword.ToDecrypt(SessionLimit.Web.Common.Constants.ApplicationStatics.ProcudctGUIDStr);
                    // With IsAuth the sender address is the login mailbox; otherwise the separate
                    // FromTo address from the settings is used.
                    if (ntfDto.IsAuth)
                    {
                        email.Account.Address = ntfDto.UserMail;
                    }
                    else
                    {
                        email.Account.Address = ntfDto.FromTo;
                    }


                    // Subject is the report name plus the local timestamp; the attachment name
                    // below uses the same text through ToFixFileName.
                    email.Subject = $"{oRow.ReportName} {DateTime.Now}".Trim();
                    email.Address = request.Email;
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("SL20 - " + fileName);
                    sb.AppendLine();
                    sb.AppendLine(MessageConstants.EmailBodyMessage);
                    sb.AppendLine();
                    // The footer names the user from SessionHelper.User, not the user read from
                    // the token that was used for the watermark.
                    sb.AppendLine(DateTime.Now.ToString() + " " + SessionHelper.User.User.UserPrincipalName);
                    email.MessageBody = sb.ToString();

                    // Any failure while exporting or sending returns the CheckMailAdress message
                    // as BadRequest and is not logged, unlike failures caught by the outer
                    // handler.
                    try
                    {
                        PDFExport pdf = new PDFExport();
                        email.NameAttachmentFile = $"{oRow.ReportName} {DateTime.Now}".Trim().ToFixFileName();
                        email.Export = pdf;
                        // SendEmail exports the already-prepared report through the PDF exporter
                        // and attaches it under NameAttachmentFile.
                        email.SendEmail(webReport.Report);
                        return await Task.FromResult(new ResultItem(true, null, MessageConstants.Success, System.Net.HttpStatusCode.OK, ""));
                    }
                    catch (Exception)
                    {
                        return await Task.FromResult(new ResultItem(false, null, MessageConstants.CheckMailAdress, System.Net.HttpStatusCode.BadRequest, "-1"));
                    }
                }

                // View path: Data holds the prepared WebReport with its toolbar, ready for the
                // caller to render.
                return await Task.FromResult(new ResultItem(true, webReport, MessageConstants.Success, System.Net.HttpStatusCode.OK, ""));
            }
            catch (Exception ex)
            {
                // Any other failure, including bad JSON, a missing claim or a template load error,
                // is logged and returned as BadRequest carrying the exception message.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8084, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, ex.Message.ToString(), System.Net.HttpStatusCode.BadRequest, "-1"));
            }
        }

        /// <summary>
        /// Returns the search options the UI needs for one report, by delegating to the repository
        /// method that matches the report GUID.
        /// </summary>
        public async Task<ResultItem> GetReportParametersByGuid(string reportGuid)
        {
            try
            {
                // The string is converted before its format is checked; the IsValidGuid test on
                // the raw string is what decides between dispatch and the BadGateway failure.
                var rGuid = reportGuid.ToGuid();
                if (reportGuid.IsValidGuid())
                {
                    if (rGuid == ApplicationConstants.MultiReport || rGuid == ApplicationConstants.ComputerRestricted)
                    {
                        // Both access-denied style reports share one repository call and differ
                        // only in the numeric argument passed to it.
                        return await _fastReportRepo.GetAccessDeniedSearchItem(rGuid == ApplicationConstants.MultiReport ? 4001 : 4005);
                    }
                    else if (rGuid == ApplicationConstants.UserReports)
                    {
                        return await _fastReportRepo.GetUserReportsSearchItem();
                    }
                    else if (rGuid == ApplicationConstants.LoginFailure)
                    {
                        return await _fastReportRepo.GetLoginFailureSearchItem();
                    }
                    else if (rGuid == ApplicationConstants.PolicyChange)
                    {
                        return await _fastReportRepo.GetPolicyChangeItem();
                    }
                    else if (rGuid == ApplicationConstants.SessionInformationComputer)
                    {
                        return await _fastReportRepo.GetSessionInformationComputerSearchItem();
                    }
                    else if (rGuid == ApplicationConstants.SessionInformationUser)
                    {
                        return await _fastReportRepo.GetSessionInformationUserSearchItem();
                    }
                    else if (rGuid == ApplicationConstants.MultiLogonPredictionReport)
                    {
                        return await _fastReportRepo.GetMultiLogonPredictionSearchItem();
                    }
                    else return new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadGateway, "-1");
                }
                else return new ResultItem(false, null, MessageConstants.AddFail, System.Net.HttpStatusCode.BadGateway, "-1");
            }
            catch (Exception ex)
            {
                // Unlike the other methods, failures here return InternalServerError with a
                // generic message instead of the exception text.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8083, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, System.Net.HttpStatusCode.InternalServerError, "-1");
            }
        }

        /// <summary>
        /// Passes straight to the repository's Decode; any exception is logged and swallowed, so
        /// callers cannot tell whether it succeeded.
        /// </summary>
        public async Task Decode()
        {
            try
            {
                await _fastReportRepo.Decode();
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 8082, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, true);
            };
        }

        /// <summary>
        /// Returns the repository's result as is, with no try/catch, so an exception reaches the
        /// caller instead of becoming a failed ResultItem.
        /// </summary>
        public async Task<bool> UserReportSchedule()
        {
            return await _fastReportRepo.UserReportSchedule();
        }

        #endregion
    }
}

/*
 * Exercises the dashboard, event and report screens, report template upload, and the user report
 * summary worker against the program that ApiFactory hosts. BobsSessionsAsync has alice (Admin)
 * protect bob with a policy, pushes the policy cache version forward in the database, and replays
 * offline agent events until the dashboard counts them. The first test then reads those sessions
 * back through grids, Excel exports opened with ClosedXML, per-user and per-computer views and
 * report parameter lists. Mailing endpoints are pointed at SmtpSink, an in-process SMTP listener
 * whose captured messages are searched for base64 attachments. As an xUnit class fixture, one
 * ApiFactory, and so one database, serves every test in this class.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SessionLimit.API.Controllers.BackgroundServices;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using Xunit;
using Xunit.Abstractions;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The read-side screens (dashboard, events, reports) on sessions and events the agent stored
    /// through OfflineEventAdd, for users and computers taken from the sample directory.
    /// </summary>
    public class DashboardEventsReportsJobTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Sent as bob's UserSID in every event that BobEvent builds.
        /// </summary>
        private const string BobSid = "S-1-5-21-3623811015-3361044348-30300820-1105";
        /// <summary>
        /// ObjectGuid that the report lookup is expected to give the uploaded "Session Information
        /// Of User" template; both tests also pass it as a report guid.
        /// </summary>
        private const string SessionInformationUser = "ced659ad-1dc1-4322-970d-3940733a9b97";
        private readonly ApiFactory _factory;
        private readonly ITestOutputHelper _output;

        public DashboardEventsReportsJobTests(ApiFactory factory, ITestOutputHelper output)
        {
            _factory = factory;
            _output = output;
        }

        /// <summary>
        /// Callers pass paths below "api/seslim/", such as "web/Dashboard/..." for the portal or
        /// "Event/..." for the agent, and every answer is written to the test output.
        /// </summary>
        private Task<(HttpStatusCode Status, string Text)> SendAsync(HttpClient client, string path, object body = null) =>
            ApiFactory.SendAsync(client, "api/seslim/" + path, body, _output);

        /// <summary>
        /// A non-OK status fails here on the status rather than later as a JSON parse error on an
        /// error page.
        /// </summary>
        private async Task<JObject> OkAsync(HttpClient client, string path, object body = null)
        {
            var (status, text) = await SendAsync(client, path, body);
            Assert.Equal(HttpStatusCode.OK, status);
            return JObject.Parse(text);
        }

        /// <summary>
        /// One offline agent event for bob on the given computer: the activity code goes in as
        /// given, the computer's UID is its name plus "-UID", the logon time is one minute before
        /// the event, and each call gets a fresh SessionGUID.
        /// </summary>
        private static SessionPolicyDto BobEvent(string computer, string logonId, long activity, DateTime at) => new()
        {
            ComputerItem = new HeartBeatRequestDto(computer, "sample.local", "Windows 11", "2.0.1", computer + "-UID", new List<UserAgentDto>(), new List<string>()),
            SessionGUID = Guid.NewGuid(),
            UserActivity = activity,
            CreateDate = at,
            LastDcItem = new DcDto { Name = "DC01", ObjectGuid = Guid.Parse("8407de26-9408-4bbc-b213-cac5e888159c") },
            UserInformation = new UserAgentDto
            {
                SessionId = 2, Domain = "SAMPLE", UserName = "bob", UserSID = BobSid, LogonTime = at.AddMinutes(-1),
                LogonUniqueId = logonId, IsValid = true, CreationDate = at, LastActivityTime = at
            }
        };

        /// <summary>
        /// Exports arrive as base64 strings in "data"; a Newtonsoft cast to byte[] decodes them,
        /// and ClosedXML reads the workbook from the stream.
        /// </summary>
        private static XLWorkbook Workbook(byte[] bytes) => new(new MemoryStream(bytes));

        /// <summary>
        /// Bob gets a session protection policy, the policy cache moves on (as the database's change
        /// trigger does), and the agent sends what it collected offline: logon, lock and unlock on
        /// WS01, then a logon on WS02 that overlaps.
        /// </summary>
        private async Task<(HttpClient Admin, string Token, DateTime LogonAt)> BobsSessionsAsync()
        {
            // Alice's signed-in client and the GUID of the domain that root added.
            var (admin, domainGuid) = await _factory.AdminClientAsync();
            const string spp = "web/SessionProtectionPolicy/";
            // Interactive limit 2, remote limit 1, both enabled.
            await OkAsync(admin, spp + "AddSessionProtectionPolicy", new { Name = "Office", Description = "d", RemoteLimit = 1, RemoteLimitEnabled = true, InteractiveLimit = 2, InteractiveLimitEnabled = true, Enabled = true });
            // The add call's answer is not used, so the new policy's id is looked up by name.
            var policyId = (long)(await OkAsync(admin, spp + "GetAllSPPolicy"))["data"].Single(p => (string)p["name"] == "Office")["id"];
            // The first search hit is taken as bob, and only it is flagged as protected in the
            // user list sent back.
            var bob = (JArray)(await OkAsync(admin, spp + "GetDomainUserAndGroupOrOU", new { SearchKey = "bob", DomainObjectGuid = domainGuid }))["data"]["data"];
            bob[0]["IsProtected"] = true;
            await OkAsync(admin, spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policyId, ["UserList"] = bob });
            // A raised version for the PolicyUserMaps scope is what marks the program's cached
            // policy-user maps as stale; the connection goes to this factory's own database.
            using (var connection = new NpgsqlConnection(_factory.ConnectionString))
            {
                connection.Open();
                var bump = new NpgsqlCommand("UPDATE \"t_CacheVersion\" SET \"CacheVersion\" = \"CacheVersion\" + 1 WHERE \"CacheTypeScopeId\" = @type", connection);
                bump.Parameters.AddWithValue("type", (long)CacheTypeEnum.PolicyUserMaps);
                bump.ExecuteNonQuery();
            }

            // No Authorization header: agent calls carry an encrypted, signed body built by
            // AgentRequest.
            var agent = _factory.CreateClient();
            // Thirty minutes back keeps every event in the past; WS02's logon at +10 minutes falls
            // on the same UTC date only when the run does not straddle midnight.
            var logonAt = DateTime.UtcNow.AddMinutes(-30);
            // One logon id "bob-1" at +0, +5 and +6 minutes; the +6 event is the latest on WS01,
            // so it becomes the dashboard row's last event and the timeline's end.
            var ws01 = new[] { BobEvent("WS01", "bob-1", 1000, logonAt), BobEvent("WS01", "bob-1", 1002, logonAt.AddMinutes(5)), BobEvent("WS01", "bob-1", 1001, logonAt.AddMinutes(6)) };
            // Until the tracker reloads the policy cache the events are skipped, so sending again stores them once.
            for (var tries = 0; (int)(await OkAsync(admin, "web/Dashboard/GetTotalSessionsInfo"))["data"]["interactiveLoginCount"] == 0; tries++)
            {
                // About twenty seconds at most before the test gives up.
                Assert.True(tries < 20, "the policy cache was not reloaded");
                // The agent gets data=true even while its events are skipped, so only the
                // dashboard count shows when they were stored.
                Assert.True((bool)(await OkAsync(agent, "Event/OfflineEventAdd", ApiFactory.AgentRequest(ws01)))["data"]);
                await Task.Delay(1000);
            }
            // Sent once, after the cache has loaded; a different logon id on WS02 opens a second
            // session while WS01's has no logoff.
            await OkAsync(agent, "Event/OfflineEventAdd", ApiFactory.AgentRequest(new[] { BobEvent("WS02", "bob-2", 1000, logonAt.AddMinutes(10)) }));

            // The raw bearer string, for endpoints that take the token in the body.
            var token = admin.DefaultRequestHeaders.Authorization.Parameter;
            return (admin, token, logonAt);
        }

        [Fact]
        public async Task DashboardEventsAndReportParametersShowTheAgentsSessions()
        {
            // Started first so its port is known when notification settings are saved; disposing
            // stops the listener.
            using var smtp = new SmtpSink();
            var (admin, _, logonAt) = await BobsSessionsAsync();

            // Dashboard: counts, the open-session grid and its two Excel exports.
            var totals = (await OkAsync(admin, "web/Dashboard/GetTotalSessionsInfo"))["data"];
            // Two interactive logins, one per logon id ("bob-1" and "bob-2").
            Assert.Equal(2, (int)totals["interactiveLoginCount"]);
            Assert.Equal(0, (int)totals["remoteLoginCount"]);
            // The seven-day series has one entry per date; the entry for logonAt's date holds both
            // logons.
            Assert.Equal(2, (int)totals["last7DaysInteractiveLogonCount"].Single(d => (DateTime)d["date"] == logonAt.Date)["count"]);
            // Only bob was flagged IsProtected.
            Assert.Equal(1, (int)totals["protectedUserCount"]);
            // Both computers just sent events; the sample directory's logons (2025) are outside the 60 days that count offline agents.
            Assert.Equal((2, 0), ((int)totals["onlineAgentCount"], (int)totals["offlineAgentCount"]));
            // PageSize 1 still reports both sessions in totalRowCount, while rows holds just one.
            var dashboard = (await OkAsync(admin, "web/Dashboard/GetPaginationData", new { CurPage = 1, PageSize = 1 }))["data"];
            Assert.Equal(2, (int)dashboard["totalRowCount"]);
            Assert.Single(dashboard["rows"]);
            var rows = (await OkAsync(admin, "web/Dashboard/GetPaginationData", new { CurPage = 1, PageSize = 10 }))["data"]["rows"];
            var ws01Row = rows.Single(r => (string)r["computerName"] == "WS01");
            Assert.Equal(("bob", "InteractiveUnlock"), ((string)ws01Row["username"], (string)ws01Row["lastEventName"]));
            // Both exports get the same paging: the page export holds a header row and one session
            // (two rows), the full export a header and both sessions (three rows).
            var pageExport = (byte[])(await OkAsync(admin, "web/Dashboard/GetPaginationDataExcelExport", new { tableSearchItem = new { CurPage = 1, PageSize = 1 }, Timezone = 3 }))["data"];
            var allExport = (byte[])(await OkAsync(admin, "web/Dashboard/GetAllDataExcelExport", new { tableSearchItem = new { CurPage = 1, PageSize = 1 }, Timezone = 3 }))["data"];
            using (var page = Workbook(pageExport))
            using (var all = Workbook(allExport))
            {
                Assert.Equal("User", page.Worksheet(1).Cell(1, 1).GetString());
                Assert.Equal(2, page.Worksheet(1).LastRowUsed().RowNumber());
                Assert.Equal(3, all.Worksheet(1).LastRowUsed().RowNumber());
                Assert.Equal("bob", all.Worksheet(1).Cell(2, 1).GetString());
            }

            // Events: the grid (newest first), its column filters, the export shifted by the timezone and mailed.
            var events = (await OkAsync(admin, "web/Event/GetPaginationData", new { CurPage = 1, PageSize = 10 }))["data"];
            // Three WS01 events plus WS02's logon.
            Assert.Equal(4, (int)events["totalRowCount"]);
            // Newest first, so the last row is WS01's logon at +0, the oldest of the four, and its
            // computerId selects WS01.
            var ws01Filter = new JObject { ["CurPage"] = 1, ["PageSize"] = 10, ["Filters"] = new JObject { ["computerId"] = new JObject { ["value"] = (string)events["rows"].Last["computerId"], ["matchMode"] = "equals" } } };
            var ws01Events = (await OkAsync(admin, "web/Event/GetPaginationData", ws01Filter))["data"]["rows"];
            // Newest first: +6, +5, then +0.
            Assert.Equal(new[] { "InteractiveUnlock", "InteractiveLock", "InteractiveLogon" }, ws01Events.Select(e => (string)e["activityTypeScopeName"]));
            // The last row is WS01's logon, whose domain controller name came from LastDcItem.
            Assert.Equal("DC01", (string)ws01Events.Last["domainController"]);
            // A global search for an unknown computer name gives zero rows, not an error.
            Assert.Equal(0, (int)(await OkAsync(admin, "web/Event/GetPaginationData", new { CurPage = 1, PageSize = 10, GlobalSearch = "WS09" }))["data"]["totalRowCount"]);
            var eventExport = (byte[])(await OkAsync(admin, "web/Event/GetPaginationDataExcelExport", new JObject { ["tableSearchItem"] = ws01Filter, ["Timezone"] = 3 }))["data"];
            using (var book = Workbook(eventExport))
            {
                // Header row plus the three WS01 events.
                Assert.Equal(4, book.Worksheet(1).LastRowUsed().RowNumber());
                // Column 7 holds the newest event's date shifted by the 3-hour timezone; taking 3
                // hours off matches the grid's eventDate to within a millisecond.
                Assert.Equal((DateTime)ws01Events.First["eventDate"], book.Worksheet(1).Cell(2, 7).GetDateTime().AddHours(-3), TimeSpan.FromMilliseconds(1));
            }
            // SMTP without TLS or authentication at the sink's port.
            await OkAsync(admin, "web/Settings/AddOrUpdateNotificationSettings", new { ServerName = "127.0.0.1", TLS = false, Port = smtp.Port, FromTo = "sl@sample.local", UserMail = "sl@sample.local", UserPassword = "", IsAuth = false });
            // Mails the same WS01-filtered export that was downloaded above.
            await OkAsync(admin, "web/Event/GetPaginationDataSendReportEmail", new JObject { ["tableSearchItem"] = ws01Filter, ["Timezone"] = 3, ["Email"] = "boss@sample.local" });
            // Single also proves the report went out as exactly one message.
            var mail = smtp.Messages.Single();
            Assert.Contains("To: boss@sample.local", mail);
            // The part whose content type contains "spreadsheetml" is the workbook; in this export
            // the user name sits in column 2, unlike the dashboard export's column 1.
            using (var attached = Workbook(SmtpSink.Attachment(mail, "spreadsheetml")))
                Assert.Equal("bob", attached.Worksheet(1).Cell(2, 2).GetString());
            // An invalid address (and no timezone) is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(admin, "web/Event/GetPaginationDataSendReportEmail", new JObject { ["tableSearchItem"] = ws01Filter, ["Email"] = "not an address" })).Status);

            // The user's and the computer's last events, the user's open sessions and timeline.
            var bobId = (long)ws01Row["userId"];
            // Every filtered row is on WS01, so any row gives its computerId.
            var ws01Id = (long)ws01Events.First["computerId"];
            // The user view spans both computers: all four events.
            var userLast = (await OkAsync(admin, $"web/Event/GetUserLast20Event?id={bobId}"))["data"];
            Assert.Equal("bob", (string)userLast["user"]["samAccountName"]);
            Assert.Equal(4, userLast["eventList"].Count());
            var computerLast = (await OkAsync(admin, $"web/Event/GetComputerLast20Event?id={ws01Id}"))["data"];
            Assert.Equal("WS01", (string)computerLast["computer"]["name"]);
            Assert.All(computerLast["eventList"], e => Assert.Equal("bob", (string)e["samAccountName"]));
            // Id 999 still answers OK, with an empty event list.
            Assert.Empty((await OkAsync(admin, "web/Event/GetUserLast20Event?id=999"))["data"]["eventList"]);
            // One open session per computer; the names are sorted here because the grid's default
            // order is not what is checked.
            var open = (await OkAsync(admin, $"web/Event/GetOpenSessionPaginationData?pUserId={bobId}", new { CurPage = 1, PageSize = 10 }))["data"];
            Assert.Equal(new[] { "WS01", "WS02" }, open["rows"].Select(r => (string)r["computerName"]).OrderBy(n => n));
            // A contains filter on the grid's computerName column.
            var filtered = (await OkAsync(admin, $"web/Event/GetOpenSessionPaginationData?pUserId={bobId}", new { CurPage = 1, PageSize = 10, Filters = new { computerName = new { value = "WS01", matchMode = "contains" } } }))["data"];
            Assert.Equal("WS01", (string)filtered["rows"].Single()["computerName"]);
            // The grid sorts by its own columns: WS02's session started ten minutes after WS01's.
            foreach (var (order, expected) in new[] { (1, new[] { "WS01", "WS02" }), (-1, new[] { "WS02", "WS01" }) })
            {
                // Order 1 sorts sessionStart ascending and -1 descending; WS01 started at logonAt
                // and WS02 ten minutes later.
                var sorted = (await OkAsync(admin, $"web/Event/GetOpenSessionPaginationData?pUserId={bobId}", new { CurPage = 1, PageSize = 10, MultiSortMeta = new[] { new { Field = "sessionStart", Order = order } } }))["data"];
                Assert.Equal(expected, sorted["rows"].Select(r => (string)r["computerName"]));
            }
            // The timeline under the WS01 filter: three events forming one session span.
            var timeline = (await OkAsync(admin, "web/Event/GetUserAllEventPaginationData", ws01Filter))["data"];
            Assert.Equal(3, (int)timeline["total"]);
            var span = timeline["timelineSessonDtoList"].Single();
            // With no logoff, the span ends at the last event, WS01's event at +6 minutes.
            Assert.Equal(logonAt.AddMinutes(6), (DateTime)span["endTi"], TimeSpan.FromMilliseconds(1));

            // The parameters screen of the reports, listing what the sessions, sign-ins and policy changes hold.
            async Task<JToken> Parameters(string guid) => (await OkAsync(admin, "web/Report/GetReportParametersByGuid?reportGuid=" + guid))["data"];
            // Bob is the only user with stored sessions.
            Assert.Equal("bob", (string)(await Parameters(SessionInformationUser))["userList"].Single()["displayName"]);
            Assert.Equal(new[] { "WS01", "WS02" }, (await Parameters("d5e459a5-bd95-427b-9551-7eb345299a66"))["computerList"].Select(c => (string)c["displayName"]).OrderBy(n => n));
            // With one user on two computers, each of the three lists holds one entry.
            var prediction = await Parameters("9c6a2ee5-db74-4a7c-986b-3c724a34960f");
            Assert.Equal(("bob", "WS01", "WS02"), ((string)prediction["userList"].Single()["displayName"], (string)prediction["firstComputerList"].Single()["displayName"], (string)prediction["secondComputerList"].Single()["displayName"]));
            // A wrong password for alice is recorded as a failed sign-in; the login's answer is
            // not needed.
            await ApiFactory.LoginAsync(_factory.CreateClient(), new { SamAccountName = "alice", Password = "wrong", DomainNetBios = "SAMPLE", DomainGuid = (string)(await OkAsync(admin, "web/Domains/GetAllDomains"))["data"][0]["objectGUID"] });
            var failures = await Parameters("47cce45a-04c6-464a-8df7-ddc3400620f5");
            // The failed sign-in above adds UsernamePasswordIncorrect to the failure types.
            Assert.Contains((long)LoginFailureReasonEnum.UsernamePasswordIncorrect, failures["failureType"].Select(f => (long)f["id"]));
            Assert.Equal("alice", (string)failures["userList"].Single()["id"]);
            var policyChanges = await Parameters("9c244593-73c5-48de-a7b5-4fb73d421b00");
            // Office is the only policy created in this class's database.
            Assert.Equal("Office", (string)policyChanges["policyList"].Single()["id"]);
            foreach (var accessDenied in new[] { "3304e675-daa9-47c4-8dc5-180c675bd767", "72d27953-8040-4f2c-a8dc-cb5b31aa43de" })
                Assert.Empty((await Parameters(accessDenied))["userList"]);
            // The user reports read the summary table that only the T-SQL procedure fills; its logon types come from the sessions.
            var userReports = await Parameters("2047ed05-9626-48c5-978c-8e1c1cf77fdb");
            // The summary table is not filled by anything this test runs, so no users are listed.
            Assert.Empty(userReports["userList"]);
            Assert.Equal("Interactive", (string)userReports["logonTypeList"].Single()["displayName"]);
        }

        [Fact]
        public async Task ReportTemplateIsUploadedListedRenderedAndMailed()
        {
            using var smtp = new SmtpSink();
            // The raw token goes in the form and body fields of the viewer and mail calls.
            var (admin, _) = await _factory.AdminClientAsync();
            var token = admin.DefaultRequestHeaders.Authorization.Parameter;
            // A report definition declaring four string parameters, with UserList printed in a
            // group header.
            const string template = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Report ReportInfo.Name=\"Session Information Of User\"><Dictionary>" +
                "<Parameter Name=\"StartDate\" DataType=\"System.String\"/><Parameter Name=\"EndDate\" DataType=\"System.String\"/>" +
                "<Parameter Name=\"Timezone\" DataType=\"System.String\"/><Parameter Name=\"UserList\" DataType=\"System.String\"/></Dictionary>" +
                "<ReportPage Name=\"Page1\"><GroupHeaderBand Name=\"GroupHeader1\"><TextObject Name=\"Text1\" Text=\"[UserList]\"/></GroupHeaderBand></ReportPage></Report>";
            // Wraps the template as the multipart field "reportWithFormFileDto" under the given
            // file name, with octet-stream as the default media type.
            MultipartFormDataContent Upload(string fileName, string mediaType = "application/octet-stream")
            {
                var file = new StringContent(template);
                file.Headers.ContentType = new(mediaType);
                return new MultipartFormDataContent { { file, "reportWithFormFileDto", fileName } };
            }

            // The first upload of the name is accepted.
            Assert.True((bool)(await OkAsync(admin, "web/Report/AddReport", Upload("Session Information Of User.frx")))["isOk"]);
            // A second template of the same name, another extension or another media type is refused.
            foreach (var refused in new[] { Upload("Session Information Of User.frx"), Upload("Policy Change.txt"), Upload("Policy Change.frx", "text/xml") })
            {
                // Each refused upload answers 400 with code "-1".
                var (status, text) = await SendAsync(admin, "web/Report/AddReport", refused);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("-1", (string)JObject.Parse(text)["code"]);
            }
            // Single: the lookup holds just the uploaded template.
            var lookup = (await OkAsync(admin, "web/Report/GetAllReportLookup"))["data"].Single();
            Assert.Equal((SessionInformationUser, "Session Information Of User"), ((string)lookup["objectGuid"], (string)lookup["name"]));
            // A reportGuid that is not a GUID answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(admin, "web/Report/GetReportParametersByGuid?reportGuid=no-guid")).Status);

            // The viewer renders the stand-in's HTML of the filled parameters, watermarked with the caller.
            var search = new JObject { ["StartDate"] = "2026-01-01", ["EndDate"] = "2026-12-31", ["TimeZone"] = "3", ["UserList"] = new JArray("7", "9") }.ToString();
            // The viewer takes a URL-encoded form of the report guid, the token and the parameter
            // JSON.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["Guid"] = SessionInformationUser, ["Token"] = token, ["Json"] = search });
            var (viewStatus, html) = await SendAsync(admin, "web/Report/ShowReportByGuid", form);
            Assert.Equal(HttpStatusCode.OK, viewStatus);
            Assert.Contains("<h1>Session Information Of User</h1>", html);
            Assert.Contains("<td>UserList</td><td>System.String</td><td>7,9</td>", html);
            Assert.Contains("<p class=\"fr-watermark\">Alice Smith alice@sample.local</p>", html);
            // This guid has no uploaded template, so viewing it answers 400.
            var missing = new FormUrlEncodedContent(new Dictionary<string, string> { ["Guid"] = "9c244593-73c5-48de-a7b5-4fb73d421b00", ["Token"] = token, ["Json"] = "{}" });
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(admin, "web/Report/ShowReportByGuid", missing)).Status);

            // The same report mailed through the notification settings' SMTP server, the output attached.
            await OkAsync(admin, "web/Settings/AddOrUpdateNotificationSettings", new { ServerName = "127.0.0.1", TLS = false, Port = smtp.Port, FromTo = "sl@sample.local", UserMail = "sl@sample.local", UserPassword = "", IsAuth = false });
            // The same parameters as the viewer, plus a recipient address.
            Assert.True((bool)(await OkAsync(admin, "web/Report/SendReportEmail", new JObject { ["Guid"] = SessionInformationUser, ["Token"] = token, ["Json"] = search, ["Email"] = "boss@sample.local" }))["isOk"]);
            var mail = smtp.Messages.Single();
            // The mail's subject is the report's name.
            Assert.Contains("Subject: Session Information Of User", mail);
            // The HTML attachment holds the rendered parameter value.
            Assert.Contains("<td>7,9</td>", Encoding.UTF8.GetString(SmtpSink.Attachment(mail, "text/html")));
            // Without an address nothing can be mailed, so the action does not report success.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(admin, "web/Report/SendReportEmail", new JObject { ["Guid"] = SessionInformationUser, ["Token"] = token, ["Json"] = search })).Status);
            // Still one message: the call without an address sent nothing.
            Assert.Single(smtp.Messages);

            // The helpers: the caller's address and Authorization header.
            Assert.Equal("Bearer " + token, (await SendAsync(admin, "web/Report/GetCurrentUser")).Text);
            // Only the status is checked, since the address depends on the test host.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(admin, "web/Report/GetIp")).Status);
        }

        [Fact]
        public async Task ReadScreensNeedTheirRoles()
        {
            // Root is signed in but has not been given an application role here.
            var root = await _factory.RootClientAsync();
            // No token: 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(_factory.CreateClient(), "web/Dashboard/GetTotalSessionsInfo")).Status);
            // Signed in without the role: 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(root, "web/Dashboard/GetTotalSessionsInfo")).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(root, "web/Event/GetPaginationData", new { CurPage = 1, PageSize = 10 })).Status);
            // The user timeline asks only for a signed-in caller.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(root, "web/Event/GetUserAllEventPaginationData", new { CurPage = 1, PageSize = 10 })).Status);
        }

        [Fact]
        public async Task UserReportSummaryFailsOnPostgreSqlAndItsWorkerKeepsRunning()
        {
            // Starts the program so its services and hosted workers exist.
            _factory.CreateClient();
            // A scope so the report service and its dependencies are resolved as in a request.
            using (var scope = _factory.Services.CreateScope())
                Assert.False(await scope.ServiceProvider.GetRequiredService<IReportService>().UserReportSchedule());

            // Exactly one registered hosted service is the summary worker.
            var worker = _factory.Services.GetServices<IHostedService>().OfType<UserReportSummaryService>().Single();
            // Its ExecuteTask is still running after the failed summary run.
            Assert.False(worker.ExecuteTask.IsCompleted);
        }

        /// <summary>A local SMTP listener that keeps every message it is sent.</summary>
        private sealed class SmtpSink : IDisposable
        {
            /// <summary>
            /// Port 0 has the system choose a free port; Port reads it back once the listener has
            /// started.
            /// </summary>
            private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
            /// <summary>
            /// Written under a lock by the accept loop and read by the tests after the mailing call
            /// has returned.
            /// </summary>
            public List<string> Messages { get; } = new();
            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            public SmtpSink()
            {
                // Must start before Port is read or a client connects.
                _listener.Start();
                // Serves one connection at a time for as long as the listener runs.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        using var client = await _listener.AcceptTcpClientAsync();
                        using var reader = new StreamReader(client.GetStream());
                        // AutoFlush sends each reply before the next read; SMTP lines end in CRLF.
                        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                        await writer.WriteLineAsync("220 sink");
                        // Every command other than DATA or QUIT, such as EHLO, MAIL FROM or RCPT
                        // TO, is answered 250 OK, so no extensions are advertised.
                        for (string line; (line = await reader.ReadLineAsync()) != null && !line.StartsWith("QUIT");)
                        {
                            if (!line.StartsWith("DATA"))
                            {
                                await writer.WriteLineAsync("250 OK");
                                continue;
                            }
                            // After 354 every line up to a lone "." is the message, headers and
                            // MIME parts included, kept as sent.
                            await writer.WriteLineAsync("354 go on");
                            var message = new StringBuilder();
                            for (string data; (data = await reader.ReadLineAsync()) != ".";)
                                message.AppendLine(data);
                            // The list is shared between the background loop and the test thread.
                            lock (Messages)
                                Messages.Add(message.ToString());
                            await writer.WriteLineAsync("250 OK");
                        }
                        // Also sent when the client closes the stream without QUIT.
                        await writer.WriteLineAsync("221 bye");
                    }
                });
            }

            /// <summary>The base64 body of the message part whose content type contains the given text.</summary>
            public static byte[] Attachment(string message, string contentType)
            {
                // Finds a Content-Type line containing the given text, skips lazily to the next
                // blank line, and captures the following run of base64 characters and line breaks;
                // Singleline lets ".*?" cross lines. For example "spreadsheetml" selects the
                // workbook part.
                var part = Regex.Match(message, $"Content-Type: [^\\r\\n]*{Regex.Escape(contentType)}.*?\\r?\\n\\r?\\n(?<body>[A-Za-z0-9+/=\\r\\n]+)", RegexOptions.Singleline);
                // Line breaks are removed before decoding; with no match the body is empty and so
                // is the array returned.
                return Convert.FromBase64String(part.Groups["body"].Value.Replace("\r", "").Replace("\n", ""));
            }

            /// <summary>
            /// Stops accepting connections; captured messages stay in Messages.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }
    }
}

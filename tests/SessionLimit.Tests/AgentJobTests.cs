/*
 * Integration tests that drive the running API through ApiFactory with two kinds of client: an
 * agent client posting wrapped requests under api/seslim, and a portal client signed in as admin
 * under api/seslim/web. Each test checks the JSON answers and then reads PostgreSQL directly
 * through Count to confirm what was stored or left alone. Work done by background services
 * (heartbeat cache writers, the cache tracker) is awaited by polling with
 * ApiFactory.WaitUntilAsync instead of fixed delays. NextTrackerPassAsync bumps a cache-version
 * row so a test can repeat an agent call until a new policy reaches the agent side. The nested
 * classes take their own ApiFactory fixture and reuse the outer helpers through an AgentJobTests
 * instance they build themselves.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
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
    /// The agent protocol (signed ShellRequestDto calls), the heartbeat caches and their sync
    /// services, the portal's computer actions and agent management.
    /// </summary>
    public class AgentJobTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// The same SID is used in heartbeat user lists, logon checks and MFA requests, so all of
        /// them resolve to one user.
        /// </summary>
        private const string AliceSid = "S-1-5-21-3623811015-3361044348-30300820-1104";
        /// <summary>
        /// xUnit creates one ApiFactory per test class and hands that same instance to every fact
        /// of the class.
        /// </summary>
        private readonly ApiFactory _factory;
        /// <summary>
        /// Handed to every ApiFactory.SendAsync call made by the helpers below.
        /// </summary>
        private readonly ITestOutputHelper _output;

        /// <summary>
        /// The nested classes call this constructor themselves with their own fixture, so the
        /// instance helpers work against that fixture instead of this class's.
        /// </summary>
        public AgentJobTests(ApiFactory factory, ITestOutputHelper output)
        {
            _factory = factory;
            _output = output;
        }

        /// <summary>
        /// Prefixes the agent route and wraps the body with ApiFactory.AgentRequest; validUntil and
        /// signature are passed through so a test can send an expired or forged request. The answer
        /// is parsed with JObject.Parse, so even refused calls must return a JSON object or the
        /// helper throws.
        /// </summary>
        private async Task<(HttpStatusCode Status, JObject Body)> AgentAsync(HttpClient agent, string path, object body, DateTime? validUntil = null, string signature = null)
        {
            var (status, text) = await ApiFactory.SendAsync(agent, "api/seslim/" + path, ApiFactory.AgentRequest(body, validUntil, signature), _output);
            return (status, JObject.Parse(text));
        }

        /// <summary>
        /// Unlike AgentAsync the status code is dropped, so portal tests judge success only from
        /// fields such as isOk or data in the returned JSON.
        /// </summary>
        private async Task<JObject> PortalAsync(HttpClient portal, string path, object body = null) =>
            JObject.Parse((await ApiFactory.SendAsync(portal, "api/seslim/web/" + path, body, _output)).Text);

        /// <summary>
        /// Each call gives a new client whose every request carries X-Forwarded-For 127.0.0.1.
        /// </summary>
        private HttpClient Agent()
        {
            var agent = _factory.CreateClient();
            agent.DefaultRequestHeaders.Add("X-Forwarded-For", "127.0.0.1");
            return agent;
        }

        private static HeartBeatRequestDto Computer(params UserAgentDto[] users) =>
            new("WS01", "sample.local", "Windows 11", users.Length == 0 ? "2.0.1" : "2.0.2", "WS01-UID", users.ToList(), new List<string> { "127.0.0.1" });

        /// <summary>
        /// Alice's session is interactive session 2 with one fixed LogonUniqueId; logon sets
        /// LogonTime and at sets CreationDate and LastActivityTime, so callers can move activity
        /// forward while keeping the same logon. Callers overwrite IsRemote, SessionId or
        /// LogonUniqueId for remote or batch sessions.
        /// </summary>
        private static UserAgentDto Alice(DateTime logon, DateTime at) => new()
        {
            SessionId = 2, Domain = "SAMPLE", UserName = "alice", UserSID = AliceSid, IsRemote = false, LogonTime = logon,
            LogonUniqueId = "alice-logon-1", IsValid = true, CreationDate = at, LastActivityTime = at
        };

        /// <summary>
        /// Opens a new connection per call and unboxes the first column of the first row to long,
        /// so the statement must return a bigint such as COUNT(*) or the cast throws. It is also
        /// used to run INSERT or UPDATE statements whose RETURNING result is ignored.
        /// </summary>
        private long Count(string sql)
        {
            using var connection = new NpgsqlConnection(_factory.ConnectionString);
            connection.Open();
            return (long)new NpgsqlCommand(sql, connection).ExecuteScalar();
        }

        /// <summary>
        /// Moves the cache version of one cache type, as the database's change triggers do, and waits until the
        /// tracker's next pass makes <paramref name="picked"/> true.
        /// </summary>
        private async Task NextTrackerPassAsync(CacheTypeEnum cacheType, Func<Task<bool>> picked)
        {
            // The bump is committed and the connection closed before polling starts, so the
            // tracker can see the new version.
            using (var connection = new NpgsqlConnection(_factory.ConnectionString))
            {
                connection.Open();
                var bump = new NpgsqlCommand("UPDATE \"t_CacheVersion\" SET \"CacheVersion\" = \"CacheVersion\" + 1 WHERE \"CacheTypeScopeId\" = @type", connection);
                // The enum is cast to long to match the CacheTypeScopeId parameter.
                bump.Parameters.AddWithValue("type", (long)cacheType);
                bump.ExecuteNonQuery();
            }
            // picked runs again on each poll, so callers place the agent request inside it and it
            // is repeated until its effect shows up in the database.
            await ApiFactory.WaitUntilAsync(picked, 30, "the tracker did not pick the change up");
        }

        [Fact]
        public async Task UnlicensedAgentCallsAreAllowedAndBadRequestsRefused()
        {
            // A plain GET on the test route must answer isOk true before any agent protocol call
            // is tried.
            var agent = Agent();
            Assert.True((bool)JObject.Parse(await agent.GetStringAsync("api/seslim/Test/TestApi"))["isOk"]);

            var logon = new MultiLogonRequestDto { UserSid = AliceSid, ComputerUId = "WS01-UID", ComputerName = "WS01", UserDomainFQDN = "sample.local", ComputerDomainFQDN = "sample.local", LogonUniqueId = "x-1" };
            // A well-formed logon check for alice on WS01 must be answered OK.
            var check = await AgentAsync(agent, "Session/SessionCheck", logon);
            Assert.Equal(HttpStatusCode.OK, check.Status);
            // The logon is allowed and the answer reports MFA as disabled.
            Assert.True((bool)check.Body["data"]["isLogonAllowed"]);
            Assert.False((bool)check.Body["data"]["mfaSettings"]["mfaEnabled"]);

            // The same request with a signature of "forged" is refused with 400 instead of being
            // processed.
            Assert.Equal(HttpStatusCode.BadRequest, (await AgentAsync(agent, "Session/SessionCheck", logon, signature: "forged")).Status);
            // A request whose validity ended a minute ago is refused with 400 too.
            Assert.Equal(HttpStatusCode.BadRequest, (await AgentAsync(agent, "Session/SessionCheck", logon, DateTime.UtcNow.AddMinutes(-1))).Status);

            // Events and sessions are summed in one scalar, so a single Count call covers both
            // tables.
            const string stored = "SELECT (SELECT COUNT(*) FROM \"t_Events\") + (SELECT COUNT(*) FROM \"t_Sessions\")";
            var before = Count(stored);
            var now = DateTime.UtcNow;
            var eventAdd = await AgentAsync(agent, "Event/EventAdd", new SessionPolicyDto { ComputerItem = Computer(), SessionGUID = Guid.NewGuid(), UserInformation = Alice(now, now), UserActivity = 1000 });
            Assert.Equal(HttpStatusCode.OK, eventAdd.Status);
            Assert.True((bool)eventAdd.Body["data"]["isLogonAllowed"]);
            // The event is answered as allowed, yet the test expects neither an event nor a
            // session row to be added.
            Assert.Equal(before, Count(stored));
        }

        /// <summary>The admin signs in, WS01 sends its first heartbeat and protected alice is mapped to a new policy of one remote session.</summary>
        private async Task<(HttpClient Portal, HttpClient Agent)> AliceUnderNewPolicyAsync(string name, bool interactiveLimitEnabled)
        {
            // The agent's first heartbeat is sent before the directory search and the policy
            // mapping.
            var (portal, domainGuid) = await _factory.AdminClientAsync();
            var agent = Agent();
            await AgentAsync(agent, "Computer/SendHeartBeat", Computer());
            // The search result is kept as the raw JArray so it can be sent back unchanged apart
            // from the flag set below.
            var alice = (JArray)(await PortalAsync(portal, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", new { SearchKey = "alice", DomainObjectGuid = domainGuid }))["data"]["data"];
            // Only the first search hit is marked, so the search for "alice" is expected to list
            // her first.
            alice[0]["isProtected"] = true;
            // The remote limit is always 1 and enabled; only the interactive limit's enabled flag
            // comes from the caller.
            await PortalAsync(portal, "SessionProtectionPolicy/AddSessionProtectionPolicy", new { Name = name, Description = name, RemoteLimit = 1, RemoteLimitEnabled = true, InteractiveLimit = 1, InteractiveLimitEnabled = interactiveLimitEnabled, Enabled = true });
            // Single throws when the name matches no policy or several, so each caller in one
            // fixture passes a distinct name.
            var policyId = (long)(await PortalAsync(portal, "SessionProtectionPolicy/GetAllSPPolicy"))["data"].Single(p => (string)p["name"] == name)["id"];
            // The edited search result goes out as UserList together with the policy id found
            // above.
            await PortalAsync(portal, "SessionProtectionPolicy/AddOrUpdatePolicyUserMaps", ApiFactory.Json(new JObject { ["PolicyId"] = policyId, ["UserList"] = alice }));
            return (portal, agent);
        }

        [Fact]
        public async Task HeartbeatsOfflineEventsActionsAndAgentManagement()
        {
            var (portal, domainGuid) = await _factory.AdminClientAsync();
            var agent = Agent();

            // The first heartbeat makes the computer from the directory; it is cached until the sync service writes it.
            var heartbeat = await AgentAsync(agent, "Computer/SendHeartBeat", Computer());
            // The first heartbeat is accepted and answered with a heartbeat interval of 60 in its
            // agent settings.
            Assert.True((bool)heartbeat.Body["isOk"]);
            Assert.Equal(60, (int)heartbeat.Body["data"]["agentSetting"]["heartbeatInterval"]);

            // Single needs exactly one WS01 row on the dashboard; its computerId addresses all
            // later computer actions.
            var computerId = (long)(await PortalAsync(portal, "Computer/GetAgentDashboardPaginationData", new { CurPage = 1, PageSize = 10 }))["data"]["rows"].Single(r => (string)r["computerName"] == "WS01")["computerId"];

            // Alice gets a session protection policy, then the agent sends what it collected offline: logon, lock, unlock.
            var alice = (JArray)(await PortalAsync(portal, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", new { SearchKey = "alice", DomainObjectGuid = domainGuid }))["data"]["data"];
            // These steps repeat AliceUnderNewPolicyAsync with the policy name Agents and both
            // limits enabled.
            alice[0]["isProtected"] = true;
            var policy = await PortalAsync(portal, "SessionProtectionPolicy/AddSessionProtectionPolicy", new { Name = "Agents", Description = "one session", RemoteLimit = 1, RemoteLimitEnabled = true, InteractiveLimit = 1, InteractiveLimitEnabled = true, Enabled = true });
            var policyId = (long)(await PortalAsync(portal, "SessionProtectionPolicy/GetAllSPPolicy"))["data"].Single(p => (string)p["name"] == "Agents")["id"];
            await PortalAsync(portal, "SessionProtectionPolicy/AddOrUpdatePolicyUserMaps", ApiFactory.Json(new JObject { ["PolicyId"] = policyId, ["UserList"] = alice }));

            // Logon ten minutes back keeps every event minute used below (0 to 3) in the past.
            var logonAt = DateTime.UtcNow.AddMinutes(-10);
            // All events of this interactive session share one session GUID.
            var sessionGuid = Guid.NewGuid();
            // Each event keeps the same logon time and moves only its activity and creation time
            // by the given minute.
            SessionPolicyDto Event(long activity, int minute) => new() { ComputerItem = Computer(), SessionGUID = sessionGuid, UserInformation = Alice(logonAt, logonAt.AddMinutes(minute)), UserActivity = activity, CreateDate = logonAt.AddMinutes(minute) };
            // The policy reaches the agent side through the policy cache, reloaded by CacheTrackerService once the cache version moves.
            await NextTrackerPassAsync(CacheTypeEnum.PolicyUserMaps, async () =>
            {
                // Activities 1000, 1002 and 1001 are sent at minutes 0, 1 and 2, and the batch is
                // repeated until exactly one open session exists.
                var offline = await AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 0), Event(1002, 1), Event(1001, 2) });
                Assert.True((bool)offline.Body["data"]);
                return Count("SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL") == 1;
            });
            // Exactly three events after the polling means the repeated batches left no extra
            // event rows.
            Assert.Equal(3, Count("SELECT COUNT(*) FROM \"t_Events\""));
            var open = await PortalAsync(portal, $"Computer/GetComputerOpenSessions?computerId={computerId}");
            // The portal lists one open session for WS01.
            Assert.Single((JArray)open["data"]);

            // Portal actions are queued for the computer and handed to the agent one per heartbeat.
            Assert.True((bool)(await PortalAsync(portal, "Computer/SendMessageToComputerSessions", new { ComputerIdList = new[] { computerId }, Messsage = "Backup at noon" }))["isOk"]);
            // Restart, shutdown and agent restart ask for the signed-in admin's current password.
            Assert.True((bool)(await PortalAsync(portal, "Computer/SendRestartToComputer", new { ComputerIdList = new[] { computerId }, CurrentUserPassword = "Alice#123" }))["isOk"]);
            // A wrong password is answered isOk false; the five actions counted below mean this
            // refused call queues nothing.
            Assert.False((bool)(await PortalAsync(portal, "Computer/SendShutDownToComputer", new { ComputerIdList = new[] { computerId }, CurrentUserPassword = "wrong" }))["isOk"]);
            Assert.True((bool)(await PortalAsync(portal, "Computer/SendShutDownToComputer", new { ComputerIdList = new[] { computerId }, CurrentUserPassword = "Alice#123" }))["isOk"]);
            Assert.True((bool)(await PortalAsync(portal, "Computer/SendRestartAgentToComputer", new { ComputerIdList = new[] { computerId }, CurrentUserPassword = "Alice#123" }))["isOk"]);
            // The logoff call takes a bare array of computer ids instead of an object.
            Assert.True((bool)(await PortalAsync(portal, "Computer/SendLogoffToComputerSessions", new[] { computerId }))["isOk"]);

            // Alice with a current activity time, reported as the active user in the heartbeats
            // below.
            var active = Alice(logonAt, DateTime.UtcNow);
            var seen = new List<JToken>();
            // Five heartbeats, one for each queued action.
            for (var i = 0; i < 5; i++)
                seen.AddRange((JArray)(await AgentAsync(agent, "Computer/SendHeartBeat", Computer(active))).Body["data"]["agentActionsList"]);
            // The action type ids come back in this fixed order; the message, queued first, is
            // handed out first.
            Assert.Equal(new long[] { 5004, 5002, 5003, 5005, 5001 }, seen.Select(a => (long)a["actionTypeScopeId"]));
            // The first action carries the message text that the portal sent.
            Assert.Equal("Backup at noon", (string)seen[0]["message"]);
            // Its session id 2 is the one Alice's interactive session reports in the heartbeat.
            Assert.Equal(2, (int)seen[0]["winSessionId"]);

            // HeartBeatComputerSyncService and HeartBeatUserSyncService write the cached heartbeats on their next pass.
            await ApiFactory.WaitUntilAsync(() => Count("SELECT COUNT(*) FROM \"t_Computers\" WHERE \"AgentVersion\" = '2.0.2'") + Count("SELECT COUNT(*) FROM \"t_Users\" WHERE \"IsAgentUser\"") >= 2, 90, "the heartbeat caches were not written");

            // Completing the message action by its id is answered isOk.
            var done = await AgentAsync(agent, "Action/MessageCompleted", new MessageCompletedDto { ActionId = (long)seen[0]["actionId"] });
            Assert.True((bool)done.Body["isOk"]);
            // Exactly one action row has status 6003 after the completion.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM \"t_Actions\" WHERE \"ActionStatusScopeId\" = 6003"));
            // An action id that does not exist is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await AgentAsync(agent, "Action/MessageCompleted", new MessageCompletedDto { ActionId = 999999 })).Status);

            // The ping result's first line names the computer's address 127.0.0.1.
            var ping = await PortalAsync(portal, $"Computer/SendPingToComputer?computerId={computerId}", new { });
            Assert.StartsWith("Pinging 127.0.0.1", (string)ping["data"][0]);

            // The logoff closes the session; the agent list, detail and dashboard follow.
            await AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1003, 3) });
            Assert.Equal(0, Count("SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL"));
            // A remote session is stored and listed; a heartbeat that no longer lists it ends it with its end event.
            var remoteGuid = Guid.NewGuid();
            // Remote events use session 3 and their own LogonUniqueId and GUID, so they form a
            // second session beside the closed interactive one.
            SessionPolicyDto Remote(long activity, int minute)
            {
                var user = Alice(logonAt, logonAt.AddMinutes(minute));
                (user.IsRemote, user.SessionId, user.LogonUniqueId) = (true, 3, "alice-remote-1");
                // A cached logon reports no controller GUID; it is stored once, under the cached-logon controller GUID.
                return new() { ComputerItem = Computer(), SessionGUID = remoteGuid, UserInformation = user, UserActivity = activity, CreateDate = logonAt.AddMinutes(minute), LastDcItem = new DcDto { Name = "DC01", ObjectGuid = Guid.Empty } };
            }
            // Activities 2000 and 2002 are sent at minutes 4 and 5.
            await AgentAsync(agent, "Event/OfflineEventAdd", new[] { Remote(2000, 4), Remote(2002, 5) });
            // The empty controller GUID is stored as a single domain-controller row under
            // CacheLogonGuid.
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM \"t_DomainControllers\" WHERE \"ObjectGuid\" = '{ApplicationConstants.CacheLogonGuid}'"));
            // After 2002 the only open session reports RemoteLock as its last event.
            Assert.Equal("RemoteLock", (string)(await PortalAsync(portal, $"Computer/GetComputerOpenSessions?computerId={computerId}"))["data"].Single()["sessionLastEvent"]);
            // A heartbeat without users no longer lists the remote session.
            await AgentAsync(agent, "Computer/SendHeartBeat", Computer());
            Assert.Equal(0, Count("SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL"));
            // Three events carry these codes: the two sent above plus the end event added when the
            // heartbeat dropped the session.
            Assert.Equal(3, Count("SELECT COUNT(*) FROM \"t_Events\" WHERE \"ActivityTypeScopeId\" IN (2000, 2002, 3004)"));
            var detail = await PortalAsync(portal, $"Computer/GetAgentDetail?computerId={computerId}");
            // Detail shows the 2.0.2 version from the heartbeats that listed users, and the
            // reported address.
            Assert.Equal("2.0.2", (string)detail["data"]["agentVersion"]);
            Assert.Equal("127.0.0.1", (string)detail["data"]["ipAddress"]);
            var dashboard = await PortalAsync(portal, "Dashboard/GetTotalSessionsInfo");
            // The dashboard counts the one agent that has been sending heartbeats as online.
            Assert.Equal(1, (int)dashboard["data"]["onlineAgentCount"]);

            // After a soft delete the agent dashboard lists no rows at all.
            Assert.True((bool)(await PortalAsync(portal, "Computer/SoftDeleteAgents", new[] { computerId }))["isOk"]);
            Assert.Equal(0, (int)(await PortalAsync(portal, "Computer/GetAgentDashboardPaginationData", new { CurPage = 1, PageSize = 10 }))["data"]["totalRowCount"]);
        }

        [Fact]
        public async Task SmsOneTimeCodeIsSentThroughTheGatewayAndChecked()
        {
            var (portal, _) = await _factory.AdminClientAsync();
            var agent = Agent();
            var texts = new List<string>();
            // Port 0 makes the listener pick a free loopback port; the listener is stopped right
            // away and only its port is reused for the HTTP gateway.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var gateway = new HttpListener();
            gateway.Prefixes.Add(prefix);
            gateway.Start();
            // The fake SMS gateway runs in the background until it stops listening, recording path
            // and query, body and X-Api-Key header of each request into texts under a lock, since
            // the test reads texts on another thread.
            _ = Task.Run(async () =>
            {
                while (gateway.IsListening)
                {
                    var context = await gateway.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        lock (texts) texts.Add(context.Request.Url.PathAndQuery + " " + reader.ReadToEnd() + " " + context.Request.Headers["X-Api-Key"]);
                    // NetGSM reads the first word of the answer as its status, "00" = accepted.
                    context.Response.Close(System.Text.Encoding.ASCII.GetBytes(context.Request.Url.Query.Contains("usercode=") ? "00 " + texts.Count : ""), false);
                }
            });
            // A generic provider posting JSON; <@PHONE> and <@MESSAGE> are placeholders the server
            // fills in, so the recorded text starts with /send?to= followed by the phone.
            var provider = JsonConvert.SerializeObject(new { MethodType = "POST", ApiUrl = prefix + "send?to=<@PHONE>", HttpAccept = "application/json", ContentType = "application/json", RequestBody = "{\"text\":\"<@MESSAGE>\"}" });
            Assert.True((bool)(await PortalAsync(portal, "Settings/AddOrUpdateSMSSettings", new { smsProviderEnum = 1, smsProvider = provider }))["isOk"]);
            // The logon screen's timeout (milliseconds) bounds the code's life; the agent gets it on its next heartbeat.
            Assert.True((bool)(await PortalAsync(portal, "Settings/AddOrUpdateAgentSettings", new { SecurityLevel = 8000, HeartbeatInterval = 60, MissingHeartbeat = 3, LogoffTimer = 60, LogonUITimeout = 180000, AdItemsSync = 60, Language = "en-US", OfflineTime = 60, IsValid = true }))["isOk"]);
            // WS02 sends no users and no address list; its first heartbeat returns the new agent
            // settings.
            var ws02 = new HeartBeatRequestDto("WS02", "sample.local", "Windows 11", "2.0.1", "WS02-UID", new List<UserAgentDto>(), null);
            var heartbeat = await AgentAsync(agent, "Computer/SendHeartBeat", ws02);
            Assert.Equal(180000, (int)heartbeat.Body["data"]["agentSetting"]["logonUITimeout"]);

            // Selects SMS for alice on WS02 and reads the gateway request it caused. texts.Last()
            // throws when nothing was recorded, so a missing SMS fails here. The reference code
            // must appear in that SMS, and the one-time code is taken as the first six-digit
            // number standing on its own.
            async Task<(long Id, string Code)> SelectSmsAsync()
            {
                var selected = (await AgentAsync(agent, "Mfa/UserMfaSelected", new UserMfaSelectedRequestDto { MfaOptionScopeId = 10001, UserSid = AliceSid, ComputerUId = "WS02-UID" })).Body["data"];
                string text;
                lock (texts) text = texts.Last();
                Assert.StartsWith("/send?to=", text);
                Assert.Contains((string)selected["referenceCode"], text);
                return ((long)selected["mfaValidationId"], Regex.Match(text, @"\b\d{6}\b").Value);
            }
            // Returns only the otpValidation flag of the answer.
            async Task<bool> OtpAsync(long id, string code) =>
                (bool)(await AgentAsync(agent, "Mfa/OtpPost", new OtpRequestDto { MfaValidationId = id, OtpCode = code, MfaOptionsScopeId = 10001 })).Body["data"]["otpValidation"];

            var first = await SelectSmsAsync();
            // A wrong code is rejected without closing the validation, so the right code is
            // accepted just after.
            Assert.False(await OtpAsync(first.Id, "000000"));
            Assert.True(await OtpAsync(first.Id, first.Code));

            // Three wrong codes deny the validation; the right code no longer opens it.
            var second = await SelectSmsAsync();
            Assert.NotEqual(first.Id, second.Id);
            // Three wrong codes in a row deny the validation, so its correct code is rejected
            // afterwards and one denial row with activity 4002 is logged.
            for (var i = 0; i < 3; i++)
                Assert.False(await OtpAsync(second.Id, "000000"));
            Assert.False(await OtpAsync(second.Id, second.Code));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM \"t_ActivityDeniedLogs\" WHERE \"ActivityTypeScopeId\" = 4002"));
            // An unknown validation id is answered false.
            Assert.False(await OtpAsync(999999, "000000"));

            // NetGSM and TTMesajOTP settings reach the gateway with their credentials, a form-encoded provider with its header.
            foreach (var (kind, settings, sent, header) in new[] {
                (3, (object)new { ApiUrl = prefix + "netgsm", UserName = "sl-user", Password = "sl-pass", Originator = "SAMPLE" }, "/netgsm?usercode=sl-user&password=sl-pass&gsmno=", ""),
                (4, new { ApiUrl = prefix + "otp", UserName = "sl-user", Password = "sl-pass", Originator = "SAMPLE", Token = "sl-token" }, "/otp username=sl-user&password=sl-pass&originator=SAMPLE&token=sl-token&phone=", ""),
                (1, new { MethodType = "POST", ApiUrl = prefix + "form", HttpAccept = "application/json", ContentType = "application/x-www-form-urlencoded", Header = "X-Api-Key:sl-key", RequestBody = "to=<@PHONE>&text=<@MESSAGE>" }, "/form to=", "sl-key") })
            {
                Assert.True((bool)(await PortalAsync(portal, "Settings/AddOrUpdateSMSSettings", new { smsProviderEnum = kind, smsProvider = JsonConvert.SerializeObject(settings) }))["isOk"]);
                var selected = (await AgentAsync(agent, "Mfa/UserMfaSelected", new UserMfaSelectedRequestDto { MfaOptionScopeId = 10001, UserSid = AliceSid, ComputerUId = "WS02-UID" })).Body["data"];
                string text;
                lock (texts) text = texts.Last();
                Assert.StartsWith(sent, text);
                Assert.EndsWith(" " + header, text);
                Assert.Contains((string)selected["referenceCode"], text);
                // The text is unescaped first because form and query encoding may escape
                // characters, and the code is then found the same way as before.
                Assert.True(await OtpAsync((long)selected["mfaValidationId"], Regex.Match(Uri.UnescapeDataString(text), @"\b\d{6}\b").Value));
            }
            // The gateway is stopped before the session events, which send no SMS.
            gateway.Stop();

            // Her logon and then her logoff on WS02, sent in one batch, end the validations her codes opened there.
            const string active = "SELECT COUNT(*) FROM \"t_MfaValidations\" WHERE \"IsSessionActive\"";
            Assert.NotEqual(0, Count(active));
            var at = DateTime.UtcNow.AddMinutes(-2);
            // A logon and its logoff one minute later on WS02, each with its own session GUID,
            // clear every active validation.
            await AgentAsync(agent, "Event/OfflineEventAdd", new[] { new SessionPolicyDto { ComputerItem = ws02, SessionGUID = Guid.NewGuid(), UserInformation = Alice(at, at), UserActivity = 1000, CreateDate = at },
                new SessionPolicyDto { ComputerItem = ws02, SessionGUID = Guid.NewGuid(), UserInformation = Alice(at, at.AddMinutes(1)), UserActivity = 1003, CreateDate = at.AddMinutes(1) } });
            Assert.Equal(0, Count(active));
        }

        /// <summary>
        /// Heartbeat session checks on a program and database of their own, so the counts of the tests above stay as they are.
        /// </summary>
        public class HeartbeatSessionChecks : IClassFixture<ApiFactory>
        {
            /// <summary>
            /// Outer instance built with this class's fixture, so its helpers work against that
            /// fixture.
            /// </summary>
            private readonly AgentJobTests _jobs;

            public HeartbeatSessionChecks(ApiFactory factory, ITestOutputHelper output) => _jobs = new AgentJobTests(factory, output);

            [Fact]
            public async Task NewRemoteLogonBesideAnInteractiveSessionAndSessionActionsHandedOutOnce()
            {
                // Alice may have one remote session; interactive sessions are not limited.
                var (portal, agent) = await _jobs.AliceUnderNewPolicyAsync("Remote only", false);
                // WS01 was created by the helper's first heartbeat.
                var computerId = (long)(await _jobs.PortalAsync(portal, "Computer/GetAgentDashboardPaginationData", new { CurPage = 1, PageSize = 10 }))["data"]["rows"].Single(r => (string)r["computerName"] == "WS01")["computerId"];

                var logonAt = DateTime.UtcNow.AddMinutes(-10);
                // Repeats a single interactive logon until the policy reaches the agent side and
                // one open session exists.
                await _jobs.NextTrackerPassAsync(CacheTypeEnum.PolicyUserMaps, async () =>
                {
                    await _jobs.AgentAsync(agent, "Event/OfflineEventAdd", new[] { new SessionPolicyDto { ComputerItem = Computer(), SessionGUID = Guid.NewGuid(), UserInformation = Alice(logonAt, logonAt), UserActivity = 1000, CreateDate = logonAt } });
                    return _jobs.Count("SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL") == 1;
                });

                // Her interactive session is open when she starts her first remote logon: it is within the remote limit.
                var interactive = Alice(logonAt, DateTime.UtcNow);
                // The remote logon started a minute ago as session 3, beside the open interactive
                // session 2.
                var remote = Alice(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
                (remote.IsRemote, remote.SessionId, remote.LogonUniqueId) = (true, 3, "alice-remote-1");
                // The heartbeat lists both sessions and gets a check result for each one back.
                var checks = (JArray)(await _jobs.AgentAsync(agent, "Computer/SendHeartBeat", Computer(interactive, remote))).Body["data"]["hbMultiSessionList"];
                // The remote session is allowed, being the first one within the remote limit of 1.
                Assert.True((bool)checks.Single(c => (int)c["winSessionId"] == 3)["isLogonAllowed"]);

                // A logoff queued for her session reaches the agent on the next heartbeat only.
                Assert.True((bool)(await _jobs.PortalAsync(portal, "Computer/SendLogoffToComputerSessions", new[] { computerId }))["isOk"]);
                // The first heartbeat after queuing hands out exactly one action, of type 5001.
                var first = (JArray)(await _jobs.AgentAsync(agent, "Computer/SendHeartBeat", Computer(interactive))).Body["data"]["agentActionsList"];
                Assert.Equal(5001, (long)first.Single()["actionTypeScopeId"]);
                var second = (JArray)(await _jobs.AgentAsync(agent, "Computer/SendHeartBeat", Computer(interactive))).Body["data"]["agentActionsList"];
                // The next heartbeat hands out no action, so each queued action is delivered once.
                Assert.Empty(second);
            }
        }

        /// <summary>
        /// Offline batches holding several logons of one user, on a database of their own: each
        /// logon closes the session still open before it, and the batch is stored, not failed.
        /// </summary>
        public class OfflineLogonBatches : IClassFixture<ApiFactory>
        {
            /// <summary>
            /// Outer instance built with this class's fixture, so its helpers work against that
            /// fixture.
            /// </summary>
            private readonly AgentJobTests _job;

            public OfflineLogonBatches(ApiFactory factory, ITestOutputHelper output) => _job = new AgentJobTests(factory, output);

            [Fact]
            public async Task EachLogonClosesTheSessionOpenBeforeIt()
            {
                // Both limits enabled, under the policy name Batches.
                var (portal, agent) = await _job.AliceUnderNewPolicyAsync("Batches", true);

                // Every event has its own minute; a logon carries its own logon id and session GUID.
                var start = DateTime.UtcNow.AddHours(-2);
                // logon picks the logon time, LogonUniqueId and session GUID; minute picks the
                // event time. For logon 5 the GUID is 00000005-0000-0000-0000-000000000000 and the
                // id alice-batch-5, so events of one logon share both.
                SessionPolicyDto Event(long activity, int minute, int logon)
                {
                    var user = Alice(start.AddMinutes(logon), start.AddMinutes(minute));
                    user.LogonUniqueId = "alice-batch-" + logon;
                    return new() { ComputerItem = Computer(), SessionGUID = new Guid(logon, 0, 0, new byte[8]), UserInformation = user, UserActivity = activity, CreateDate = start.AddMinutes(minute) };
                }
                const string open = "SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL";
                const string failed = "SELECT COUNT(*) FROM \"t_EventFailures\"";

                // A logon and its logoff, sent until the policy reaches the agent side.
                await _job.NextTrackerPassAsync(CacheTypeEnum.PolicyUserMaps, async () =>
                {
                    // Logon 0 and its logoff, repeated until one session row exists, so the policy
                    // is active before the batches below.
                    await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 0, 0), Event(1003, 1, 0) });
                    return _job.Count("SELECT COUNT(*) FROM \"t_Sessions\"") == 1;
                });

                // Three logons without a logoff: the first two sessions get one end event each, the third stays open.
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 2, 2), Event(1000, 3, 3), Event(1000, 4, 4) });
                // No event failure rows: the batch was stored without failing.
                Assert.Equal(0, _job.Count(failed));
                // Four sessions: logon 0 from before plus logons 2, 3 and 4.
                Assert.Equal(4, _job.Count("SELECT COUNT(*) FROM \"t_Sessions\""));
                Assert.Equal(1, _job.Count(open + " AND \"LogonUniqueId\" = 'alice-batch-4'"));
                Assert.Equal(1, _job.Count(open));
                // Three 1003 events on three different sessions: the logoff sent for logon 0 and
                // one end event each for logons 2 and 3.
                Assert.Equal(3, _job.Count("SELECT COUNT(*) FROM \"t_Events\" WHERE \"ActivityTypeScopeId\" = 1003"));
                Assert.Equal(3, _job.Count("SELECT COUNT(DISTINCT \"SessionId\") FROM \"t_Events\" WHERE \"ActivityTypeScopeId\" = 1003"));

                // A logoff before the second of two later logons does not keep the second open.
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 5, 5), Event(1003, 6, 5), Event(1000, 7, 7), Event(1000, 8, 8) });
                Assert.Equal(0, _job.Count(failed));
                Assert.Equal(1, _job.Count(open + " AND \"LogonUniqueId\" = 'alice-batch-8'"));
                Assert.Equal(1, _job.Count(open));

                // The open session was stored under another domain than the computer's (a user from a trusted
                // domain); the next logon still closes it.
                _job.Count("INSERT INTO \"t_Domains\" (\"ObjectGUID\", \"ObjectSID\", \"NetBIOS\", \"FQDN\", \"Port\", \"TLS\", \"AdAuthentication\", \"IsDeleted\", \"CreatedAt\", \"CreatedBy\") " +
                    "VALUES (gen_random_uuid(), 'S-1-5-21-1-2-3', 'TRUSTED', 'trusted.local', 389, false, false, 0, now(), gen_random_uuid()) RETURNING \"Id\"");
                // Moves the open session of logon 8 to the newest domain, so it differs from the
                // computer's domain.
                _job.Count("WITH s AS (UPDATE \"t_Sessions\" SET \"DomainId\" = (SELECT MAX(\"Id\") FROM \"t_Domains\") WHERE \"SessionEnd\" IS NULL RETURNING 1) SELECT COUNT(*) FROM s");
                // Logon 9 still closes logon 8 and stays the only open session.
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 9, 9) });
                Assert.Equal(0, _job.Count(failed));
                Assert.Equal(1, _job.Count(open + " AND \"LogonUniqueId\" = 'alice-batch-9'"));
                Assert.Equal(1, _job.Count(open));

                // A lock after two more logons is stored once, on the session it came from, not on the ones ended before.
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 10, 10), Event(1000, 11, 11), Event(1002, 12, 11) });
                Assert.Equal(0, _job.Count(failed));
                // The lock is stored exactly once, on logon 11's session.
                Assert.Equal(1, _job.Count("SELECT COUNT(*) FROM \"t_Events\" e JOIN \"t_Sessions\" s ON s.\"Id\" = e.\"SessionId\" WHERE e.\"ActivityTypeScopeId\" = 1002 AND s.\"LogonUniqueId\" = 'alice-batch-11'"));
                Assert.Equal(1, _job.Count("SELECT COUNT(*) FROM \"t_Events\" WHERE \"ActivityTypeScopeId\" = 1002"));

                // The same logon sent twice and then its logoff: only the repeated logon is dropped, the logoff ends the session.
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { Event(1000, 13, 13), Event(1000, 13, 13), Event(1003, 14, 13) });
                Assert.Equal(0, _job.Count(open));

                // Her logon on WS02 in the same second as her stored logon on WS01 is a session of its own.
                var other = Event(1000, 13, 12);
                // Moving it to WS02 with its own UID makes it a separate session, left open as
                // alice-batch-12.
                other.ComputerItem = new("WS02", "sample.local", "Windows 11", "2.0.1", "WS02-UID", new List<UserAgentDto>(), null);
                await _job.AgentAsync(agent, "Event/OfflineEventAdd", new[] { other });
                Assert.Equal(1, _job.Count(open + " AND \"LogonUniqueId\" = 'alice-batch-12'"));
            }
        }
    }
}

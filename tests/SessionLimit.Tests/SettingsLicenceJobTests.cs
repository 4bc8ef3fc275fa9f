/*
 * Runs the settings, syslog, scope, release-note and licence endpoints over HTTP against the real
 * program, then checks the replies, the stored settings JSON and what reaches small loopback
 * servers the tests start. Each test takes a client from the shared ApiFactory, which is logged in
 * as admin, logged in as root, or anonymous. Some tests also write rows straight into the
 * PostgreSQL tables first. StartGateway, StartSmtpServer, ReadUdp and ReadTcp each return a task
 * that completes once the program has sent its SMS, mail or syslog line. That lets a test trigger
 * the request first and then await what was received.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The settings screens and what they drive (test mail, test SMS, syslog), scopes, release notes
    /// and the licence page, run over HTTP against the real program.
    /// </summary>
    public class SettingsLicenceJobTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Relative route prefix, resolved against the base address of each client that ApiFactory
        /// creates.
        /// </summary>
        private const string Settings = "api/seslim/web/Settings/";
        private readonly ApiFactory _factory;

        /// <summary>
        /// With IClassFixture, xUnit builds one ApiFactory for the whole class, so every test here
        /// shares the same program instance and database.
        /// </summary>
        public SettingsLicenceJobTests(ApiFactory factory) => _factory = factory;

        /// <summary>
        /// Parses the body whatever the status code, so tests can read "message" and "isOk" from
        /// error replies as well.
        /// </summary>
        private static async Task<JObject> Body(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

        private async Task<JObject> SavedSettings(string guid)
        {
            // Uses a fresh client with no login, which shows that reading settings by GUID needs
            // no authentication.
            var body = JObject.Parse(await _factory.CreateClient().GetStringAsync($"{Settings}GetSettingsByGuid?settingsGuid={guid}"));
            // The stored settings come back as a JSON string inside "data.json", so it is parsed a
            // second time into an object.
            return JObject.Parse((string)body["data"]["json"]);
        }

        [Fact]
        public async Task SettingsSavedThroughThePortalAreReadBackAnonymouslyByGuid()
        {
            // The domain GUID that comes with the admin client is not needed in this test.
            var (admin, _) = await _factory.AdminClientAsync();

            var agent = await admin.PostAsJsonAsync(Settings + "AddOrUpdateAgentSettings", new { HeartbeatInterval = 42, Language = "tr-TR", IsValid = true });
            // The message is "updated" here but "added" for server settings below, so the agent
            // settings record must exist before this call while the server settings record must
            // not.
            Assert.Equal("The record was updated.", (string)(await Body(agent))["message"]);
            // Each AddOrUpdate call is checked by reading back the fixed settings GUID for that
            // kind and comparing one submitted field.
            Assert.Equal(42, (int)(await SavedSettings("4AB66F72-6474-4AEC-8591-3D58690B087E"))["HeartbeatInterval"]);

            var server = await admin.PostAsJsonAsync(Settings + "AddOrUpdateServerSettings", new { DataAge = 30, Period = 7 });
            Assert.Equal("The record was added.", (string)(await Body(server))["message"]);
            Assert.Equal(30, (int)(await SavedSettings("11DBA59A-7D98-4056-AD40-EF41F1B801BD"))["DataAge"]);

            await admin.PostAsJsonAsync(Settings + "AddOrUpdateEventGrooming", new { DataAge = 90, NumberOfRecordsToBeDeleted = 500 });
            Assert.Equal(500, (int)(await SavedSettings("F594716F-30D5-460A-8BD6-CEFF867FF132"))["NumberOfRecordsToBeDeleted"]);
            await admin.PostAsJsonAsync(Settings + "AddOrUpdateSessionGrooming", new { DataAge = 14, Disabled = true });
            Assert.True((bool)(await SavedSettings("DD398448-5CC5-4F5F-9573-0B6C0F9F3492"))["Disabled"]);

            await admin.PostAsJsonAsync(Settings + "AddOrUpdateNotificationSettings", new { ServerName = "127.0.0.1", Port = 25, FromTo = "sl@sample.local", UserPassword = "Mail#1" });
            var notification = await SavedSettings("3E0DDCA5-E1DF-40A4-961F-35DDE58DD33E");
            Assert.Equal("127.0.0.1", (string)notification["ServerName"]);
            // The saved password must differ from the submitted one, so the program does not store
            // the value as it was posted.
            Assert.NotEqual("Mail#1", (string)notification["UserPassword"]);

            // General notification settings are posted as an array and stored as a JSON array, so
            // they are parsed with JArray rather than through SavedSettings.
            await admin.PostAsJsonAsync(Settings + "AddOrUpdateGeneralNotificationSettings", new[] { new { MultilogonMessage = "Too many sessions", LanguageCode = "en-US" } });
            Assert.Equal("Too many sessions", (string)JArray.Parse((string)JObject.Parse(await _factory.CreateClient().GetStringAsync($"{Settings}GetSettingsByGuid?settingsGuid=57125B75-208E-4341-A327-4D0590770A55"))["data"]["json"])[0]["MultilogonMessage"]);

            await admin.PostAsJsonAsync(Settings + "AddOrUpdateTeamsSettings", new { DisplayName = "SL", WebhookAddress = "http://127.0.0.1/hook", IsActive = true });
            Assert.Equal("http://127.0.0.1/hook", (string)(await SavedSettings("17A488F3-7968-4BF2-AD6D-B1BD27BE4C4C"))["WebhookAddress"]);

            await admin.PostAsJsonAsync(Settings + "AddOrUpdatePortal2FASettings", new { FailedAttempt = 3, ResetTimeoutMinute = 10 });
            Assert.Equal(3, (int)(await SavedSettings("BF0FE601-31FF-4F22-A00B-AD4904591D8B"))["FailedAttempt"]);

            await admin.PostAsJsonAsync(Settings + "AddOrUpdateSmsTextSettings", new { smsText = "Code: <@CODE>" });
            // The placeholder in the SMS text is stored literally, not replaced at save time.
            Assert.Equal("Code: <@CODE>", (string)(await SavedSettings("279A5F6D-D81B-4874-A372-F861E87AFE6E"))["smsText"]);

            // An unknown GUID gets 400 with "No record was found." rather than an empty success.
            var unknown = await _factory.CreateClient().GetAsync($"{Settings}GetSettingsByGuid?settingsGuid={Guid.NewGuid()}");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("No record was found.", (string)(await Body(unknown))["message"]);
        }

        [Fact]
        public async Task SmsSettingsAreSavedAndReadAndTestSmsReachesTheGateway()
        {
            var (admin, _) = await _factory.AdminClientAsync();
            // Before any SMS settings are saved, the endpoint succeeds and returns null data
            // instead of an error.
            var empty = await Body(await admin.GetAsync(Settings + "GetSMSSettings"));
            Assert.True((bool)empty["isOk"]);
            Assert.Equal(JTokenType.Null, empty["data"].Type);

            var (prefix, received) = StartGateway();
            // The provider is posted as a JSON string whose RequestBody holds the <@PHONE> and
            // <@MESSAGE> placeholders that are filled in at send time.
            var provider = new JObject { ["MethodType"] = "POST", ["ApiUrl"] = prefix + "send", ["ContentType"] = "application/json", ["HttpAccept"] = "application/json", ["RequestBody"] = "{\"to\":\"<@PHONE>\",\"text\":\"<@MESSAGE>\"}" };
            var saved = await admin.PostAsJsonAsync(Settings + "AddOrUpdateSMSSettings", new { smsProviderEnum = 1, smsProvider = provider.ToString() });
            Assert.Equal("The record was added.", (string)(await Body(saved))["message"]);
            var read = await Body(await admin.GetAsync(Settings + "GetSMSSettings"));
            Assert.Equal(1, (int)read["data"]["smsProviderEnum"]);
            // On read the provider comes back as a nested object with camel-cased names, not as
            // the string that was posted.
            Assert.Equal(prefix + "send", (string)read["data"]["smsProvider"]["apiUrl"]);

            // The settings just read are posted back as the body, and the phone number goes in the
            // query string.
            var wrongNumber = await admin.PostAsync(Settings + "SendTestSMS?PhoneNumber=12", ApiFactory.Json(read["data"]));
            Assert.Equal("The user's phone number in the directory is missing or invalid.", (string)(await Body(wrongNumber))["message"]);

            var sent = await admin.PostAsync(Settings + "SendTestSMS?PhoneNumber=0532 111 22 33", ApiFactory.Json(read["data"]));
            Assert.True((bool)(await Body(sent))["isOk"]);
            // The gateway must get the template with both placeholders filled in. For "0532 111 22
            // 33" the spaces and the leading zero are dropped, giving "5321112233", and the
            // message is the fixed test text.
            Assert.Equal("{\"to\":\"5321112233\",\"text\":\"SessionLimit test SMS\"}", await received);
        }

        [Fact]
        public async Task TestMailGoesToTheSmtpServerFromTheForm()
        {
            var (admin, _) = await _factory.AdminClientAsync();
            // The fake server's port is passed in the form below; it is never saved as a setting.
            var (port, mail) = StartSmtpServer();

            // Without baseSettings the program has no server to use and answers 400.
            var noServer = await admin.PostAsJsonAsync(Settings + "SendTestMail", new { MailAddr = "bob@sample.local" });
            Assert.Equal(HttpStatusCode.BadRequest, noServer.StatusCode);
            Assert.Equal("Please check the notification settings.", (string)(await Body(noServer))["message"]);

            var sent = await admin.PostAsJsonAsync(Settings + "SendTestMail", new { MailAddr = "bob@sample.local", baseSettings = new { ServerName = "127.0.0.1", Port = port, FromTo = "sl@sample.local" } });
            Assert.True((bool)(await Body(sent))["isOk"]);
            // The dialogue holds only the client's lines: the commands, then the headers and body
            // sent after DATA. This is why the Subject header can be found in it.
            var dialogue = await mail;
            Assert.Contains("MAIL FROM:<sl@sample.local>", dialogue);
            Assert.Contains("RCPT TO:<bob@sample.local>", dialogue);
            Assert.Contains("Subject: SessionLimit test mail", dialogue);
        }

        [Fact]
        public async Task SyslogServersGetTheTestAndTheChosenLoggedOperationsInTheirFormat()
        {
            var (admin, domainGuid) = await _factory.AdminClientAsync();
            // No syslog server is configured yet, so the test endpoint reports that no record was
            // found.
            Assert.Equal("No record was found.", (string)(await Body(await admin.GetAsync(Settings + "SyslogTest")))["message"]);

            // Binding to port 0 lets the OS pick a free port, which is read back just below.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var tcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            // The UDP listener's port is saved with Protocol 13002 and Format 14001, and the TCP
            // listener's port with 13001 and 14002. The assertions below show which wire format
            // each pairing must produce.
            await admin.PostAsJsonAsync(Settings + "AddOrUpdateSyslogSettings", new { ServerAdress = "127.0.0.1", Port = udpPort, Protocol = 13002, Format = 14001 });
            await admin.PostAsJsonAsync(Settings + "AddOrUpdateSyslogSettings", new { ServerAdress = "127.0.0.1", Port = tcpPort, Protocol = 13001, Format = 14002 });

            // The TCP accept is started before the request. That way the connection is taken while
            // the HTTP call is still running, and the 10-second limit in ReadTcp bounds the wait.
            var tcpTest = ReadTcp(tcp);
            var test = await Body(await admin.GetAsync(Settings + "SyslogTest"));
            Assert.True((bool)test["isOk"]);
            // One entry is expected for each configured server.
            Assert.Equal(2, ((JArray)test["data"]).Count);
            // UDP expects a BSD-style line: the <14> priority, a "Mmm dd hh:mm:ss" time, the host
            // and the text. TCP expects the versioned form: "<14>1 ", an ISO timestamp, the host,
            // the app name, a numeric process id, message id 1, "-" for no structured data, and
            // then the text.
            Assert.Matches(@"^<14>\w{3} [ \d]\d \d\d:\d\d:\d\d \S+: SessionLimit syslog test$", await ReadUdp(udp));
            Assert.Matches(@"^<14>1 \d{4}-\d\d-\d\dT[\d:.]+\S* \S+ SessionLimit \d+ 1 - SessionLimit syslog test$", await tcpTest);

            var scopes = (await Body(await admin.GetAsync(Settings + "GetLogSettingsScopes")))["data"];
            // "$..key" collects every "key" at any depth of the scope tree, so nested scopes count
            // too.
            Assert.Contains(scopes.SelectTokens("$..key").Select(k => (string)k), k => k == "16011-1");
            await admin.PostAsJsonAsync(Settings + "AddOrUpdateSyslogMessageSettings", new[] { "16011-1", "16039-1" });
            // The chosen operations come back in the same order they were saved.
            Assert.Equal(new[] { "16011-1", "16039-1" }, (await Body(await admin.GetAsync(Settings + "GetSyslogMessageSettings")))["data"].Select(k => (string)k));

            tcpTest = ReadTcp(tcp);
            // Adding a policy is one of the chosen logged operations. It should reach both
            // servers, with a line ending in the acting account name and the PS-102 code.
            await admin.PostAsJsonAsync("api/seslim/web/SessionProtectionPolicy/AddSessionProtectionPolicy", new { Name = "Syslogged", RemoteLimit = 1, RemoteLimitEnabled = true, Enabled = true });
            var policyMessage = await ReadUdp(udp);
            Assert.StartsWith("<14>", policyMessage);
            Assert.EndsWith("SamAccountName: alice, PS-102", policyMessage);
            Assert.Matches(@"^<14>1 .* SamAccountName: alice, PS-102$", await tcpTest);

            tcpTest = ReadTcp(tcp);
            // A login through a fresh client is also a chosen operation, and it is logged with the
            // US-7 code.
            await ApiFactory.LoginAsync(_factory.CreateClient(), new { SamAccountName = "alice", Password = "Alice#123", DomainNetBios = "SAMPLE", DomainGuid = domainGuid });
            Assert.Contains("SamAccountName: alice, US-7", await ReadUdp(udp));
            // The content of the TCP copy is not checked; this await only makes sure the TCP
            // server also received it within the time limit.
            await tcpTest;

            // The configured servers are stored as a JSON array under a fixed settings GUID. Each
            // entry has a SyslogGUID that the delete call takes.
            var servers = JArray.Parse((string)JObject.Parse(await _factory.CreateClient().GetStringAsync($"{Settings}GetSettingsByGuid?settingsGuid=FFBE5253-FDBE-4634-9EEC-647D329BE867"))["data"]["json"]);
            var deleted = await admin.PostAsync($"{Settings}DeleteSyslogSetting?syslogSetting={servers[1]["SyslogGUID"]}", null);
            Assert.Equal("The record was deleted.", (string)(await Body(deleted))["message"]);
            // After one server is deleted, the test message goes to the single server that
            // remains.
            Assert.Single((JArray)(await Body(await admin.GetAsync(Settings + "SyslogTest")))["data"]);
            var unknown = await admin.PostAsync($"{Settings}DeleteSyslogSetting?syslogSetting={Guid.NewGuid()}", null);
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("No record was found.", (string)(await Body(unknown))["message"]);
            // The TCP listener was not declared with using, so it is stopped here.
            tcp.Stop();
        }

        [Fact]
        public async Task ScopesAreListedUnderTheirParent()
        {
            var client = _factory.CreateClient();
            var protocols = await Body(await client.GetAsync("api/seslim/web/Scope/GetListByParentCodeId?pParentId=13000"));
            // The IDs are sorted before comparing, so the order the endpoint returns them in does
            // not matter.
            Assert.Equal(new[] { 13001L, 13002L, 13003L }, protocols["data"].Select(s => (long)s["id"]).OrderBy(i => i));
            Assert.All(protocols["data"], s => Assert.Equal(13000, (long)s["parentId"]));

            // A parent with no children is reported as a failed operation with status 400, not as
            // an empty list.
            var none = await client.GetAsync("api/seslim/web/Scope/GetListByParentCodeId?pParentId=42");
            Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
            Assert.Equal("The operation failed.", (string)(await Body(none))["message"]);
        }

        [Fact]
        public async Task ReleaseNotesAreThoseOfTheVersionAndCulture()
        {
            var client = _factory.CreateClient();
            using (var connection = new NpgsqlConnection(_factory.ConnectionString))
            {
                connection.Open();
                // Only the first row should match. The second has another culture, the third has
                // IsDeleted set to 1, and the fourth has an older version.
                foreach (var (version, culture, text, deleted) in new[] { ("2.1.0", "en-US", "Faster sign-in", 0), ("2.1.0", "tr-TR", "Daha hızlı giriş", 0), ("2.1.0", "en-US", "Withdrawn", 1), ("2.0.0", "en-US", "Older", 0) })
                {
                    // The same GUID is used for RowGuid and CreatedBy; both only need to be some
                    // GUID value.
                    using var insert = new NpgsqlCommand("INSERT INTO \"t_ReleaseNotes\" (\"RowGuid\", \"ReleasedVersion\", \"CultureName\", \"Description\", \"IsDeleted\", \"CreatedAt\", \"CreatedBy\") VALUES (@g, @v, @c, @d, @x, now(), @g)", connection);
                    insert.Parameters.AddWithValue("g", Guid.NewGuid());
                    insert.Parameters.AddWithValue("v", version);
                    insert.Parameters.AddWithValue("c", culture);
                    insert.Parameters.AddWithValue("d", text);
                    insert.Parameters.AddWithValue("x", deleted);
                    insert.ExecuteNonQuery();
                }
            }
            var root = await _factory.RootClientAsync();

            // The culture is sent in lower case, yet "en-US" rows still match, so the lookup
            // ignores case; the reply holds just the description strings.
            var notes = await Body(await root.PostAsJsonAsync("api/seslim/web/ReleaseNotes/GetReleaseNotes", new { Version = "2.1.0", CultureName = "en-us" }));
            Assert.Equal(new[] { "Faster sign-in" }, notes["data"].Select(n => (string)n));
        }

        [Fact]
        public async Task EveryLicenceJobEndsAtTheLicenceCheck()
        {
            var root = await _factory.RootClientAsync();
            var machineId = await Body(await root.GetAsync("api/seslim/web/License/GetMachineId"));
            // The machine ID only has to parse as a GUID.
            Assert.True(Guid.TryParse((string)machineId["data"], out _));

            // A form with no file part gets a different message than a file whose contents fail
            // the licence check.
            var noFile = await root.PostAsync("api/seslim/web/License/OfflineLicenseUpload", new MultipartFormDataContent { { new StringContent("x"), "note" } });
            Assert.Equal("No valid licence was found.", (string)(await Body(noFile))["message"]);
            var form = new MultipartFormDataContent { { new StringContent("{\"LicenseData1\":\"abc\",\"CustomerEmail\":\"it@sample.local\"}"), "file", "licence.json" } };
            var upload = await root.PostAsync("api/seslim/web/License/OfflineLicenseUpload", form);
            Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
            Assert.Equal("No licence.", (string)(await Body(upload))["message"]);

            var login = await Body(await root.PostAsJsonAsync("api/seslim/web/License/OnlineLicenseLogin", new { Email = "it@sample.local", Password = "pw" }));
            Assert.False((bool)login["isOk"]);
            Assert.Equal("No licence.", (string)login["message"]);

            Assert.Equal("No valid licence was found.", (string)(await Body(await root.GetAsync("api/seslim/web/License/GetOnlineLicenseInfo")))["message"]);
            // With no licence settings stored, the grooming job reports failure.
            Assert.False((bool)(await Body(await root.GetAsync("api/seslim/web/License/OnlineLicenseCheckGrooming")))["isOk"]);

            // No endpoint stores licence settings unless the check passes, so the row is written here.
            using (var connection = new NpgsqlConnection(_factory.ConnectionString))
            {
                connection.Open();
                using var insert = new NpgsqlCommand("INSERT INTO \"t_Settings\" (\"RowGUID\", \"SettingsName\", \"JSON\", \"IsDeleted\", \"CreatedAt\", \"CreatedBy\") VALUES ('FACA70B5-2488-4C8F-BCB6-96A37BB8EAC4', 'LicenseSettings', @json, 0, now(), @by)", connection);
                insert.Parameters.AddWithValue("json", "{\"SelectedLicenseType\":15001,\"OnlineLicense\":{\"CustomerEmail\":\"it@sample.local\",\"CustomerPassword\":\"pw\"}}");
                insert.Parameters.AddWithValue("by", Guid.NewGuid());
                insert.ExecuteNonQuery();
            }
            // With the stored settings holding only online licence data, the offline info still
            // reports that no valid licence was found.
            var offline = await root.GetAsync("api/seslim/web/License/GetOfflineLicenseInfo");
            Assert.Equal(HttpStatusCode.BadRequest, offline.StatusCode);
            Assert.Equal("No valid licence was found.", (string)(await Body(offline))["message"]);
            foreach (var job in new[] { "GetOnlineLicenseInfo", "GetOnlineLicenseCustomerInfo" })
            {
                // Both online jobs now get past the settings lookup and are refused by the licence
                // check itself.
                var refused = await root.GetAsync("api/seslim/web/License/" + job);
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Equal("No licence.", (string)(await Body(refused))["message"]);
            }
            // An anonymous client can call the grooming job. It answers 200 but with isOk false.
            var grooming = await _factory.CreateClient().GetAsync("api/seslim/web/License/OnlineLicenseCheckGrooming");
            Assert.Equal(HttpStatusCode.OK, grooming.StatusCode);
            Assert.False((bool)(await Body(grooming))["isOk"]);

            using (var connection = new NpgsqlConnection(_factory.ConnectionString))
            {
                connection.Open();
                using var update = new NpgsqlCommand("UPDATE \"t_Settings\" SET \"JSON\" = @json WHERE \"RowGUID\" = 'FACA70B5-2488-4C8F-BCB6-96A37BB8EAC4'", connection);
                // Switching the same row to offline data makes the offline info reach the licence
                // check, so the message changes to "No licence.".
                update.Parameters.AddWithValue("json", "{\"SelectedLicenseType\":15002,\"OfflineLicense\":{\"LicenseData1\":\"abc\"}}");
                update.ExecuteNonQuery();
            }
            Assert.Equal("No licence.", (string)(await Body(await root.GetAsync("api/seslim/web/License/GetOfflineLicenseInfo")))["message"]);
        }

        private static int FreePort()
        {
            // HttpListener needs a concrete port in its prefix, so one is taken from port 0 and
            // released at once for the gateway to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A one-request HTTP SMS gateway on loopback; the task gives the body it received.</summary>
        private static (string Prefix, Task<string> Body) StartGateway()
        {
            // HttpListener prefixes must end with "/"; the caller adds "send" after it to form the
            // API URL.
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return (prefix, Task.Run(async () =>
            {
                // Exactly one request is served. The listener then answers 200 and stops, and the
                // task's result is the raw request body.
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 200;
                context.Response.Close();
                listener.Stop();
                return body;
            }));
        }

        /// <summary>A one-mail SMTP server on loopback; the task gives the client's side of the dialogue.</summary>
        private static (int Port, Task<string> Dialogue) StartSmtpServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return (((IPEndPoint)listener.LocalEndpoint).Port, Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var dialogue = new StringBuilder();
                // The 220 greeting is sent first because an SMTP client waits for it before
                // sending any command.
                await writer.WriteLineAsync("220 localhost");
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    dialogue.AppendLine(line);
                    // DATA gets 354. Every other command gets 250, and QUIT gets 221 and ends the
                    // loop.
                    if (line.StartsWith("DATA"))
                    {
                        await writer.WriteLineAsync("354 go on");
                        // The mail body is read until the lone "." line or the end of the stream;
                        // the "." itself is not recorded.
                        for (string data; (data = await reader.ReadLineAsync()) != "." && data != null;)
                            dialogue.AppendLine(data);
                        await writer.WriteLineAsync("250 queued");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        await writer.WriteLineAsync("221 bye");
                        break;
                    }
                    else
                        await writer.WriteLineAsync("250 OK");
                }
                listener.Stop();
                return dialogue.ToString();
            }));
        }

        private static async Task<string> ReadUdp(UdpClient udp)
        {
            // WaitAsync throws TimeoutException after 10 seconds, so a missing datagram fails the
            // test instead of hanging it.
            var received = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            return Encoding.UTF8.GetString(received.Buffer);
        }

        /// <summary>One syslog message over TCP: the sender connects, writes and closes.</summary>
        private static async Task<string> ReadTcp(TcpListener listener)
        {
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // Reading to the end of the stream depends on the sender closing the connection after
            // its single message.
            return await new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEndAsync();
        }
    }
}

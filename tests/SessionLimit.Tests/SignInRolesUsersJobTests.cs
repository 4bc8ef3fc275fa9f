/*
 * Integration tests that drive the portal's web API through the in-process server from ApiFactory
 * and then check both the JSON answers and the PostgreSQL tables behind them. CallAsync,
 * LoginAsync and Client send requests under the "api/seslim/web/" prefix. Scalar runs raw SQL on
 * the fixture's connection string, both to read results and to change state the API does not
 * expose. All tests in the class share one ApiFactory, so settings a test changes (Portal 2FA
 * switches, SMS text rows) are put back in finally blocks, leaving captcha on for later tests. The
 * users test also plays the agent side: it posts a heartbeat and offline events through AgentAsync
 * until sessions are stored. The nested class gets an ApiFactory of its own and reuses the outer
 * helpers through an outer instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using OtpNet;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using Xunit;
using Xunit.Abstractions;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The portal's sign-in (root, directory users, captcha switch, SMS and authenticator second
    /// step, the login-failure log), role management and the role checks of SLAuthorize, and the
    /// user management endpoints.
    /// </summary>
    public class SignInRolesUsersJobTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Role GUIDs written in upper case; the tests compare them with ToLower() because tokens
        /// and role lists carry them in lower case.
        /// </summary>
        private const string PoliciesEdit = "9D8F8215-6792-4326-B478-ADAE0625D786";
        private const string UserTypeEdit = "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628";
        private const string SuperAdmin = "C74BD85D-679A-4748-96B1-B427C92E0691";
        /// <summary>
        /// One fixture instance serves every test in this class, so server, database and settings
        /// state carry over from test to test.
        /// </summary>
        private readonly ApiFactory _factory;
        /// <summary>
        /// xUnit's per-test output; each login and agent call is written here so a failed assertion
        /// can be traced back to the server's answer.
        /// </summary>
        private readonly ITestOutputHelper _output;

        public SignInRolesUsersJobTests(ApiFactory factory, ITestOutputHelper output)
        {
            _factory = factory;
            _output = output;
        }

        /// <summary>
        /// Sends to "api/seslim/web/" + path through ApiFactory.SendAsync and keeps the status code
        /// together with the body.
        /// </summary>
        private async Task<(HttpStatusCode Status, JObject Body)> CallAsync(HttpClient client, string path, object body = null)
        {
            var (status, text) = await ApiFactory.SendAsync(client, "api/seslim/web/" + path, body, _output);
            // Only a body starting with '{' is parsed. An empty or non-object body, such as an
            // empty 401, becomes an empty JObject, so Body["message"] reads as null instead of
            // throwing.
            return (status, text.Length == 0 || text[0] != '{' ? new JObject() : JObject.Parse(text));
        }

        /// <summary>
        /// First sign-in step when option is 0 and otp is null. Tests pass an option and then an
        /// OTP to reach the second step. The NetBIOS name is always "SAMPLE"; the domain GUID
        /// decides which domain is used.
        /// </summary>
        private async Task<JObject> LoginAsync(HttpClient client, string user, string password, string domainGuid, long option = 0, string otp = null)
        {
            var login = await ApiFactory.LoginAsync(client, new { SamAccountName = user, Password = password, DomainNetBios = "SAMPLE", DomainGuid = domainGuid, OptionScopeId = option, OTP = otp });
            _output.WriteLine($"login {user} -> {login}");
            return login;
        }

        /// <summary>
        /// Gives each token its own client, because the Authorization header is set on that
        /// client's DefaultRequestHeaders and would otherwise leak into other calls.
        /// </summary>
        private HttpClient Client(string token)
        {
            var client = _factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", token);
            return client;
        }

        /// <summary>The role GUIDs of a token's "role" claim.</summary>
        private static List<string> TokenRoles(string token)
        {
            // The middle JWT segment is base64url. Swapping '-' and '_' for '+' and '/' and
            // padding to a multiple of four makes it plain base64. A 10-character payload gets (4
            // - 10 % 4) % 4 = 2 '=' signs; a 12-character one gets (4 - 0) % 4 = 0.
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
            // A token with one role carries the claim as a string and one with several carries it
            // as an array; both become a list.
            return claims["role"] is JArray roles ? roles.Select(r => (string)r).ToList() : new List<string> { (string)claims["role"] };
        }

        /// <summary>
        /// Opens a fresh connection for each statement and disposes it on return. It gives the
        /// first column of the first row, or null for UPDATE and other statements that return no
        /// rows.
        /// </summary>
        private object Scalar(string sql)
        {
            using var connection = new NpgsqlConnection(_factory.ConnectionString);
            connection.Open();
            return new NpgsqlCommand(sql, connection).ExecuteScalar();
        }

        /// <summary>
        /// Returns the data.data array of directory objects matching the key in that domain. The
        /// roles test passes these tokens unchanged to RoleAssignment.
        /// </summary>
        private async Task<JToken> SearchAsync(HttpClient client, string key, string domainGuid) =>
            (await CallAsync(client, "Role/GetDomainUser", new { SearchKey = key, DomainObjectGuid = domainGuid })).Body["data"]["data"];

        /// <summary>
        /// Covers root and directory sign-ins and their refusals, then counts the failure-log rows
        /// those attempts wrote.
        /// </summary>
        [Fact]
        public async Task RootAndDirectoryUsersSignInAndEveryAttemptIsLogged()
        {
            // Only the domain GUID is used here; the admin client is discarded.
            var (_, domainGuid) = await _factory.AdminClientAsync();
            var client = _factory.CreateClient();

            // Root signs in with no domain fields at all, and its token carries exactly one role.
            var root = await ApiFactory.LoginAsync(client, new { SamAccountName = "root", Password = ApiFactory.RootPassword });
            Assert.Equal(new[] { SuperAdmin.ToLower() }, TokenRoles((string)root["data"]["data"]));
            var wrongRoot = await ApiFactory.LoginAsync(client, new { SamAccountName = "root", Password = "nope" });
            Assert.Equal(MessageConstants.UsernamePasswordIncorrect, (string)wrongRoot["message"]);
            // A user name made only of a space is refused with the InformationToLogin message and
            // code "-1".
            var empty = await ApiFactory.LoginAsync(client, new { SamAccountName = " ", Password = "x" });
            Assert.Equal((MessageConstants.InformationToLogin, "-1"), ((string)empty["message"], (string)empty["code"]));

            // A directory user without a role gets a token with the plain "user" role.
            var administrator = await LoginAsync(client, "administrator", "Passw0rd!", domainGuid);
            Assert.True((bool)administrator["data"]["isLogin"]);
            Assert.Equal(new[] { "f11e355b-9c42-4c8a-83eb-b9f3f9f65734" }, TokenRoles((string)administrator["data"]["data"]));
            // DOMAIN\user and user@upn find the domain themselves; an unknown domain does not.
            Assert.True((bool)(await ApiFactory.LoginAsync(client, new { SamAccountName = "SAMPLE\\administrator", Password = "Passw0rd!" }))["data"]["isLogin"]);
            Assert.True((bool)(await ApiFactory.LoginAsync(client, new { SamAccountName = "administrator@sample.local", Password = "Passw0rd!" }))["data"]["isLogin"]);
            Assert.Equal(MessageConstants.DomainNotFound, (string)(await ApiFactory.LoginAsync(client, new { SamAccountName = "NOPE\\administrator", Password = "Passw0rd!" }))["message"]);
            // A well-formed but unknown domain GUID is refused the same way as an unknown NetBIOS
            // prefix.
            Assert.Equal(MessageConstants.DomainNotFound, (string)(await LoginAsync(client, "administrator", "Passw0rd!", Guid.NewGuid().ToString()))["message"]);
            // A wrong password and a disabled account are refused by the directory.
            Assert.False((bool)(await LoginAsync(client, "administrator", "wrong", domainGuid))["isOk"]);
            Assert.False((bool)(await LoginAsync(client, "carol", "Carol#123", domainGuid))["isOk"]);

            // Counts log rows by user name and reason code. The exact counts tie each refused
            // attempt above to one row. The "NOPE\administrator" attempt is logged under the name
            // as typed, prefix included.
            long Failures(string user, long reason) => (long)Scalar($"SELECT COUNT(*) FROM \"t_LoginFailureLog\" WHERE \"Username\" = '{user}' AND \"FailureReasonId\" = {reason}");
            Assert.Equal(1, Failures("root", 17001));
            Assert.Equal(1, Failures("administrator", 17001));
            Assert.Equal(1, Failures("carol", 17001));
            Assert.Equal(1, Failures("administrator", 17008));
            Assert.Equal(1, Failures("NOPE\\administrator", 17008));
            Assert.Equal(3, Failures("administrator", 17009));
        }

        /// <summary>
        /// Checks that ADLogin needs a solved captcha while the Portal 2FA setting has it on, and
        /// that turning it off lets a plain login through.
        /// </summary>
        [Fact]
        public async Task CaptchaIsCheckedUnlessPortal2FASettingsSwitchItOff()
        {
            var root = await _factory.RootClientAsync();
            var bare = _factory.CreateClient();
            var credentials = new { SamAccountName = "root", Password = ApiFactory.RootPassword };

            // Credentials sent without captcha data are rejected with 400 and
            // CaptchaDataIsIncorrect.
            var refused = await CallAsync(bare, "Login/ADLogin", credentials);
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.CaptchaDataIsIncorrect), (refused.Status, (string)refused.Body["message"]));

            // A solved captcha counts once: the same request sent again is refused.
            var captchaKey = (string)JObject.Parse(await bare.GetStringAsync("api/seslim/web/Login/GetCaptcha"))["data"]["key"];
            // The captcha key is the encrypted captcha. Decrypting it with the JWT secret gives
            // its "Value", which is the answer the server expects.
            var captchaText = (string)JObject.Parse(captchaKey.ToDecrypt(JwtSettingsConstants.Secret))["Value"];
            Assert.Equal(HttpStatusCode.OK, (await ApiFactory.SendLoginAsync(bare, credentials, captchaKey, captchaText)).StatusCode);
            // The same key and answer sent a second time are refused, so a solved captcha cannot
            // be replayed.
            Assert.Equal(HttpStatusCode.BadRequest, (await ApiFactory.SendLoginAsync(bare, credentials, captchaKey, captchaText)).StatusCode);

            // Captcha is switched off only inside try/finally, so a failed assertion cannot leave
            // it off for the shared fixture.
            await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { CaptchaIsEnabled = false });
            try
            {
                var login = await CallAsync(bare, "Login/ADLogin", credentials);
                Assert.True((bool)login.Body["data"]["isLogin"]);
            }
            finally
            {
                await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { CaptchaIsEnabled = true });
            }
            // Once the setting is restored, the plain login is refused again.
            Assert.Equal(HttpStatusCode.BadRequest, (await CallAsync(bare, "Login/ADLogin", credentials)).Status);
        }

        [Fact]
        public async Task SmsSecondStepSendsTheCodeThroughTheGatewayAndChecksIt()
        {
            var (_, domainGuid) = await _factory.AdminClientAsync();
            var root = await _factory.RootClientAsync();
            var client = _factory.CreateClient();

            // The local SMS gateway: answers 200 and keeps the bodies it received.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var gateway = new HttpListener();
            gateway.Prefixes.Add($"http://127.0.0.1:{port}/");
            gateway.Start();
            var received = new List<string>();
            // A background loop answers every request with 200 and keeps each raw body. It runs
            // until gateway.Stop() in the finally block ends the listening.
            _ = Task.Run(async () =>
            {
                while (gateway.IsListening)
                {
                    var context = await gateway.GetContextAsync();
                    received.Add(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });

            // Provider settings as a JSON string: the server posts to the local gateway and fills
            // <@PHONE> and <@MESSAGE> in the body template. The assertions on "to" and "text"
            // below depend on that substitution.
            var provider = JsonConvert.SerializeObject(new { MethodType = "POST", ApiUrl = $"http://127.0.0.1:{port}/send", HttpAccept = "application/json", ContentType = "application/json", RequestBody = "{\"to\":\"<@PHONE>\",\"text\":\"<@MESSAGE>\"}" });
            Assert.True((bool)(await CallAsync(root, "Settings/AddOrUpdateSMSSettings", new { smsProviderEnum = 1, smsProvider = provider })).Body["isOk"]);
            // Turns SMS on with three allowed failures and a five-minute reset while keeping
            // captcha on; the finally block switches captcha back on.
            await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { IsSmsEnabled = true, FailedAttempt = 3, ResetTimeoutMinute = 5, CaptchaIsEnabled = true });
            try
            {
                // Option 10001 with no OTP only starts the second step: isLogin is false and a
                // reference code comes back while exactly one SMS reaches the gateway.
                var sent = await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001);
                Assert.False((bool)sent["data"]["isLogin"]);
                var reference = (string)sent["data"]["otpReferenceCode"];
                var sms = JObject.Parse(Assert.Single(received));
                Assert.Equal("905551110002", (string)sms["to"]);
                Assert.StartsWith($"{reference} referans numaralı doğrulama kodunuz: ", (string)sms["text"]);
                // The code is the last space-separated word of the SMS text, after the fixed
                // prefix that starts with the reference code.
                var code = ((string)sms["text"]).Split(' ').Last();

                // Asking again resumes the live code without sending another one.
                Assert.Equal(reference, (string)(await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001))["data"]["otpReferenceCode"]);
                Assert.Single(received);

                // A wrong code is refused and raises AttemptCount to 1 on the validation row.
                // "OTPCode IS NOT NULL" picks out that SMS row.
                Assert.Equal(MessageConstants.OtpCodeError, (string)(await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001, "000000"))["message"]);
                Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT \"AttemptCount\" FROM \"t_PortalMfaValidations\" WHERE \"OTPCode\" IS NOT NULL")));
                var login = await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001, code);
                Assert.True((bool)login["data"]["isLogin"]);
                // After the right code the same validation row's status becomes 9002.
                Assert.Equal(9002L, Convert.ToInt64(Scalar("SELECT \"StatuScopeId\" FROM \"t_PortalMfaValidations\" WHERE \"OTPCode\" IS NOT NULL")));

                // The verified code is used up: a code sent again without a live one has expired.
                Assert.Equal(MessageConstants.ValidationCodeTimeout, (string)(await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001, code))["message"]);
                // The expired-code refusal writes exactly one failure-log row with reason 17005
                // for this user.
                Assert.Equal(1L, (long)Scalar("SELECT COUNT(*) FROM \"t_LoginFailureLog\" WHERE \"Username\" = 'bob' AND \"FailureReasonId\" = 17005"));

                // With no SMS text row stored, the code still goes out in the default text.
                Scalar("UPDATE \"t_Settings\" SET \"IsDeleted\" = 1 WHERE \"RowGUID\" = '279a5f6d-d81b-4874-a372-f861e87afe6e'");
                // With the text row soft-deleted, a new first step still succeeds and posts a
                // second SMS under a new reference code.
                var resent = await LoginAsync(client, "bob", "Bob#123", domainGuid, 10001);
                Assert.True((bool)resent["isOk"]);
                Assert.Equal(2, received.Count);
                Assert.StartsWith($"{(string)resent["data"]["otpReferenceCode"]} referans numaralı doğrulama kodunuz: ", (string)JObject.Parse(received[1])["text"]);
            }
            finally
            {
                // The settings row, the captcha switch and the gateway are restored in the finally
                // block even if an assertion failed.
                Scalar("UPDATE \"t_Settings\" SET \"IsDeleted\" = 0 WHERE \"RowGUID\" = '279a5f6d-d81b-4874-a372-f861e87afe6e'");
                await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { CaptchaIsEnabled = true });
                gateway.Stop();
            }
        }

        /// <summary>
        /// Covers the authenticator second step: QR code on first use, TOTP checking, the attempt
        /// limit, and single and bulk resets by an admin.
        /// </summary>
        [Fact]
        public async Task AuthenticatorSecondStepGivesAQrCodeOnceAndAcceptsItsCodes()
        {
            var (admin, domainGuid) = await _factory.AdminClientAsync();
            var root = await _factory.RootClientAsync();
            var client = _factory.CreateClient();
            // Only the authenticator is enabled, with five allowed failures.
            await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { IsAuthenticatorEnabled = true, FailedAttempt = 5, ResetTimeoutMinute = 5, CaptchaIsEnabled = true });
            try
            {
                // With only the authenticator switched on, option 10001, the one the SMS test
                // uses, is refused as unavailable.
                Assert.Equal(MessageConstants.VerificationTypeIsNotAvailable, (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10001))["message"]);

                // The first 10002 step gives base64 QR data and no login.
                var first = await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002);
                Assert.False((bool)first["data"]["isLogin"]);
                Assert.NotEmpty(Convert.FromBase64String((string)first["data"]["qrData"]));

                var daveId = (long)Scalar("SELECT \"Id\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'dave'");
                // Reads dave's live key from t_MfaKeys and decrypts it with the product GUID
                // string. The Base32 secret then feeds OtpNet's Totp, whose defaults are a
                // 30-second step and six digits, to compute the current code.
                var secret = ((string)Scalar($"SELECT \"SecretKey\" FROM \"t_MfaKeys\" WHERE \"UserId\" = {daveId} AND \"IsDeleted\" = 0")).ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
                var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
                // The wrong code is "000000" unless the real code happens to be "000000", in which
                // case it is "111111", so it can never match by chance.
                Assert.Equal(MessageConstants.OtpCodeError, (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002, code == "000000" ? "111111" : "000000"))["message"]);
                Assert.Equal(1L, Convert.ToInt64(Scalar($"SELECT \"AttemptCount\" FROM \"t_PortalMfaValidations\" WHERE \"UserId\" = {daveId}")));
                Assert.True((bool)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002, code))["data"]["isLogin"]);

                // The key is now in use, so the next sign-in shows no QR code ...
                Assert.Equal("", (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002))["data"]["qrData"]);
                // Wrong codes are counted: past FailedAttempt (5) the code step is gone and even
                // the right code finds no live one.
                code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
                // Five wrong codes each get OtpCodeError; the sixth gets OtpCodeAttemptCountError.
                // After that even the correct code gets ValidationCodeTimeout.
                for (var i = 0; i < 5; i++)
                    Assert.Equal(MessageConstants.OtpCodeError, (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002, code == "000000" ? "111111" : "000000"))["message"]);
                Assert.Equal(MessageConstants.OtpCodeAttemptCountError, (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002, code == "000000" ? "111111" : "000000"))["message"]);
                Assert.Equal(MessageConstants.ValidationCodeTimeout, (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002, code))["message"]);
                // ... until an admin resets the user's authenticator (one user, then in bulk).
                Assert.True((bool)(await CallAsync(admin, $"Users/UserResetAuthenticator?userId={daveId}", new { })).Body["isOk"]);
                Assert.Equal(0L, (long)Scalar($"SELECT COUNT(*) FROM \"t_MfaKeys\" WHERE \"UserId\" = {daveId} AND \"IsDeleted\" = 0"));
                // ResetTimeoutMinute is set to 0 before the next sign-in, which then issues a new
                // QR code for a new key.
                await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { IsAuthenticatorEnabled = true, FailedAttempt = 5, ResetTimeoutMinute = 0, CaptchaIsEnabled = true });
                Assert.NotEmpty((string)(await LoginAsync(client, "dave", "Dave#123", domainGuid, 10002))["data"]["qrData"]);
                // The bulk reset takes a plain array of user ids and also leaves no live key.
                Assert.True((bool)(await CallAsync(admin, "Users/UserResetAuthenticatorBulk", new[] { daveId })).Body["isOk"]);
                Assert.Equal(0L, (long)Scalar($"SELECT COUNT(*) FROM \"t_MfaKeys\" WHERE \"UserId\" = {daveId} AND \"IsDeleted\" = 0"));
            }
            finally
            {
                await CallAsync(root, "Settings/AddOrUpdatePortal2FASettings", new { CaptchaIsEnabled = true });
            }
        }
        /// <summary>
        /// Role assignment to a user and to a group, how roles reach the token, and how SLAuthorize
        /// admits or refuses each caller.
        /// </summary>
        [Fact]
        public async Task RolesGivenToUsersAndGroupsReachTheTokenAndSLAuthorize()
        {
            var (_, domainGuid) = await _factory.AdminClientAsync();
            var root = await _factory.RootClientAsync();

            // GetRoles lists the assignable roles by lower-case objectGuid; SuperAdmin is not
            // among them.
            var roles = (await CallAsync(root, "Role/GetRoles")).Body["data"].Select(r => (string)r["objectGuid"]).ToList();
            Assert.Contains(PoliciesEdit.ToLower(), roles);
            Assert.DoesNotContain(SuperAdmin.ToLower(), roles);

            var bob = await SearchAsync(root, "bob", domainGuid);
            var helpdesk = await SearchAsync(root, "Helpdesk", domainGuid);
            // Search results carry objectType, "USER" for an account and "GROUP" for a group, and
            // the whole result is passed on as ADSearchResponseDto.
            Assert.Equal(("bob", "USER"), ((string)bob[0]["samAccountName"], (string)bob[0]["objectType"]));
            Assert.Equal("GROUP", (string)helpdesk[0]["objectType"]);
            // Builds the body as a raw JObject so the search result token goes through unchanged.
            // The domain defaults to the test domain.
            Task<(HttpStatusCode Status, JObject Body)> Assign(string role, JToken objects, string domain = null) =>
                CallAsync(root, "Role/RoleAssignment", ApiFactory.Json(new JObject { ["DomainObjectGuid"] = domain ?? domainGuid, ["RoleObjectGuid"] = role, ["ADSearchResponseDto"] = objects }));
            Assert.Equal(MessageConstants.RoleAssignmentSuccessful, (string)(await Assign(PoliciesEdit, bob)).Body["message"]);
            Assert.Equal(MessageConstants.RoleAssignmentSuccessful, (string)(await Assign(UserTypeEdit, helpdesk)).Body["message"]);
            // Assigning a role the user already holds does not report success; the message names
            // the object as "bob (User)".
            Assert.Contains("bob (User)", (string)(await Assign(PoliciesEdit, bob)).Body["message"]);
            // SuperAdmin cannot be assigned (CannotBeRooted), and an unknown domain GUID gives
            // DomainCouldNotBeFetched, both with 400.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.CannotBeRooted), await Message(Assign(SuperAdmin, bob)));
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.DomainCouldNotBeFetched), await Message(Assign(PoliciesEdit, bob, Guid.NewGuid().ToString())));

            // UsersWithRoles lists only direct holders: bob appears, while the Helpdesk group's
            // assignment is for another role. An all-zero role GUID is refused with 400.
            var holders = (await CallAsync(root, "Role/UsersWithRoles", new { RoleGuid = PoliciesEdit })).Body["data"];
            Assert.Equal("bob", (string)Assert.Single(holders)["samAccountName"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await CallAsync(root, "Role/UsersWithRoles", new { RoleGuid = Guid.Empty })).Status);

            // bob holds his own role and the group's; dave only the group's (Helpdesk member).
            var client = _factory.CreateClient();
            var bobToken = (string)(await LoginAsync(client, "bob", "Bob#123", domainGuid))["data"]["data"];
            // The claim order is not fixed, so roles are sorted descending. '9' sorts after '2',
            // so PoliciesEdit comes first, then UserTypeEdit.
            Assert.Equal(new[] { PoliciesEdit.ToLower(), UserTypeEdit.ToLower() }, TokenRoles(bobToken).OrderByDescending(r => r));
            var daveToken = (string)(await LoginAsync(client, "dave", "Dave#123", domainGuid))["data"]["data"];
            // Dave holds no role of his own and gets UserTypeEdit only through Helpdesk
            // membership.
            Assert.Equal(new[] { UserTypeEdit.ToLower() }, TokenRoles(daveToken));

            // A listed role passes SLAuthorize; an unlisted one is refused.
            var bobClient = Client(bobToken);
            var daveClient = Client(daveToken);
            // Bob's roles admit him to the user list and the bulk authenticator reset but not to
            // UserDelete or GetRoles. Dave's group role admits only the list. Root's token gets
            // 403 on the list, and a client without a token gets 401.
            Assert.Equal(HttpStatusCode.OK, (await CallAsync(bobClient, "Users/GetPaginationData", new { CurPage = 1, PageSize = 10 })).Status);
            Assert.Equal(HttpStatusCode.OK, (await CallAsync(bobClient, "Users/UserResetAuthenticatorBulk", new long[0])).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(bobClient, "Users/UserDelete?userId=1", new { })).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(bobClient, "Role/GetRoles")).Status);
            Assert.Equal(HttpStatusCode.OK, (await CallAsync(daveClient, "Users/GetPaginationData", new { CurPage = 1, PageSize = 10 })).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(daveClient, "Users/UserResetAuthenticatorBulk", new long[0])).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await CallAsync(root, "Users/GetPaginationData", new { CurPage = 1, PageSize = 10 })).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await CallAsync(_factory.CreateClient(), "Role/GetRoles")).Status);

            // Removing bob's own role leaves him the group's.
            Assert.True((bool)(await CallAsync(root, "Role/UsersRemoveRole", new[] { (long)holders[0]["id"] })).Body["isOk"]);
            Assert.Null((await CallAsync(root, "Role/UsersWithRoles", new { RoleGuid = PoliciesEdit })).Body["data"].ToObject<object>());
            Assert.Equal(new[] { UserTypeEdit.ToLower() }, TokenRoles((string)(await LoginAsync(client, "bob", "Bob#123", domainGuid))["data"]["data"]));
        }

        /// <summary>
        /// Awaits a CallAsync result and keeps only the status and message, so refusal checks
        /// compare one tuple.
        /// </summary>
        private static async Task<(HttpStatusCode, string)> Message(Task<(HttpStatusCode Status, JObject Body)> call)
        {
            var (status, body) = await call;
            return (status, (string)body["message"]);
        }

        /// <summary>An agent request: the body in a RequestDto, encrypted and signed with the product key.</summary>
        private async Task<JObject> AgentAsync(string path, object body)
        {
            // Agent calls go under "api/seslim/" without the "web/" segment, with a body built by
            // ApiFactory.AgentRequest. The answer is parsed directly as a JSON object.
            var response = await _factory.CreateClient().PostAsync("api/seslim/" + path, ApiFactory.AgentRequest(body));
            var text = await response.Content.ReadAsStringAsync();
            _output.WriteLine($"{path} -> {(int)response.StatusCode} {text}");
            return JObject.Parse(text);
        }

        /// <summary>
        /// The agent on WS01 reports logons of bob and dave until they are stored as sessions: the
        /// agent side reads the policy maps from a cache that the cache tracker reloads when the
        /// PolicyUserMaps cache version goes up, which is bumped here as nothing in the code does.
        /// </summary>
        private async Task LogOnAtWs01Async(params (string User, string Rid, int WinSession)[] users)
        {
            // The heartbeat is sent once before the events, and the same computer object goes into
            // every event.
            var computer = new HeartBeatRequestDto("WS01", "sample.local", "Windows 11", "2.0.1", "WS01-UID", new List<UserAgentDto>(), new List<string> { "127.0.0.1" });
            await AgentAsync("Computer/SendHeartBeat", computer);
            // All users log on ten minutes ago. User i's CreateDate and LastActivityTime are
            // shifted by i minutes, so the second user's are one minute later, and each SID is the
            // fixed domain prefix plus the given RID.
            var logon = DateTime.UtcNow.AddMinutes(-10);
            var events = users.Select((u, i) => new SessionPolicyDto
            {
                ComputerItem = computer, SessionGUID = Guid.NewGuid(), UserActivity = 1000, CreateDate = logon.AddMinutes(i),
                UserInformation = new UserAgentDto { SessionId = u.WinSession, Domain = "SAMPLE", UserName = u.User, UserSID = "S-1-5-21-3623811015-3361044348-30300820-" + u.Rid, LogonTime = logon, LogonUniqueId = u.User + "-logon", IsValid = true, CreationDate = logon, LastActivityTime = logon.AddMinutes(i) }
            }).ToArray();
            // Runs up to 20 rounds while fewer open sessions (SessionEnd null) exist than users.
            // Each round bumps cache type 19003's version, waits two seconds and resends all
            // events, about 40 seconds at most. It ends quietly if the count is never reached, so
            // later assertions report that instead.
            for (var i = 0; i < 20 && (long)Scalar("SELECT COUNT(*) FROM \"t_Sessions\" WHERE \"SessionEnd\" IS NULL") < users.Length; i++)
            {
                Scalar("UPDATE \"t_CacheVersion\" SET \"CacheVersion\" = \"CacheVersion\" + 1 WHERE \"CacheTypeScopeId\" = 19003");
                await Task.Delay(2000);
                await AgentAsync("Event/OfflineEventAdd", events);
            }
        }

        /// <summary>
        /// User listing, search and details, type and policy changes, agent sessions and queued
        /// logoffs, inheritance and deletion.
        /// </summary>
        [Fact]
        public async Task UsersAreListedTypedGivenPoliciesAndLoggedOff()
        {
            var (admin, domainGuid) = await _factory.AdminClientAsync();
            var client = _factory.CreateClient();
            // Signing in creates the users' rows so they appear in the list.
            await LoginAsync(client, "bob", "Bob#123", domainGuid);
            await LoginAsync(client, "dave", "Dave#123", domainGuid);

            var page = (await CallAsync(admin, "Users/GetPaginationData", new { CurPage = 1, PageSize = 2 })).Body["data"];
            // At least three users exist, yet a page of size 2 returns exactly the first two names
            // in order. Comparing with a two-element array fixes the count at two.
            Assert.True((int)page["totalRowCount"] >= 3);
            var names = page["rows"].Select(r => (string)r["samAccountName"]).ToList();
            Assert.Equal(names.OrderBy(n => n), names);
            Assert.Equal(new[] { names[0], names[1] }, names);
            // GlobalSearch matches ignoring case and on part of the name: "BOB" and "dav" each
            // find exactly one row, whose id is returned.
            async Task<long> Find(string search) => (long)Assert.Single((await CallAsync(admin, "Users/GetPaginationData", new { CurPage = 1, PageSize = 10, GlobalSearch = search })).Body["data"]["rows"])["id"];
            var bobId = await Find("BOB");
            var daveId = await Find("dav");
            var details = (await CallAsync(admin, $"Users/GetUserDetails?id={bobId}")).Body["data"];
            // The details call returns the display name, and the objectGUID reads as the all-zero
            // GUID.
            Assert.Equal(("Bob Jones", Guid.Empty.ToString()), ((string)details["displayName"], (string)details["objectGUID"]));
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.UserNotFound), await Message(CallAsync(admin, "Users/GetUserDetails?id=999999")));

            // Both users become Protected under a session policy; bob also gets a two-factor policy.
            await CallAsync(admin, "SessionProtectionPolicy/AddSessionProtectionPolicy", new { Name = "Users", Description = "two sessions", RemoteLimit = 2, RemoteLimitEnabled = true, InteractiveLimit = 2, InteractiveLimitEnabled = true, Enabled = true });
            // The policy's id is found by name in GetAllSPPolicy; the TFA policy is looked up the
            // same way.
            var policyId = (long)(await CallAsync(admin, "SessionProtectionPolicy/GetAllSPPolicy")).Body["data"].Single(p => (string)p["name"] == "Users")["id"];
            await CallAsync(admin, "TFAPolicy/AddTFAPolicy", new { Name = "UsersMfa", RemoteMfaEnabled = true, InteractiveMfaEnabled = true, IsAuthenticationEnabled = true, MaxAttemptCount = 3 });
            var mfaId = (long)(await CallAsync(admin, "TFAPolicy/GetAllTFAPolicy")).Body["data"].Single(p => (string)p["name"] == "UsersMfa")["id"];
            var users = new[] { new { Id = bobId, AdObjectTypeScopeId = 7003 }, new { Id = daveId, AdObjectTypeScopeId = 7003 } };
            // Changing the type to 11003 without a PolicyId fails with UpdateFail. With one, both
            // users change type and get a live map to that policy.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.UpdateFail), await Message(CallAsync(admin, "Users/UsersChangeType", new { UserIdList = users, UserTypeScopeId = 11003 })));
            Assert.True((bool)(await CallAsync(admin, "Users/UsersChangeType", new { UserIdList = users, UserTypeScopeId = 11003, PolicyId = policyId })).Body["isOk"]);
            Assert.Equal(2L, (long)Scalar($"SELECT COUNT(*) FROM \"t_Users\" u JOIN \"t_PolicyUserMaps\" m ON m.\"UserId\" = u.\"Id\" AND m.\"IsDeleted\" = 0 WHERE u.\"UserTypeScopeId\" = 11003 AND m.\"PolicyId\" = {policyId}"));
            Assert.True((bool)(await CallAsync(admin, "Users/UserSetPolicy", new { UserId = bobId, PolicyId = policyId, MfaId = mfaId })).Body["isOk"]);
            Assert.Equal(mfaId, (long)Scalar($"SELECT \"MfaId\" FROM \"t_MfaMaps\" WHERE \"UserId\" = {bobId} AND \"IsDeleted\" = 0"));

            // Open sessions come from the agent; logoffs are queued as ForcedSignOut actions.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.UserOpenSessionNotFound), await Message(CallAsync(admin, $"Users/UserSendLogoff?userId={bobId}", new { })));
            await LogOnAtWs01Async(("bob", "1105", 2), ("dave", "1107", 3));
            var bobSessions = (await CallAsync(admin, $"Users/UserOpenSessions?userId={bobId}", new { })).Body["data"];
            var bobSession = (long)Assert.Single(bobSessions)["sessionId"];
            var daveSession = (long)Scalar($"SELECT \"Id\" FROM \"t_Sessions\" WHERE \"UserId\" = {daveId}");
            // Each logoff call queues an action per open session. Bob gets one from the single
            // call and one from the bulk call, so 2. Dave gets one from the bulk call and one from
            // the selected-sessions call, so 2; the unknown session 999999 adds nothing and the
            // call still reports isOk.
            Assert.True((bool)(await CallAsync(admin, $"Users/UserSendLogoff?userId={bobId}", new { })).Body["isOk"]);
            Assert.True((bool)(await CallAsync(admin, "Users/UserSendLogoffBulk", new[] { bobId, daveId })).Body["isOk"]);
            Assert.True((bool)(await CallAsync(admin, "Users/SendLogoffToSelectedSessions", new[] { daveSession, 999999 })).Body["isOk"]);
            long Actions(long session) => (long)Scalar($"SELECT COUNT(*) FROM \"t_Actions\" WHERE \"SessionId\" = {session} AND \"ActionTypeScopeId\" = 5001 AND \"ActionStatusScopeId\" = 6001");
            Assert.Equal((2L, 2L), (Actions(bobSession), Actions(daveSession)));

            // Back to inheriting: the personal policy map goes away.
            Assert.True((bool)(await CallAsync(admin, $"Users/EnableInheritance?pUserId={bobId}", new { })).Body["isOk"]);
            // A second EnableInheritance for the same user is refused with 400, since no personal
            // map is left.
            Assert.Equal(HttpStatusCode.BadRequest, (await CallAsync(admin, $"Users/EnableInheritance?pUserId={bobId}", new { })).Status);
            Assert.True((bool)(await CallAsync(admin, "Users/TypeChangeNone", new[] { users[1] })).Body["isOk"]);
            // After inheritance for bob and TypeChangeNone for dave, neither has a non-11001 type
            // with a live policy map.
            Assert.Equal(0L, (long)Scalar($"SELECT COUNT(*) FROM \"t_Users\" u JOIN \"t_PolicyUserMaps\" m ON m.\"UserId\" = u.\"Id\" AND m.\"IsDeleted\" = 0 WHERE u.\"UserTypeScopeId\" <> 11001 AND u.\"Id\" IN ({bobId}, {daveId})"));

            // Deleting only takes the users off the agent list.
            Assert.True((bool)(await CallAsync(admin, $"Users/UserDelete?userId={bobId}", new { })).Body["isOk"]);
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.UserNotFound), await Message(CallAsync(admin, "Users/UserDelete?userId=999999", new { })));
            Assert.True((bool)(await CallAsync(admin, "Users/UserDeleteBulk", new[] { daveId })).Body["isOk"]);
            // Deleted users keep IsDeleted = 0; only IsAgentUser turns false. An unknown id gives
            // UserNotFound.
            Assert.Equal(2L, (long)Scalar($"SELECT COUNT(*) FROM \"t_Users\" WHERE \"Id\" IN ({bobId}, {daveId}) AND \"IsDeleted\" = 0 AND \"IsAgentUser\" = false"));
        }

        /// <summary>
        /// Two domains holding the same account name, on a database of its own: the first sign-in
        /// of sample.local's alice finds no user of the other domain.
        /// </summary>
        public class SameAccountNameInTwoDomains : IClassFixture<ApiFactory>
        {
            /// <summary>
            /// An outer test instance built on this class's own fixture, so the nested test can
            /// call the outer private helpers.
            /// </summary>
            private readonly SignInRolesUsersJobTests _job;

            public SameAccountNameInTwoDomains(ApiFactory factory, ITestOutputHelper output) => _job = new SignInRolesUsersJobTests(factory, output);

            [Fact]
            public async Task SignInUsesTheUserOfTheDomainSignedInto()
            {
                var root = await _job._factory.RootClientAsync();
                // This fixture starts without the test domain, so the test adds it and takes the
                // GUID of the first domain listed.
                await _job.CallAsync(root, "Domains/AddDomain", new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = "administrator", Password = "Passw0rd!", MobileAttribute = "mobile" });
                var domainGuid = (string)(await _job.CallAsync(root, "Domains/GetAllDomains")).Body["data"][0]["objectGUID"];
                var client = _job._factory.CreateClient();
                // Bob signs in first so his row exists to be copied.
                await _job.LoginAsync(client, "bob", "Bob#123", domainGuid);

                // Domain OTHER (a copy of sample.local's row) already holds an alice: a copy of bob's row.
                _job.Scalar("CREATE TEMP TABLE d AS SELECT * FROM \"t_Domains\"; UPDATE d SET \"Id\" = nextval(pg_get_serial_sequence('\"t_Domains\"', 'Id')), \"FQDN\" = 'other.local', \"NetBIOS\" = 'OTHER', \"ObjectGUID\" = gen_random_uuid(); INSERT INTO \"t_Domains\" SELECT * FROM d; " +
                    "CREATE TEMP TABLE u AS SELECT * FROM \"t_Users\" WHERE \"SamAccountName\" = 'bob'; UPDATE u SET \"Id\" = nextval(pg_get_serial_sequence('\"t_Users\"', 'Id')), \"DomainId\" = (SELECT \"Id\" FROM d), \"SamAccountName\" = 'alice', \"ObjectGUID\" = gen_random_uuid(), \"ObjectSid\" = 'S-1-5-21-1-2-3-1104'; INSERT INTO \"t_Users\" SELECT * FROM u");
                // Alice signs in to SAMPLE even though an alice already exists under OTHER.
                Assert.True((bool)(await _job.LoginAsync(client, "alice", "Alice#123", domainGuid))["data"]["isLogin"]);
                // Ordered by Id, OTHER's copied row comes first and a new SAMPLE row with the
                // directory SID follows, so the sign-in created its own user rather than reusing
                // the other domain's.
                Assert.Equal("OTHER S-1-5-21-1-2-3-1104, SAMPLE S-1-5-21-3623811015-3361044348-30300820-1104",
                    (string)_job.Scalar("SELECT string_agg(d.\"NetBIOS\" || ' ' || u.\"ObjectSid\", ', ' ORDER BY u.\"Id\") FROM \"t_Users\" u JOIN \"t_Domains\" d ON d.\"Id\" = u.\"DomainId\" WHERE u.\"SamAccountName\" = 'alice'"));
            }
        }
    }
}

/*
 * Checks business rules against the real program. Services come from the factory's container in a
 * fresh scope, while the logon check and the portal sign-ins go over HTTP with signed agent shells
 * and captcha logins. All tests share one ApiFactory and its database, so rows one test writes
 * stay for the next: settings, MFA policies, the sample domain. In this class, only the SMS test
 * adds the domain. That test runs its own HttpListener as the SMS gateway and reads the bodies the
 * program posts to it.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SMS.Provider.Item;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The rules of the business part (003) the jobs rest on, run through the program's own container
    /// and endpoints: registrations, the licence refusal and the fail-open logon decision, token
    /// lifetimes, MFA bounds, SMS text placeholders and the mapping configuration.
    /// </summary>
    public class BusinessRuleTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _factory;

        public BusinessRuleTests(ApiFactory factory) => _factory = factory;

        [Fact]
        public void EveryServiceAndRepositoryResolvesFromTheProgramsContainer()
        {
            // Gathers every non-generic interface declared in the two Interfaces namespaces of the
            // business and repository assemblies.
            var interfaces = new[] { typeof(IUsersService).Assembly, typeof(SessionLimit.Data.Repository.Interfaces.IUsersRepository).Assembly }
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsInterface && !t.IsGenericTypeDefinition && t.Namespace is "SessionLimit.Data.Business.Interfaces" or "SessionLimit.Data.Repository.Interfaces")
                .ToList();
            // Scoped services have to be resolved inside a scope, because the Development
            // environment turns on scope validation.
            using var scope = _factory.Services.CreateScope();

            var unresolved = interfaces.Where(t => scope.ServiceProvider.GetService(t) == null).Select(t => t.Name).ToList();

            // The floor on the count guards against a filter that matches nothing, which would let
            // the empty-unresolved check pass trivially.
            Assert.True(interfaces.Count > 50, $"only {interfaces.Count} interfaces found");
            Assert.Empty(unresolved);
        }

        [Fact]
        public async Task LicenceCheckRefusesAndTheLogonDecisionThenFailsOpen()
        {
            using (var scope = _factory.Services.CreateScope())
            {
                var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

                // No licence stored: both checks answer "not found".
                var none = await license.CheckLicenseAsync();
                Assert.False(none.IsLicenseValid);
                Assert.Equal(MessageConstants.LicenseNotFound, none.Message);
                Assert.False(license.CheckLicense().IsLicenseValid);

                // An uploaded offline licence is refused and not stored.
                var json = JsonConvert.SerializeObject(new OfflineLicenseSettingsDto { LicenseData1 = "a", LicenseData2 = "b", CustomerEmail = "c@d.e", PrimaryLicense = "p" });
                using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
                // FormFile wraps the in-memory JSON as an upload named licence.json, so the upload
                // method runs without an HTTP request.
                var upload = await settings.OfflineLicenseUpload(new FormFile(stream, 0, stream.Length, "file", "licence.json"));
                Assert.False(upload.IsOk);
                // GetSettingsByGuid answering not ok shows that no LicenseSettings row was written
                // by the refused upload.
                Assert.False((await settings.GetSettingsByGuid(SettingsType.LicenseSettings)).IsOk);

                // A stored offline licence (no endpoint stores one, the upload refuses) goes to the licence check, which refuses it.
                var stored = new LicenseSettingsDto { SelectedLicenseType = 15002, OfflineLicense = JsonConvert.DeserializeObject<OfflineLicenseSettingsDto>(json) };
                // Writing the row directly under the LicenseSettings guid gives CheckLicenseAsync
                // a stored licence to read.
                Assert.True((await settings.AddOrUpdateSettingsAsync(new t_SettingsDto { RowGUID = SettingsType.LicenseSettings, SettingsName = "LicenseSettings", JSON = JsonConvert.SerializeObject(stored) })).IsOk);
                var offline = await license.CheckLicenseAsync();
                Assert.False(offline.IsLicenseValid);
                // A message other than LicenseNotFound shows the stored row was found and handed
                // on, not treated as missing.
                Assert.NotEqual(MessageConstants.LicenseNotFound, offline.Message);
                Assert.False(license.CheckLicense().IsLicenseValid);
            }

            // The agent's logon check on the unlicensed system: allowed, MFA off, empty message, for any user.
            var client = _factory.CreateClient();
            // A made-up SID, computer id and domain that nothing is configured for, so no stored
            // rule can decide the answer.
            var logon = new MultiLogonRequestDto { UserSid = "S-1-5-21-1-2-3-9999", ComputerUId = Guid.NewGuid().ToString(), UserDomainFQDN = "unknown.local", ComputerDomainFQDN = "unknown.local", ComputerName = "NOWHERE" };
            var response = await client.PostAsJsonAsync("api/seslim/Session/SessionCheck", Shell(logon));
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True((bool)body["isOk"]);
            Assert.True((bool)body["data"]["isLogonAllowed"]);
            Assert.False((bool)body["data"]["mfaSettings"]["mfaEnabled"]);
            Assert.False((bool)body["data"]["mfaSettings"]["sms"]);
            Assert.Equal("", (string)body["data"]["message"]);

            // A shell whose signature does not match is refused before any check.
            var forged = Shell(logon);
            // Prefixing one character breaks only the signature while RequestData stays unchanged,
            // so the 400 comes from the signature check alone.
            forged.Signature = "x" + forged.Signature;
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/seslim/Session/SessionCheck", forged)).StatusCode);
        }

        private static ShellRequestDto Shell(object body)
        {
            // The body is serialized into RequestDto.Data with a five-minute ValidUntil. The
            // RequestDto is then serialized and encrypted with ApplicationStatics.ProcudctGUIDStr.
            // The signature is taken over the encrypted text with the same key, so changing either
            // field breaks the match.
            var data = new RequestDto { Data = body.Serialize(), ValidUntil = DateTime.UtcNow.AddMinutes(5) }.Serialize().ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
            return new ShellRequestDto { RequestData = data, Signature = data.ToSignature(ApplicationStatics.ProcudctGUIDStr) };
        }

        [Fact]
        public async Task TokenLifetimeOutside10To43200MinutesFallsBackTo60()
        {
            using var scope = _factory.Services.CreateScope();
            var tokens = scope.ServiceProvider.GetRequiredService<ITokenService>();
            // Nested object initializers fill the User and RolesGuid that the item already holds.
            // An account name and one role are all this call gets.
            var user = new LoginUserGroupItem { User = { SamAccountName = "alice" }, RolesGuid = { Guid.NewGuid() } };

            // Each pair is (minutes asked, minutes expected). 9 and 43201 lie just outside the
            // range and fall back to 60, while the bounds 10 and 43200 are kept.
            foreach (var (asked, expected) in new[] { (9.0, 60.0), (10.0, 10.0), (43200.0, 43200.0), (43201.0, 60.0) })
            {
                var validTo = new JwtSecurityTokenHandler().ReadJwtToken(await tokens.GetTokenAsync(user, asked)).ValidTo;
                // The window runs from one minute below to 0.1 above, because ValidTo is in whole
                // seconds and time passes between issuing and checking.
                Assert.InRange((validTo - DateTime.UtcNow).TotalMinutes, expected - 1, expected + 0.1);
            }

            // No account name: no token.
            Assert.Equal("", await tokens.GetTokenAsync(new LoginUserGroupItem(), 60));
        }

        [Fact]
        public async Task MfaPolicyClampsDayIntervalTo2Through84AndAttemptsTo2Through5()
        {
            using var scope = _factory.Services.CreateScope();
            var mfas = scope.ServiceProvider.GetRequiredService<IMfasService>();
            // Finds the policy by name in GetAllTFAPolicy's Data, cast to List<t_MfasDto>. Single
            // fails if the name occurs twice, so "bounds" must be unique in the shared database.
            async Task<t_MfasDto> Stored(string name) => ((List<t_MfasDto>)(await mfas.GetAllTFAPolicy()).Data).Single(m => m.Name == name);

            // Below the bounds: raised to 2; a missing interval becomes 1.
            Assert.True((await mfas.AddTFAPolicy(new t_MfasDto { Name = "bounds", RemoteLogonOptionTypeDayInterval = 1, InteractiveLogonOptionTypeDayInterval = null, MaxAttemptCount = 1 })).IsOk);
            var added = await Stored("bounds");
            // Remote 1 becomes 2 and attempts 1 become 2. The null interactive interval is stored
            // as 1, below the lower bound of 2.
            Assert.Equal((short?)2, added.RemoteLogonOptionTypeDayInterval);
            Assert.Equal((short?)1, added.InteractiveLogonOptionTypeDayInterval);
            Assert.Equal(2, added.MaxAttemptCount);

            // Above the bounds: lowered to 84 and 5; values inside are kept.
            Assert.True((await mfas.UpdateTFAPolicy(new t_MfasDto { Id = added.Id, Name = "bounds", RemoteLogonOptionTypeDayInterval = 85, InteractiveLogonOptionTypeDayInterval = 84, MaxAttemptCount = 6 })).IsOk);
            var updated = await Stored("bounds");
            // Remote 85 is cut to 84 and attempts 6 to 5. Interactive 84 sits on the bound and is
            // kept.
            Assert.Equal((short?)84, updated.RemoteLogonOptionTypeDayInterval);
            Assert.Equal((short?)84, updated.InteractiveLogonOptionTypeDayInterval);
            Assert.Equal(5, updated.MaxAttemptCount);
            // Values inside the bounds, 14 days and 3 attempts, must be stored unchanged.
            Assert.True((await mfas.UpdateTFAPolicy(new t_MfasDto { Id = added.Id, Name = "bounds", RemoteLogonOptionTypeDayInterval = 14, MaxAttemptCount = 3 })).IsOk);
            Assert.Equal(((short?)14, 3), ((await Stored("bounds")).RemoteLogonOptionTypeDayInterval, (await Stored("bounds")).MaxAttemptCount));

            // An unknown policy: not updated.
            var unknown = await mfas.UpdateTFAPolicy(new t_MfasDto { Id = -1, Name = "none", MaxAttemptCount = 3 });
            Assert.False(unknown.IsOk);
            Assert.Equal(MessageConstants.UpdateFail, unknown.Message);
        }

        [Fact]
        public async Task PortalSmsTextReplacesRefAndOtpPlaceholdersOrPrefixesTheCode()
        {
            // Binding to port 0 lets the system pick a free port. Stopping the listener at once
            // lets HttpListener take that port for the gateway.
            var gateway = new TcpListener(IPAddress.Loopback, 0);
            gateway.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)gateway.LocalEndpoint).Port}/";
            gateway.Stop();
            using var listener = new HttpListener { Prefixes = { prefix } };
            listener.Start();
            // Hands each request body from the listener loop to the test. Take with a ten-second
            // token fails the test rather than hanging when no SMS is posted.
            var received = new BlockingCollection<string>();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        received.Add(await reader.ReadToEndAsync());
                    // Each request gets an empty 200 and is closed, so the program's HTTP call to
                    // the gateway completes.
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });

            // SMS sign-in changes the portal settings for every user; no other test here signs in through the domain.
            var root = await _factory.RootClientAsync();
            await root.PostAsJsonAsync("api/seslim/web/Domains/AddDomain", new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = "administrator", Password = "Passw0rd!", MobileAttribute = "mobile" });
            var domainGuid = (string)JObject.Parse(await root.GetStringAsync("api/seslim/web/Domains/GetAllDomains"))["data"][0]["objectGUID"];
            using (var scope = _factory.Services.CreateScope())
            {
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // The received body later parses as JSON with "to" and "text", showing that
                // <@PHONE> and <@MESSAGE> in this RequestBody were filled in before sending.
                var provider = new SLSmsSettingsItem { ApiUrl = prefix + "send", MethodType = "POST", ContentType = "application/json", HttpAccept = "application/json", Header = "", RequestBody = "{\"to\":\"<@PHONE>\",\"text\":\"<@MESSAGE>\"}" };
                Assert.True((await scope.ServiceProvider.GetRequiredService<ISmsProvidersService>().AddOrUpdateSettingsAsync(new SmsProviderItem { smsProviderEnum = SMS.Provider.Enums.SmsProviderEnum.GenericProvider, smsProvider = JsonConvert.SerializeObject(provider) })).IsOk);
                // IsSmsEnabled allows the SMS option that both sign-ins below request through
                // OptionScopeId.
                Assert.True((await settings.AddOrUpdateSettingsAsync(SettingsRow(SettingsType.Portal2FASettings, new Portal2FASettingsDto { IsSmsEnabled = true, FailedAttempt = 5, ResetTimeoutMinute = 3 }))).IsOk);
                Assert.True((await settings.AddOrUpdateSmsTextSettingsAsync(SettingsRow(SettingsType.SmsTextSettings, new SmsTextSettingsDto { smsText = "Ref <@REF> kod <@OTP>." }))).IsOk);
            }

            // Both placeholders in the text: each replaced by the reference and the code.
            var alice = await ApiFactory.LoginAsync(_factory.CreateClient(), new { SamAccountName = "alice", Password = "Alice#123", DomainNetBios = "SAMPLE", DomainGuid = domainGuid, OptionScopeId = (long)MfaOptionsEnum.Sms });
            var sent = JObject.Parse(received.Take(new CancellationTokenSource(10000).Token));
            Assert.Equal("905551110001", (string)sent["to"]);
            // "Ref " must be followed by five characters with no space or '<', so <@REF> was
            // replaced. "kod " must be followed by six digits, so <@OTP> became the code.
            Assert.Matches("^Ref [^ <]{5} kod [0-9]{6}\\.$", (string)sent["text"]);

            // Only one placeholder: the code goes in front of the text as it stands.
            using (var scope = _factory.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().AddOrUpdateSmsTextSettingsAsync(SettingsRow(SettingsType.SmsTextSettings, new SmsTextSettingsDto { smsText = "Ref <@REF>" }));
            var bob = await ApiFactory.LoginAsync(_factory.CreateClient(), new { SamAccountName = "bob", Password = "Bob#123", DomainNetBios = "SAMPLE", DomainGuid = domainGuid, OptionScopeId = (long)MfaOptionsEnum.Sms });
            // With only <@REF> in the text, a fixed lead-in and the six-digit code come first. The
            // $ anchor then requires the literal "<@REF>" at the end, so the reference is not
            // filled in.
            Assert.Matches("^Doğrulama kodunuz: [0-9]{6} Ref <@REF>$", (string)JObject.Parse(received.Take(new CancellationTokenSource(10000).Token))["text"]);
            listener.Stop();

            // Each code step answers with the reference the SMS carried.
            Assert.True((bool)bob["isOk"], bob.ToString());
            Assert.True((bool)alice["isOk"], alice.ToString());
            // The reference in alice's answer must equal the five characters after "Ref " in her
            // SMS. This ties the sign-in's answer to the message actually sent.
            Assert.Equal((string)alice["data"]["otpReferenceCode"], System.Text.RegularExpressions.Regex.Match((string)sent["text"], "^Ref ([^ ]+)").Groups[1].Value);
        }

        /// <summary>
        /// Builds a settings row keyed by the SettingsType guid, with the guid's text as
        /// SettingsName and the value stored as its JSON.
        /// </summary>
        private static t_SettingsDto SettingsRow(Guid rowGuid, object value) => new() { RowGUID = rowGuid, SettingsName = rowGuid.ToString(), JSON = JsonConvert.SerializeObject(value) };

        [Fact]
        public void AutoMapperConfigurationIsValid()
        {
            // AssertConfigurationIsValid throws when any AutoMapper map leaves destination members
            // unmapped, which fails the test.
            _factory.Services.GetRequiredService<IMapper>().ConfigurationProvider.AssertConfigurationIsValid();
        }
    }
}

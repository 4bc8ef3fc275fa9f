/*
 * Exercises the shared web helpers in two xUnit classes. The first covers encryption round trips,
 * signed agent requests, TOTP codes and syslog delivery over UDP, using one shared key. The second
 * writes a JSON directory file to the temp folder and points SL_DIRECTORY_FILE at it in its
 * constructor, so login and search read that file. Its Dispose restores the variable and deletes
 * the file. Because that variable belongs to the whole process, the directory class sits in a
 * collection with parallel runs turned off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Newtonsoft.Json;
using OtpNet;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The 006 helpers: encryption, agent request verification, TOTP and syslog.
    /// </summary>
    public class WebCommonTests
    {
        /// <summary>
        /// ProcudctGUIDStr is the one key used here for encrypting, decrypting and signing, so
        /// every helper call sees matching values.
        /// </summary>
        private static readonly string Key = ApplicationStatics.ProcudctGUIDStr;

        [Fact]
        public void EncryptedValueDecryptsBackAndPlainValuePassesUnchanged()
        {
            var cipher = "Passw0rd!".ToEncrypt(Key);

            Assert.NotEqual("Passw0rd!", cipher);
            Assert.Equal("Passw0rd!", cipher.ToDecrypt(Key));
            // Decrypting text that was never encrypted returns it as it is.
            Assert.Equal("Passw0rd!", "Passw0rd!".ToDecrypt(Key));
            // Because plain text passes through, decrypting an already decrypted value again is
            // harmless.
            Assert.Equal("Passw0rd!", cipher.ToDecrypt(Key).ToDecrypt(Key));
        }

        /// <summary>
        /// A request as the agent builds it: the body as JSON inside a RequestDto with a UTC
        /// expiry, encrypted, and signed over the cipher text.
        /// </summary>
        private static ShellRequestDto AgentRequest(object body, DateTime validUntil)
        {
            // The body is serialized twice: first into the Data string, then as part of the
            // RequestDto wrapper. Only after that is the whole wrapper encrypted.
            var requestData = JsonConvert.SerializeObject(new RequestDto { Data = JsonConvert.SerializeObject(body), ValidUntil = validUntil }).ToEncrypt(Key);
            // The signature covers the cipher text, not the plain JSON, so the verifier can check
            // it before decrypting.
            return new ShellRequestDto { RequestData = requestData, Signature = requestData.ToSignature(Key) };
        }

        [Fact]
        public void VerifyRequestAcceptsSignedRequestAndRefusesBadSignatureOrExpired()
        {
            var helper = RequestVerificationHelper<MessageCompletedDto>.Instance;

            // The expiry is one minute ahead, which leaves the check room even if the test runs
            // slowly.
            var (data, isValid) = helper.VerifyRequest(AgentRequest(new MessageCompletedDto { ActionId = 42 }, DateTime.UtcNow.AddMinutes(1)));
            Assert.True(isValid);
            Assert.Equal(42, data.ActionId);

            var tampered = AgentRequest(new MessageCompletedDto { ActionId = 42 }, DateTime.UtcNow.AddMinutes(1));
            // A signature made with any other key no longer matches the cipher text, so
            // verification fails even though the payload is intact.
            tampered.Signature = tampered.RequestData.ToSignature("another key");
            Assert.False(helper.VerifyRequest(tampered).IsValid);

            // The signature is valid here, but the request expired a second ago, so only the
            // expiry check can cause the refusal.
            Assert.False(helper.VerifyRequest(AgentRequest(new MessageCompletedDto { ActionId = 42 }, DateTime.UtcNow.AddSeconds(-1))).IsValid);
        }

        [Fact]
        public void TotpCodeOfTheSecretValidatesAndAnOldOneDoesNot()
        {
            var helper = AuthenticatorHelper.Instance;
            var secret = helper.SecretKeyGenerator();
            // The generated secret is Base32 text, and OtpNet needs its raw bytes to compute
            // matching codes.
            var totp = new Totp(Base32Encoding.ToBytes(secret));

            Assert.True(helper.ValidateQRCodeData(secret, totp.ComputeTotp(DateTime.UtcNow)));
            // OtpNet steps every 30 seconds by default, so a code from five minutes back is ten
            // steps old and outside the accepted window.
            Assert.False(helper.ValidateQRCodeData(secret, totp.ComputeTotp(DateTime.UtcNow.AddMinutes(-5))));
        }

        /// <summary>
        /// Sends one message through SyslogHelper to a UDP listener on a free loopback port and
        /// returns what arrived.
        /// </summary>
        private static string SendSyslog(SyslogMessageType type, DateTime eventTime)
        {
            // Binding to port 0 lets the operating system pick a free port, so parallel runs do
            // not collide.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // If no datagram arrives within 5000 ms, Receive throws instead of blocking the test
            // forever.
            listener.Client.ReceiveTimeout = 5000;
            var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;

            var (sent, error) = SyslogHelper.Instance.Send(new SyslogMessageItem("127.0.0.1", port, SyslogFacilityEnum.Local0, SyslogLevelEnum.Warning, "user alice logged on", false, false, type, eventTime));
            // The helper's error text becomes the assertion message, so a failed send shows its
            // cause.
            Assert.True(sent, error);

            // Receive overwrites this endpoint with the sender's address; the starting value only
            // fills the ref parameter.
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(listener.Receive(ref from));
        }

        [Fact]
        public void SyslogMessageReachesUdpListenerInTheAskedFormat()
        {
            var culture = CultureInfo.CurrentCulture;
            // Month abbreviations follow the current culture, and invariant culture makes the
            // expected "Mar" hold on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // 1234560 ticks of 100 ns each add 0.123456 s, which the RFC 5424 timestamp prints
                // as six fractional digits.
                var time = new DateTime(2025, 3, 5, 14, 7, 9, DateTimeKind.Utc).AddTicks(1234560);
                var host = Environment.MachineName;

                // Priority: Local0 (16) * 8 + Warning (4) = 132.
                Assert.Equal($"<132>1 2025-03-05T14:07:09.123456Z {host} SessionLimit {Environment.ProcessId} 1 - user alice logged on",
                    SendSyslog(SyslogMessageType.Rfc5424, time));
                // RFC 3164 pads a single-digit day with a space to two characters. The next line
                // adds ten days to reach a two-digit day that fills the field.
                Assert.Equal($"<132>Mar  5 14:07:09 {host}: user alice logged on", SendSyslog(SyslogMessageType.Rfc3164, time));
                Assert.Equal($"<132>Mar 15 14:07:09 {host}: user alice logged on", SendSyslog(SyslogMessageType.Rfc3164, time.AddDays(10)));
            }
            finally
            {
                // Restoring the culture in finally keeps other tests unaffected even when an
                // assertion throws.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SyslogOverUdpToAnUnknownServerReportsFailure()
        {
            // The .invalid top-level domain is reserved and never resolves. The failure therefore
            // shows up as a false result with a message, not as an exception.
            var (sent, error) = SyslogHelper.Instance.Send(new SyslogMessageItem("no-such-host.invalid", 514, SyslogFacilityEnum.User, SyslogLevelEnum.Information, "user alice logged on", false, false, SyslogMessageType.Rfc5424, DateTime.Now));
            Assert.False(sent);
            Assert.NotEmpty(error);
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other, which
    /// protects the shared environment variable.
    /// </summary>
    [CollectionDefinition(nameof(DirectoryTests), DisableParallelization = true)]
    public class DirectoryTestsCollection { }

    /// <summary>
    /// Login and search against a small directory file of its own (the directory stand-in reads
    /// the file named by SL_DIRECTORY_FILE). Runs alone, since that variable is process-wide.
    /// </summary>
    [Collection(nameof(DirectoryTests))]
    public class DirectoryTests : IDisposable
    {
        private const string Fqdn = "test.local";
        private const string Password = "S3cret!pw";
        private static readonly Guid JsmithGuid = Guid.Parse("0a6c1f5e-3b1d-4c55-9b8e-2f1a6d9c7e01");
        /// <summary>
        /// The old value is captured before the constructor overwrites it, so Dispose can put it
        /// back.
        /// </summary>
        private readonly string previousFile = Environment.GetEnvironmentVariable("SL_DIRECTORY_FILE");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), $"sl_directory_{Guid.NewGuid():N}.json");

        public DirectoryTests()
        {
            // Every user built here shares the same default password and belongs to the same
            // group.
            static object User(string sam, string cn, Guid guid, int userAccountControl, string password = Password) => new Dictionary<string, object>
            {
                ["distinguishedName"] = $"CN={cn},OU=Staff,DC=test,DC=local", ["objectClass"] = new[] { "top", "person", "organizationalPerson", "user" },
                ["password"] = password, ["cn"] = cn, ["sAMAccountName"] = sam, ["userPrincipalName"] = $"{sam}@{Fqdn}",
                ["objectGUID"] = guid, ["userAccountControl"] = userAccountControl, ["memberOf"] = new[] { "CN=Smith Team,OU=Staff,DC=test,DC=local" }
            };

            // Besides users, the file holds the domain root, the OU and a group whose name also
            // contains the search term.
            var entries = new object[]
            {
                new { distinguishedName = "DC=test,DC=local", objectClass = new[] { "top", "domain", "domainDNS" }, objectGUID = Guid.NewGuid() },
                new { distinguishedName = "OU=Staff,DC=test,DC=local", objectClass = new[] { "top", "organizationalUnit" }, objectGUID = Guid.NewGuid() },
                User("jsmith", "John Smith", JsmithGuid, 512),
                User("ksmith", "Kate Smith", Guid.NewGuid(), 514),
                User("mjones", "Mary Jones", Guid.NewGuid(), 512),
                new { distinguishedName = "CN=Smith Team,OU=Staff,DC=test,DC=local", objectClass = new[] { "top", "group" }, cn = "Smith Team", sAMAccountName = "smith-team", objectGUID = Guid.NewGuid() }
            };
            // The entries are written under an "entries" property of one JSON object.
            File.WriteAllText(file, JsonConvert.SerializeObject(new { entries }));
            Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", previousFile);
            File.Delete(file);
        }

        [Fact]
        public async Task LoginAcceptsRightPasswordAndRefusesWrongOne()
        {
            // The portal sends the password encrypted; LoginUser decrypts it.
            var ok = await LoginHelper.Instance.LoginUser(new ActiveDirectorySettingsDto { FQDN = Fqdn }, new UserADLoginDto { SamAccountName = "jsmith", Password = Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr) });
            Assert.True(ok.IsSuccess);
            Assert.Equal(JsmithGuid, ok.UserObjectGUID);

            var wrong = await LoginHelper.Instance.LoginUser(new ActiveDirectorySettingsDto { FQDN = Fqdn }, new UserADLoginDto { SamAccountName = "jsmith", Password = "wrong".ToEncrypt(ApplicationStatics.ProcudctGUIDStr) });
            Assert.False(wrong.IsSuccess);
            // A failed login returns an empty GUID, not the user's.
            Assert.Equal(Guid.Empty, wrong.UserObjectGUID);
        }

        [Fact]
        public async Task PolicySearchFindsUsersAndGroupsByPartOfNameWithoutDisabledAccounts()
        {
            // Only the two maps that the search helper uses are configured.
            var mapper = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<t_Domains, ActiveDirectorySettingsDto>();
                cfg.CreateMap<LdapResponseDto, ADSearchResponseDto>();
            }).CreateMapper();
            // The search binds as a user from the file, with the password encrypted like a stored
            // domain setting.
            var domain = new t_Domains { FQDN = Fqdn, Port = 389, TLS = false, AdAuthentication = true, UserName = "mjones", Password = Password.ToEncrypt(ApplicationStatics.ProcudctGUIDStr) };

            var result = await ADHelper.Instance.SearchUserAndGroupOrOUInformation("smith", domain, mapper);

            Assert.True(result.IsOk);
            // "smith" matches three names, but the disabled account is excluded. Sorting makes the
            // check independent of the order results come back in.
            Assert.Equal(new[] { "jsmith", "smith-team" }, ((List<ADSearchResponseDto>)result.Data).Select(r => r.SamAccountName).OrderBy(n => n));
        }
    }
}

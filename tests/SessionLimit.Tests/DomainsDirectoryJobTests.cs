using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Helpers;
using Xunit;
using Xunit.Abstractions;

namespace SessionLimit.Tests
{
    /// <summary>Domains, directory searches and the directory sync workers, each class on a database of its own.</summary>
    public static class DomainsDirectoryJobTests
    {
        /// <summary>Shared calls of the domain, directory search and directory sync tests.</summary>
        public abstract class Base
        {
            public const string SampleGuid = "3a21cd32-084f-4f68-8f01-d27ce997fb92";
            protected readonly ApiFactory _factory;
            private readonly ITestOutputHelper _output;

            protected Base(ApiFactory factory, ITestOutputHelper output)
            {
                _factory = factory;
                _output = output;
            }

            /// <summary>A portal call: GET without a body, POST with one; the status and the JSON answer.</summary>
            protected async Task<(HttpStatusCode Status, JObject Body)> PortalAsync(HttpClient portal, string path, object body = null)
            {
                var (status, text) = await ApiFactory.SendAsync(portal, "api/seslim/web/" + path, body, _output);
                return (status, JObject.Parse(text));
            }

            protected static object Sample(string password, string mobileAttribute = "mobile", string userName = "administrator") =>
                new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = userName, Password = password, MobileAttribute = mobileAttribute };

            protected List<string> Rows(string sql)
            {
                using var connection = new NpgsqlConnection(_factory.ConnectionString);
                connection.Open();
                using var reader = new NpgsqlCommand(sql, connection).ExecuteReader();
                var rows = new List<string>();
                while (reader.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i)))));
                return rows;
            }
        }

        /// <summary>DomainsController: add, read, test, update, attributes and delete of the sample domain.</summary>
        public class Domains : Base, IClassFixture<ApiFactory>
        {
            public Domains(ApiFactory factory, ITestOutputHelper output) : base(factory, output) { }

            [Fact]
            public async Task DomainIsCheckedAgainstTheDirectoryStoredWithEncryptedPasswordAndSoftDeleted()
            {
                var root = await _factory.RootClientAsync();

                // Add: the mobile attribute is required, the credentials are tried live, a second add is a duplicate.
                Assert.Equal("The mobile attribute must not be empty.", (string)(await PortalAsync(root, "Domains/AddDomain", Sample("Passw0rd!", " "))).Body["message"]);
                Assert.Equal("The connection to the domain failed.", (string)(await PortalAsync(root, "Domains/AddDomain", Sample("wrong"))).Body["message"]);
                var add = await PortalAsync(root, "Domains/AddDomain", Sample("Passw0rd!"));
                Assert.Equal(SampleGuid, (string)add.Body["data"]);
                Assert.Equal("The domain already exists.", (string)(await PortalAsync(root, "Domains/AddDomain", Sample("Passw0rd!"))).Body["message"]);

                // The directory gives NetBIOS name and SID; the password is kept encrypted with the product key.
                var domain = (await PortalAsync(root, "Domains/GetAllDomains")).Body["data"].Single(d => (string)d["objectGUID"] == SampleGuid);
                Assert.Equal("SAMPLE", (string)domain["netBIOS"]);
                Assert.Equal("S-1-5-21-3623811015-3361044348-30300820", (string)domain["objectSID"]);
                var stored = (string)domain["password"];
                Assert.NotEqual("Passw0rd!", stored);
                Assert.Equal("Passw0rd!", stored.ToDecrypt(ApplicationStatics.ProcudctGUIDStr));
                Assert.Equal(SampleGuid, (string)(await PortalAsync(root, $"Domains/GetDomainByGuid?ObjectGUID={SampleGuid}")).Body["data"]["objectGUID"]);
                var unknown = await PortalAsync(root, $"Domains/GetDomainByGuid?ObjectGUID={Guid.NewGuid()}");
                Assert.Equal((HttpStatusCode.BadRequest, "The domain was not found."), (unknown.Status, (string)unknown.Body["message"]));

                // The encrypted password as the portal holds it serves the connection test and the update.
                Assert.True((bool)(await PortalAsync(root, "Domains/ConnectionTest", Sample(stored))).Body["isOk"]);
                var wrongTest = await PortalAsync(root, "Domains/ConnectionTest", Sample("wrong"));
                Assert.Equal((HttpStatusCode.BadRequest, "The connection to the domain failed."), (wrongTest.Status, (string)wrongTest.Body["message"]));
                Assert.Equal("The connection to the domain failed.", (string)(await PortalAsync(root, "Domains/Update", Sample("wrong", "telephoneNumber"))).Body["message"]);
                Assert.Equal("The record was updated.", (string)(await PortalAsync(root, "Domains/Update", Sample(stored, "telephoneNumber", @"SAMPLE\administrator"))).Body["message"]);
                var row = Rows("SELECT \"UserName\", \"MobileAttribute\", \"Password\" FROM \"t_Domains\"").Single().Split('|');
                Assert.Equal(("administrator", "telephoneNumber", "Passw0rd!"), (row[0], row[1], row[2].ToDecrypt(ApplicationStatics.ProcudctGUIDStr)));

                // Attributes of the stored domain (its stored password) and of unsaved details.
                var attributes = (await PortalAsync(root, $"Domains/GetAllAttributes?ObjectGUID={SampleGuid}")).Body["data"].Select(a => (string)a["value"]).ToList();
                Assert.Contains("mobile", attributes);
                Assert.Contains("telephoneNumber", attributes);
                Assert.Equal("The domain was not found.", (string)(await PortalAsync(root, $"Domains/GetAllAttributes?ObjectGUID={Guid.NewGuid()}")).Body["message"]);
                var byObject = await PortalAsync(root, "Domains/GetAllAttributesByDomainObj", new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = "administrator", Password = stored });
                Assert.Equal(attributes, byObject.Body["data"].Select(a => (string)a["value"]));
                // A refused bind gives no attributes, still as a success.
                byObject = await PortalAsync(root, "Domains/GetAllAttributesByDomainObj", new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = "administrator", Password = "wrong" });
                Assert.True((bool)byObject.Body["isOk"]);
                Assert.Empty((JArray)byObject.Body["data"]);

                // The tracker caches the domain list; deleting the only domain must empty it on the next pass.
                await ApiFactory.WaitUntilAsync(() => CacheHelper.Get<List<t_Domains>>(ApplicationStatics.ProcudctGUIDStr + "_Domains") != null, 30, "the tracker did not cache the domains");

                // Delete is soft: a second delete fails, and adding the domain again brings back the same row.
                Assert.Equal("The record was deleted.", (string)(await PortalAsync(root, $"Domains/DeleteByGuid?guid={SampleGuid}", new { })).Body["message"]);
                var again = await PortalAsync(root, $"Domains/DeleteByGuid?guid={SampleGuid}", new { });
                Assert.Equal((HttpStatusCode.BadRequest, "The record could not be deleted."), (again.Status, (string)again.Body["message"]));
                Assert.Equal("1|1", Rows("SELECT \"Id\", \"IsDeleted\" FROM \"t_Domains\"").Single());
                // The tracker's next pass drops the deleted (only) domain from the cached lists.
                await ApiFactory.WaitUntilAsync(async () => !(await PortalAsync(root, "Domains/GetAllDomains")).Body["data"].HasValues, 30, "the deleted domain stayed listed");
                Assert.False(JObject.Parse(await _factory.CreateClient().GetStringAsync("api/seslim/web/Login/GetDomains"))["data"].HasValues);
                Assert.True((bool)(await PortalAsync(root, "Domains/AddDomain", Sample("Passw0rd!"))).Body["isOk"]);
                Assert.Equal("1|0", Rows("SELECT \"Id\", \"IsDeleted\" FROM \"t_Domains\"").Single());
            }
        }

        /// <summary>The portal's directory searches and the login page's domain list.</summary>
        public class DirectorySearch : Base, IClassFixture<ApiFactory>
        {
            public DirectorySearch(ApiFactory factory, ITestOutputHelper output) : base(factory, output) { }

            private async Task<List<string>> SearchAsync(HttpClient portal, string path, string key, string domainGuid = SampleGuid)
            {
                var (_, body) = await PortalAsync(portal, path, new { SearchKey = key, DomainObjectGuid = domainGuid });
                return body["data"]["data"].Select(r => $"{r["samAccountName"]}:{r["objectType"]}").OrderBy(r => r, StringComparer.Ordinal).ToList();
            }

            [Fact]
            public async Task SearchesFindUsersGroupsComputersAndOUsOfTheStoredDomain()
            {
                var (admin, domainGuid) = await _factory.AdminClientAsync();
                Assert.Equal(SampleGuid, domainGuid);

                // The login page lists the domain without signing in.
                var domains = JObject.Parse(await _factory.CreateClient().GetStringAsync("api/seslim/web/Login/GetDomains"))["data"];
                Assert.Contains(domains, d => (string)d["name"] == "sample.local" && (string)d["objectGuid"] == SampleGuid);

                // Role search: users (disabled ones too) and groups by part of the account name.
                Assert.Equal(new[] { "carol:USER" }, await SearchAsync(admin, "Role/GetDomainUser", "carol"));
                Assert.Equal(new[] { "IT Staff:GROUP" }, await SearchAsync(admin, "Role/GetDomainUser", "Staff"));

                // Policy user search adds OUs, leaves disabled users out, and labels each hit with its distinguished name.
                Assert.Equal(new[]
                {
                    "IT Staff (CN=IT Staff,OU=Staff,DC=sample,DC=local):GROUP", "Staff (OU=Staff,DC=sample,DC=local):ORGANIZATIONAL-UNIT",
                }, await SearchAsync(admin, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", "Staff"));
                Assert.Empty(await SearchAsync(admin, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", "carol"));
                Assert.Equal(new[] { "Workstations (OU=Workstations,DC=sample,DC=local):ORGANIZATIONAL-UNIT" },
                    await SearchAsync(admin, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", "OU=Workstations,DC=sample,DC=local"));
                var hit = (await PortalAsync(admin, "SessionProtectionPolicy/GetDomainUserAndGroupOrOU", new { SearchKey = "alice", DomainObjectGuid = SampleGuid })).Body["data"]["data"].Single();
                Assert.Equal(("sample.local", 1L), ((string)hit["domainName"], (long)hit["domainId"]));

                // Policy computer search: computers by name, groups and OUs (an OU matched twice is listed once).
                Assert.Equal(new[] { "WS01:COMPUTER", "WS02:COMPUTER", "Workstations:ORGANIZATIONAL-UNIT" },
                    await SearchAsync(admin, "SessionProtectionPolicy/GetDomainComputerAndGroupOrOU", "W"));
                Assert.Equal(new[] { "DC01:COMPUTER" }, await SearchAsync(admin, "SessionProtectionPolicy/GetDomainComputerAndGroupOrOU", "DC"));

                // An unknown domain is refused; the policy searches need a policy permission that root lacks.
                var unknown = await PortalAsync(admin, "SessionProtectionPolicy/GetDomainComputerAndGroupOrOU", new { SearchKey = "W", DomainObjectGuid = Guid.NewGuid() });
                Assert.Equal((HttpStatusCode.BadRequest, "The domain could not be fetched."), (unknown.Status, (string)unknown.Body["message"]));
                var root = await _factory.RootClientAsync();
                Assert.Equal(HttpStatusCode.Forbidden, (await root.PostAsJsonAsync("api/seslim/web/SessionProtectionPolicy/GetDomainUserAndGroupOrOU", new { SearchKey = "a", DomainObjectGuid = SampleGuid })).StatusCode);
            }
        }

        [CollectionDefinition("DomainsDirectoryJobTests.DirectorySync", DisableParallelization = true)]
        public class DirectorySyncCollection { }

        /// <summary>
        /// The directory sync workers against a copy of the sample directory (SL_DIRECTORY_FILE is
        /// process-wide, so this class runs alone and puts the variable back afterwards).
        /// </summary>
        [Collection("DomainsDirectoryJobTests.DirectorySync")]
        public class DirectorySync : Base, IClassFixture<ApiFactory>, IDisposable
        {
            private readonly string previousFile = Environment.GetEnvironmentVariable("SL_DIRECTORY_FILE");
            private readonly string file = Path.Combine(Path.GetTempPath(), $"sl_directory_{Guid.NewGuid():N}.json");

            public DirectorySync(ApiFactory factory, ITestOutputHelper output) : base(factory, output)
            {
                File.Copy(previousFile, file);
                Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", file);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", previousFile);
                File.Delete(file);
            }

            private List<string> Memberships(string owner) => Rows(
                $"SELECT o.\"Name\" FROM \"t_ADObjectMaps\" m JOIN \"t_ADObjects\" o ON o.\"Id\" = m.\"ADObjectId\" WHERE m.\"IsDeleted\" = 0 AND {owner} ORDER BY 1");

            [Fact]
            public async Task WorkersRefreshUsersAndComputersWithTheirGroupsAndOUsOnTheAgentSettingsInterval()
            {
                // Alice comes into the database through her portal sign-in, WS01 through its agent's heartbeat.
                var (admin, _) = await _factory.AdminClientAsync();
                // Dave is logged on and no policy exists yet: the heartbeat is answered once the tracker has cached the (empty) policy maps.
                var dave = new UserAgentDto { SessionId = 1, Domain = "SAMPLE", UserName = "dave", UserSID = "S-1-5-21-3623811015-3361044348-30300820-1107", LogonTime = DateTime.UtcNow, LogonUniqueId = "dave-1", IsValid = true, CreationDate = DateTime.UtcNow, LastActivityTime = DateTime.UtcNow };
                await ApiFactory.WaitUntilAsync(async () => (await _factory.CreateClient().PostAsync("api/seslim/Computer/SendHeartBeat",
                    ApiFactory.AgentRequest(new HeartBeatRequestDto("WS01", "sample.local", "Windows 11", "2.0.1", "WS01-UID", new() { dave }, new() { "127.0.0.1" })))).StatusCode == HttpStatusCode.OK, 30, "the heartbeat with a logged-on user was refused");
                const string alice = "m.\"UserId\" = (SELECT \"Id\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'alice')";
                const string ws01 = "m.\"ComputerId\" = (SELECT \"Id\" FROM \"t_Computers\" WHERE \"Name\" = 'WS01')";
                Assert.Equal(new[] { "IT Staff", "Staff" }, Memberships(alice));
                Assert.Equal(new[] { "IT Staff", "Workstations" }, Memberships(ws01));

                // The workers pass every AdItemsSync seconds (60 from the seed until their first wait ends).
                var settings = new { IsHidden = false, IsProtected = false, SecurityLevel = 8000, HeartbeatInterval = 60, MissingHeartbeat = 3, LogoffTimer = 60, LogonUITimeout = 60, AdItemsSync = 1, Language = "en-US", OfflineTime = 60, IsValid = true };
                Assert.True((bool)(await PortalAsync(admin, "Settings/AddOrUpdateAgentSettings", settings)).Body["isOk"]);

                // In the directory alice moves to Helpdesk (nested in IT Staff) and gets a new mobile; WS01 leaves its group.
                var directory = JObject.Parse(File.ReadAllText(file));
                var entries = (JArray)directory["entries"];
                var aliceEntry = entries.Single(e => (string)e["sAMAccountName"] == "alice");
                aliceEntry["memberOf"] = new JArray("CN=Helpdesk,OU=Staff,DC=sample,DC=local");
                aliceEntry["mobile"] = "+905559990001";
                entries.Single(e => (string)e["sAMAccountName"] == "WS01$")["memberOf"] = new JArray();
                // An object the directory gives without a change date is still synced (stored without it).
                ((JObject)entries.Single(e => (string)e["sAMAccountName"] == "Helpdesk")).Remove("whenChanged");
                File.WriteAllText(file, directory.ToString());

                await ApiFactory.WaitUntilAsync(() => Memberships(ws01).Count == 1 && Memberships(alice).Count == 3, 120, "no sync pass picked the directory change up");
                Assert.Equal(new[] { "Helpdesk", "IT Staff", "Staff" }, Memberships(alice));
                Assert.Equal(new[] { "Workstations" }, Memberships(ws01));
                Assert.Equal("2.0.1|Windows 11", Rows("SELECT \"AgentVersion\", \"OperatingSystem\" FROM \"t_Computers\" WHERE \"Name\" = 'WS01'").Single());
                Assert.Equal("+905559990001", Rows("SELECT \"Phone\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'alice'").Single().ToDecrypt(ApplicationStatics.ProcudctGUIDStr));
                Assert.Single(Rows("SELECT 1 FROM \"t_ADObjects\" WHERE \"Name\" = 'Helpdesk' AND \"WhenChanged\" IS NULL"));
            }
        }

        /// <summary>Users the agent reports through the heartbeat, and taking protection off a directory object.</summary>
        public class AgentUsers : Base, IClassFixture<ApiFactory>
        {
            public AgentUsers(ApiFactory factory, ITestOutputHelper output) : base(factory, output) { }

            private static UserAgentDto LoggedOn(string userName, string rid, int sessionId) => new() { SessionId = sessionId, Domain = "SAMPLE", UserName = userName, UserSID = "S-1-5-21-3623811015-3361044348-30300820-" + rid, LogonTime = DateTime.UtcNow, LogonUniqueId = userName + "-1", IsValid = true, CreationDate = DateTime.UtcNow, LastActivityTime = DateTime.UtcNow };

            private string User(string name) => Rows($"SELECT \"IsAgentUser\", \"UserTypeScopeId\" FROM \"t_Users\" WHERE \"SamAccountName\" = '{name}'").Single();

            [Fact]
            public async Task HeartbeatMakesKnownUsersAgentUsersAndUnprotectingAnOUResetsOnlyItsProtectedUsers()
            {
                var (admin, domainGuid) = await _factory.AdminClientAsync();
                var root = await _factory.RootClientAsync();

                // Bob comes in through a role assignment (not yet an agent user) and is made Unprotected.
                var bob = (await PortalAsync(root, "Role/GetDomainUser", new { SearchKey = "bob", DomainObjectGuid = domainGuid })).Body["data"]["data"];
                await PortalAsync(root, "Role/RoleAssignment", new JObject { ["DomainObjectGuid"] = domainGuid, ["RoleObjectGuid"] = "FCCFAA53-AA6C-4174-9013-0B4617953246", ["ADSearchResponseDto"] = bob });
                var bobId = long.Parse(Rows("SELECT \"Id\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'bob'").Single());
                Assert.True((bool)(await PortalAsync(admin, "Users/UsersChangeType", new { UserIdList = new[] { new { Id = bobId, AdObjectTypeScopeId = 7003 } }, UserTypeScopeId = 11002 })).Body["isOk"]);
                Assert.Equal("False|11002", User("bob"));

                // Bob's first heartbeat as a logged-on user makes him an agent user in the None scope.
                await ApiFactory.WaitUntilAsync(async () => (await _factory.CreateClient().PostAsync("api/seslim/Computer/SendHeartBeat",
                    ApiFactory.AgentRequest(new HeartBeatRequestDto("WS01", "sample.local", "Windows 11", "2.0.1", "WS01-UID", new() { LoggedOn("bob", "1105", 1), LoggedOn("dave", "1107", 2) }, new() { "127.0.0.1" })))).StatusCode == HttpStatusCode.OK, 30, "the heartbeat with logged-on users was refused");
                await ApiFactory.WaitUntilAsync(() => User("bob") == "True|11001", 90, "bob's heartbeat did not make him an agent user");

                // Alice is Protected under a policy; taking protection off the Staff OU (holding alice, bob
                // and dave) is about its Protected users and leaves bob in the None scope.
                await PortalAsync(admin, "SessionProtectionPolicy/AddSessionProtectionPolicy", new { Name = "Staff", Description = "two sessions", RemoteLimit = 2, RemoteLimitEnabled = true, InteractiveLimit = 2, InteractiveLimitEnabled = true, Enabled = true });
                var policyId = (long)(await PortalAsync(admin, "SessionProtectionPolicy/GetAllSPPolicy")).Body["data"].Single(p => (string)p["name"] == "Staff")["id"];
                var aliceId = long.Parse(Rows("SELECT \"Id\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'alice'").Single());
                Assert.True((bool)(await PortalAsync(admin, "Users/UsersChangeType", new { UserIdList = new[] { new { Id = aliceId, AdObjectTypeScopeId = 7003 } }, UserTypeScopeId = 11003, PolicyId = policyId })).Body["isOk"]);
                var staffId = long.Parse(Rows("SELECT \"Id\" FROM \"t_ADObjects\" WHERE \"Name\" = 'Staff'").Single());
                Assert.Equal(3, Rows($"SELECT 1 FROM \"t_ADObjectMaps\" WHERE \"ADObjectId\" = {staffId} AND \"IsDeleted\" = 0 AND \"UserId\" IS NOT NULL").Count);
                Assert.True((bool)(await PortalAsync(admin, "Users/TypeChangeNone", new[] { new { Id = staffId, AdObjectTypeScopeId = 7002 } })).Body["isOk"]);
                Assert.Equal("True|11001", User("bob"));

                // With the OU and bob's Helpdesk group both under the policy, bob's heartbeat makes him
                // Protected; taking protection off the OU leaves him Protected through Helpdesk.
                var helpdeskId = long.Parse(Rows("SELECT \"Id\" FROM \"t_ADObjects\" WHERE \"Name\" = 'Helpdesk'").Single());
                Assert.True((bool)(await PortalAsync(admin, "Users/UsersChangeType", new { UserIdList = new[] { new { Id = staffId, AdObjectTypeScopeId = 7002 }, new { Id = helpdeskId, AdObjectTypeScopeId = 7001 } }, UserTypeScopeId = 11003, PolicyId = policyId })).Body["isOk"]);
                await ApiFactory.WaitUntilAsync(() => CacheHelper.Get<List<t_PolicyUserMaps>>(ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMaps")?.Any(m => m.ADObjectId == helpdeskId) == true, 30, "the tracker did not cache the Helpdesk map");
                await ApiFactory.WaitUntilAsync(async () => (await _factory.CreateClient().PostAsync("api/seslim/Computer/SendHeartBeat",
                    ApiFactory.AgentRequest(new HeartBeatRequestDto("WS01", "sample.local", "Windows 11", "2.0.1", "WS01-UID", new() { LoggedOn("bob", "1105", 1) }, new() { "127.0.0.1" })))).StatusCode == HttpStatusCode.OK && User("bob") == "True|11003", 90, "bob's heartbeat did not make him Protected");
                Assert.True((bool)(await PortalAsync(admin, "Users/TypeChangeNone", new[] { new { Id = staffId, AdObjectTypeScopeId = 7002 } })).Body["isOk"]);
                Assert.Equal("True|11003", User("bob"));
            }
        }
    }
}

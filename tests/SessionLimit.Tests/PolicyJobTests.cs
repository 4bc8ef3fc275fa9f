/*
 * Drives the session protection and two-factor policy endpoints over HTTP as an admin, then checks
 * the JSON replies and, through direct SQL, the rows left in the change log, map and user tables.
 * All tests in a fixture share one admin client, created lazily through Admin. Each test builds
 * its own policies with AddPolicy and its own directory entries with Search. Several tests step
 * past HTTP into the host's service container to call repositories and services directly, removing
 * cache entries by key first so that results are read from the database. Change log counts are
 * asserted exactly, so every logged action shifts them.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Npgsql;
using Microsoft.Extensions.DependencyInjection;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Helpers;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The session protection and two-factor policy screens as the portal drives them: policies,
    /// their IP, computer and user/group maps, the limitations grid and the change log.
    /// </summary>
    public class PolicyJobTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Route prefixes joined directly to action names, so the trailing slash is needed; Tfa is
        /// used the same way for the two-factor endpoints.
        /// </summary>
        private const string Spp = "api/seslim/web/SessionProtectionPolicy/";
        private const string Tfa = "api/seslim/web/TFAPolicy/";
        /// <summary>
        /// xUnit builds a new test class instance per test, so the admin login is held in a static
        /// map keyed by fixture. It stores the Task rather than its result, so concurrent tests
        /// await one login instead of each starting their own.
        /// </summary>
        private static readonly Dictionary<ApiFactory, Task<(HttpClient Client, string DomainGuid)>> Admins = new();
        private readonly ApiFactory _factory;

        public PolicyJobTests(ApiFactory factory) => _factory = factory;

        /// <summary>
        /// Returns the shared login task for this fixture, creating it on first use.
        /// </summary>
        private Task<(HttpClient Client, string DomainGuid)> Admin()
        {
            // The lock guards only the dictionary lookup and insert; callers await the task
            // outside it, so a slow login never holds the lock.
            lock (Admins)
            {
                if (!Admins.TryGetValue(_factory, out var admin))
                    Admins[_factory] = admin = _factory.AdminClientAsync();
                return admin;
            }
        }

        /// <summary>
        /// Every reply is parsed as a JSON object, errors included, so a refused call can still be
        /// read for its status and message; a body that is not a JSON object throws here.
        /// </summary>
        private static async Task<(HttpStatusCode Status, JObject Body)> Send(HttpClient client, string url, object body = null)
        {
            var (status, text) = await ApiFactory.SendAsync(client, url, body);
            return (status, JObject.Parse(text));
        }

        /// <summary>The portal's directory pickers: the search results with the flags the screen sets.</summary>
        private static async Task<JArray> Search(HttpClient client, string domainGuid, string action, string key, bool isProtected = true)
        {
            // The picker reply nests the found list one level deeper, under data.data; the search
            // runs within the given domain.
            var found = (JArray)(await Send(client, Spp + action, new { SearchKey = key, DomainObjectGuid = domainGuid })).Body["data"]["data"];
            // The flags are set in place on the returned tokens. Tests later flip IsProtected on
            // the same tokens and send them again, so the changes travel with the objects.
            foreach (var item in found)
            {
                item["IsProtected"] = isProtected;
                item["RemoteLimitEnabled"] = true;
                item["InteractiveLimitEnabled"] = true;
            }
            return found;
        }

        /// <summary>
        /// Adds an enabled policy with both limits at 1 and returns its id. The id is looked up by
        /// name afterwards, so each test uses a policy name that no other live policy has; a
        /// repeated name fails the add, and Single fails on zero or two matches.
        /// </summary>
        private static async Task<long> AddPolicy(HttpClient client, string name)
        {
            var added = await Send(client, Spp + "AddSessionProtectionPolicy", new { Name = name, Description = "test", RemoteLimit = 1, RemoteLimitEnabled = true, InteractiveLimit = 1, InteractiveLimitEnabled = true, Enabled = true });
            Assert.True((bool)added.Body["isOk"]);
            return (long)(await Send(client, Spp + "GetAllSPPolicy")).Body["data"].Single(p => (string)p["name"] == name)["id"];
        }

        /// <summary>
        /// Opens a new connection on each call. It also runs the DDL in the cache test, where
        /// ExecuteScalar yields null and Convert.ToInt64(null) gives 0, so no cast error occurs
        /// there.
        /// </summary>
        private long Scalar(string sql)
        {
            using var connection = new NpgsqlConnection(_factory.ConnectionString);
            connection.Open();
            return Convert.ToInt64(new NpgsqlCommand(sql, connection).ExecuteScalar());
        }

        /// <summary>
        /// Counts every change log row for the policy, including rows written after it was deleted.
        /// The id is interpolated into the SQL and only ever comes from a long.
        /// </summary>
        private long ChangeLogRows(long policyId) => Scalar($"SELECT COUNT(*) FROM \"t_PolicyChangeLog\" WHERE \"PolicyId\" = {policyId}");

        [Fact]
        public async Task SessionProtectionPolicyIsAddedReadUpdatedReorderedAndDeleted()
        {
            // This test needs no domain, so the domain guid is discarded.
            var (admin, _) = await Admin();
            var office = await AddPolicy(admin, "Office");
            var remote = await AddPolicy(admin, "Remote");

            // " Office " is refused even though it differs from "Office" in its spaces, so the
            // name check compares trimmed names.
            var duplicate = await Send(admin, Spp + "AddSessionProtectionPolicy", new { Name = " Office ", RemoteLimit = 1 });
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.PolicyAlreadyExist), (duplicate.Status, (string)duplicate.Body["message"]));

            var update = await Send(admin, Spp + "UpdateSessionProtectionPolicy", new { Id = office, Name = "Office HQ", RemoteLimit = 3, RemoteLimitEnabled = true, InteractiveLimit = 2, InteractiveLimitEnabled = false, Enabled = false });
            Assert.True((bool)update.Body["isOk"]);
            var read = (await Send(admin, Spp + $"GetSPPById?id={office}")).Body["data"];
            Assert.Equal(("Office HQ", 3, false, false), ((string)read["name"], (int)read["remoteLimit"], (bool)read["interactiveLimitEnabled"], (bool)read["enableValue"]));
            // 2 rows: one for the add and one for the update. The refused duplicate add logged
            // nothing.
            Assert.Equal(2, ChangeLogRows(office));
            // As on add, the name is stored trimmed and another live policy's name is refused.
            Assert.True((bool)(await Send(admin, Spp + "UpdateSessionProtectionPolicy", new { Id = office, Name = " Office HQ ", RemoteLimit = 3, RemoteLimitEnabled = true, InteractiveLimit = 2, InteractiveLimitEnabled = false, Enabled = false })).Body["isOk"]);
            // The name sent with spaces reads back as "Office HQ", so the update also trims before
            // storing.
            Assert.Equal("Office HQ", (string)(await Send(admin, Spp + $"GetSPPById?id={office}")).Body["data"]["name"]);
            var taken = await Send(admin, Spp + "UpdateSessionProtectionPolicy", new { Id = office, Name = " Remote ", RemoteLimit = 1 });
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.PolicyAlreadyExist), (taken.Status, (string)taken.Body["message"]));
            var unknown = await Send(admin, Spp + "UpdateSessionProtectionPolicy", new { Id = 99999, Name = "x" });
            // The message is checked without the status, for an id that never existed.
            Assert.Equal(MessageConstants.PolicyNotFound, (string)unknown.Body["message"]);

            // The grid lists policies by priority; the reorder gives each policy the priority sent.
            await Send(admin, Spp + "UpdatePolicyPriority", new[] { new { PolicyId = office, PriorityOrder = 900 }, new { PolicyId = remote, PriorityOrder = 899 } });
            // Office gets 900 and Remote 899, so the list must end ..., Remote, ..., Office. This
            // also holds only while no other policy in the shared database has a priority above
            // 900.
            var ids = (await Send(admin, Spp + "GetAllSPPolicy")).Body["data"].Select(p => (long)p["id"]).ToList();
            Assert.True(ids.IndexOf(remote) < ids.IndexOf(office) && ids.IndexOf(office) == ids.Count - 1);

            // All or nothing: one unknown id in the list refuses the whole delete.
            var partly = await Send(admin, Spp + "DeleteSessionProtectionPolicies", new[] { office, 99999 });
            // The refusal leaves Office in place, as the successful delete of both ids on the next
            // line shows.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.PolicyNotFound), (partly.Status, (string)partly.Body["message"]));
            Assert.True((bool)(await Send(admin, Spp + "DeleteSessionProtectionPolicies", new[] { office, remote })).Body["isOk"]);
            // A deleted policy reads back as a null data value rather than an error status.
            Assert.Equal(JTokenType.Null, (await Send(admin, Spp + $"GetSPPById?id={office}")).Body["data"].Type);
            Assert.DoesNotContain((await Send(admin, Spp + "GetAllSPPolicy")).Body["data"], p => (long)p["id"] == remote);
            // A deleted policy is not updated.
            var deleted = await Send(admin, Spp + "UpdateSessionProtectionPolicy", new { Id = office, Name = "Office again", RemoteLimit = 1 });
            // Unlike the unknown id above, a soft-deleted id also gets the BadRequest status.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.PolicyNotFound), (deleted.Status, (string)deleted.Body["message"]));
            // Office: add, update, trimmed update, reorder, delete = 5. Remote: add, reorder,
            // delete = 3. So the refused name clash, refused partial delete and refused update of
            // a deleted policy write no rows, and the reorder logs once for each policy.
            Assert.Equal((5, 3), (ChangeLogRows(office), ChangeLogRows(remote)));
        }

        [Fact]
        public async Task IpRestrictionsAreAddedReplacedAndDeleted()
        {
            var (admin, _) = await Admin();
            var policy = await AddPolicy(admin, "Branch IPs");
            object Ip(long? id, string start) => new { Id = id, PolicyId = policy, IPTypeScopeId = 12002, IPRangeStart = start, IPRangeEnd = start + "9", RemoteLimitEnabled = true, InteractiveLimitEnabled = false };

            Assert.True((bool)(await Send(admin, Spp + "AddPolicyIpRestriction", new[] { Ip(null, "10.0.0.1"), Ip(null, "10.0.1.1") })).Body["isOk"]);
            var stored = (JArray)(await Send(admin, Spp + $"GetPolicyIpRestriction?policyId={policy}")).Body["data"];
            // Two rows sent in one request give two stored rows.
            Assert.Equal(2, stored.Count);

            // The list sent replaces the stored one: the first row is rewritten, the second left out
            // (so deleted) and a new one added.
            var first = (long)stored.Single(i => (string)i["ipRangeStart"] == "10.0.0.1")["id"];
            Assert.True((bool)(await Send(admin, Spp + "UpdatePolicyIpRestriction", new[] { Ip(first, "10.0.0.5"), Ip(0, "10.0.2.1") })).Body["isOk"]);
            stored = (JArray)(await Send(admin, Spp + $"GetPolicyIpRestriction?policyId={policy}")).Body["data"];
            // Sorted before comparing because the reply order is not part of the contract being
            // checked.
            Assert.Equal(new[] { "10.0.0.5", "10.0.2.1" }, stored.Select(i => (string)i["ipRangeStart"]).OrderBy(s => s));

            Assert.True((bool)(await Send(admin, Spp + $"DeleteIpRestrictionFromIPTable?ipId={first}")).Body["isOk"]);
            Assert.Single((JArray)(await Send(admin, Spp + $"GetPolicyIpRestriction?policyId={policy}")).Body["data"]);
            // Clears every remaining restriction of the policy at once.
            Assert.True((bool)(await Send(admin, Spp + $"DeletePolicyIpRestriction?policyId={policy}", new { })).Body["isOk"]);
            Assert.Empty((JArray)(await Send(admin, Spp + $"GetPolicyIpRestriction?policyId={policy}")).Body["data"]);
            // Add policy, add batch, replace batch, delete one row, delete all = 5, so each
            // request logs one row however many IP rows it carries.
            Assert.Equal(5, ChangeLogRows(policy));

            // Restrictions naming a policy that does not exist are refused as a whole.
            var noPolicy = await Send(admin, Spp + "AddPolicyIpRestriction", new[] { new { PolicyId = 99999, IPTypeScopeId = 12001, IPRangeStart = "10.9.9.9" } });
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.PolicyNotFound), (noPolicy.Status, (string)noPolicy.Body["message"]));
            var noRow = await Send(admin, Spp + "DeleteIpRestrictionFromIPTable?ipId=99999");
            // A missing restriction row gets its own message, distinct from a missing policy.
            Assert.Equal(MessageConstants.PolicyIpRestrictionNotFound, (string)noRow.Body["message"]);
        }

        [Fact]
        public async Task ComputerFoundInTheDirectoryIsMappedToThePolicyAndRemoved()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Workstations");
            // Only the first search result is mapped, as a one-element list.
            var ws01 = await Search(admin, domainGuid, "GetDomainComputerAndGroupOrOU", "WS01");

            // The computer list carries the found entry with the flags Search set; the directory
            // object list is sent empty because only the computer is mapped.
            var add = await Send(admin, Spp + "AddOrUpdatePolicyComputerMaps", new JObject { ["PolicyId"] = policy, ["ComputerList"] = ws01, ["ADObjectList"] = new JArray() });
            Assert.True((bool)add.Body["isOk"]);
            var maps = (JArray)(await Send(admin, Spp + $"GetPolicyComputerMaps?policyId={policy}")).Body["data"];
            // The map carries the computer's directory name and distinguished name as the search
            // returned them.
            Assert.Equal(("WS01", "CN=WS01,OU=Workstations,DC=sample,DC=local"), ((string)maps.Single()["computer"]["name"], (string)maps.Single()["computer"]["distinguishedName"]));

            Assert.True((bool)(await Send(admin, Spp + $"DeletePolicyComputerMaps?policyId={policy}", new { })).Body["isOk"]);
            // With no maps left, the data value is null rather than an empty array.
            Assert.Equal(JTokenType.Null, (await Send(admin, Spp + $"GetPolicyComputerMaps?policyId={policy}")).Body["data"].Type);
            // Add policy, add map, delete maps = 3.
            Assert.Equal(3, ChangeLogRows(policy));
        }

        [Fact]
        public async Task UsersAndGroupsFromTheDirectoryAreMappedAndShownInTheLimitationsGrid()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Staff Limits");
            var bob = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "bob");
            var itStaff = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "IT Staff");

            // One request maps a user and a group together. The first save of a policy's user list
            // reports AddSuccess, and later saves report UpdateSuccess.
            var add = await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(bob[0], itStaff[0]) });
            Assert.Equal(MessageConstants.AddSuccess, (string)add.Body["message"]);
            var maps = (JArray)(await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"];
            Assert.Equal(2, maps.Count);
            // A user map carries a nested user object and a group map a nested adObject, which is
            // why the two lookups use different paths.
            Assert.Contains(maps, m => (string)m.SelectToken("user.samAccountName") == "bob" && (bool)m["isProtected"]);
            Assert.Contains(maps, m => (string)m.SelectToken("adObject.name") == "IT Staff");

            // The grid is searched by policy name and lists the mapped principals. Group rows show
            // the group name in the samAccountName column.
            var grid = (await Send(admin, Spp + "GetPaginationData", new { GlobalSearch = "Staff Limits", CurPage = 1, PageSize = 20 })).Body["data"];
            // Ordinal order puts upper case before lower case, so "IT Staff" sorts before "bob".
            Assert.Equal(new[] { "IT Staff", "bob" }, grid["rows"].Select(r => (string)r["samAccountName"]).OrderBy(s => s, StringComparer.Ordinal));
            Assert.All(grid["rows"], r => Assert.Equal("Protected", (string)r["protectionTypeScopeName"]));

            // The same request with bob and the group unprotected changes both flags.
            bob[0]["IsProtected"] = itStaff[0]["IsProtected"] = false;
            // The same two tokens, now with IsProtected false, are sent again to the same policy.
            Assert.Equal(MessageConstants.UpdateSuccess, (string)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(bob[0], itStaff[0]) })).Body["message"]);
            Assert.All((JArray)(await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"], m => Assert.False((bool)m["isProtected"]));

            // Sending only bob leaves the group out: its map is retired.
            Assert.Equal(MessageConstants.UpdateSuccess, (string)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(bob[0]) })).Body["message"]);
            // Only bob's map remains.
            Assert.Single((JArray)(await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"]);

            Assert.True((bool)(await Send(admin, Spp + $"DeletePolicyUserMaps?policyId={policy}", new { })).Body["isOk"]);
            Assert.Equal(JTokenType.Null, (await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"].Type);
            // After the delete, the grid finds nothing under the policy name.
            Assert.Equal(0, (int)(await Send(admin, Spp + "GetPaginationData", new { GlobalSearch = "Staff Limits", CurPage = 1, PageSize = 20 })).Body["data"]["totalRowCount"]);
            // Add policy, add maps, change flags, retire the group, delete maps = 5, one row per
            // request.
            Assert.Equal(5, ChangeLogRows(policy));
        }

        [Fact]
        public async Task MapsLeftOutAndFlagsChangedInOneRequestAreBothSaved()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Two Groups");
            var itStaff = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "IT Staff");
            var helpdesk = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "Helpdesk");
            // Both groups start mapped and protected.
            Assert.Equal(MessageConstants.AddSuccess, (string)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(itStaff[0], helpdesk[0]) })).Body["message"]);

            // One save leaves IT Staff out and unprotects Helpdesk: the first map is retired, the
            // second keeps its map with the new flag.
            helpdesk[0]["IsProtected"] = false;
            // helpdesk[0] was set unprotected just before this save and is the only entry sent.
            Assert.Equal(MessageConstants.UpdateSuccess, (string)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(helpdesk[0]) })).Body["message"]);
            var map = (await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"].Single();
            Assert.Equal(("Helpdesk", false), ((string)map.SelectToken("adObject.name"), (bool)map["isProtected"]));

            // The same for users: dave left out, bob unprotected.
            var bob = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "bob");
            // The users are added alongside Helpdesk, which keeps its unprotected flag from the
            // save above.
            var dave = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "dave");
            Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(helpdesk[0], bob[0], dave[0]) })).Body["isOk"]);
            // After the second save, dave is retired and bob's map changes flag in the same
            // request.
            bob[0]["IsProtected"] = false;
            Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(helpdesk[0], bob[0]) })).Body["isOk"]);
            var maps = (await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"];
            // Each map becomes "name:flag". SelectToken returns null when the path is absent, so
            // ?? takes the group name or else the user name, and a JSON bool prints as "False".
            // Ordinal sort puts "Helpdesk" first.
            Assert.Equal(new[] { "Helpdesk:False", "bob:False" }, maps.Select(m => $"{m.SelectToken("adObject.name") ?? m.SelectToken("user.samAccountName")}:{m["isProtected"]}").OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public async Task PolicyUserMapCacheIsReadBackAndLoadedAgainAfterAFailedLoad()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Cached Maps");
            var dave = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "dave");
            // Search's whole result array is sent as the user list, so every "dave" match is
            // mapped.
            Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = dave })).Body["isOk"]);
            // The cache key the test removes so that each load reads the database.
            var key = ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMaps";
            // The repository is resolved from a scope because it is taken from the host's
            // container rather than through HTTP.
            using var scope = _factory.Services.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IPolicyUserMapsRepository>();

            // The list the cache loads is the list its reader returns.
            CacheHelper.Remove(key);
            // The entry was just removed, so this call performs a real load and returns the list
            // it stored.
            var loaded = await repository.SetCachePolicyUserMaps();
            Assert.Contains(loaded, m => m.PolicyId == policy);
            // ?. turns a null cached list into a failed comparison instead of a null reference
            // exception.
            Assert.Equal(loaded.Count, (await repository.GetCachePolicyUserMaps())?.Count);

            // A load that fails while the table cannot be read leaves no empty entry behind: the
            // next call loads again.
            CacheHelper.Remove(key);
            // Renaming the table makes the next load fail. Scalar returns 0 for this statement.
            Scalar("ALTER TABLE \"t_PolicyUserMaps\" RENAME TO \"t_PolicyUserMaps_away\"");
            try
            {
                // The method group is passed as the async delegate, so the call runs inside the
                // assertion and any exception type is accepted.
                await Assert.ThrowsAnyAsync<Exception>(repository.SetCachePolicyUserMaps);
            }
            finally
            {
                // The finally restores the table even if the assertion fails, so later tests in
                // the shared database still find it.
                Scalar("ALTER TABLE \"t_PolicyUserMaps_away\" RENAME TO \"t_PolicyUserMaps\"");
            }
            // ?? new() makes a null result fail as an assertion on an empty list rather than as an
            // exception.
            Assert.Contains(await repository.SetCachePolicyUserMaps() ?? new(), m => m.PolicyId == policy);
        }

        [Fact]
        public async Task UserInTwoMappedGroupsGetsThePolicyFirstInPriority()
        {
            var (admin, domainGuid) = await Admin();
            // Three policies: one per group, plus one used only to bring bob's rows in.
            var itPolicy = await AddPolicy(admin, "IT Staff Policy");
            var helpdeskPolicy = await AddPolicy(admin, "Helpdesk Policy");
            var userPolicy = await AddPolicy(admin, "Bob Direct");
            // Each group is mapped, protected, to its own policy.
            foreach (var (policy, name) in new[] { (itPolicy, "IT Staff"), (helpdeskPolicy, "Helpdesk") })
            {
                var group = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", name);
                // Only the first search hit for each group name is mapped.
                Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(group[0]) })).Body["isOk"]);
            }
            // Mapping bob brings his user row and his memberships of both groups; the direct map is
            // then removed, so only the group maps reach him.
            var bob = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "bob");
            // Every search hit for "bob" is sent to the third policy.
            Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = userPolicy, ["UserList"] = bob })).Body["isOk"]);
            Assert.True((bool)(await Send(admin, Spp + $"DeletePolicyUserMaps?policyId={userPolicy}", new { })).Body["isOk"]);
            // Bob's internal user id, read from the database because the service call below takes
            // that id.
            var bobId = Scalar("SELECT \"Id\" FROM \"t_Users\" WHERE \"SamAccountName\" = 'bob'");

            // Whichever policy is put first in priority is the one applied to him.
            foreach (var (first, second) in new[] { (itPolicy, helpdeskPolicy), (helpdeskPolicy, itPolicy) })
            {
                // The two orders are tried in turn, so the result cannot come from insertion
                // order. Priority 1 is expected to win over 2.
                await Send(admin, Spp + "UpdatePolicyPriority", new[] { new { PolicyId = first, PriorityOrder = 1 }, new { PolicyId = second, PriorityOrder = 2 } });
                using var scope = _factory.Services.CreateScope();
                // Both the cached maps and their version entry are removed, so the version check
                // that follows reloads the maps with the new priorities.
                CacheHelper.Remove(ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMaps");
                CacheHelper.Remove(ApplicationStatics.ProcudctGUIDStr + "_PolicyUserMapsCatchVersion");
                await scope.ServiceProvider.GetRequiredService<ICacheVersionService>().CheckCacheVersionAsync(CacheTypeEnum.PolicyUserMaps);
                // Resolves the single policy applied to bob; ?. makes a null result fail the
                // equality check.
                var applied = await scope.ServiceProvider.GetRequiredService<IPolicyUserMapsService>().UserPolicies(bobId);
                Assert.Equal(first, applied?.PolicyId);
            }
        }

        [Fact]
        public async Task UserAndGroupAreMarkedUnprotectedWithoutAPolicy()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Exempt Check");
            var itStaff = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "IT Staff");
            var bob = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "bob");
            // Mapping both principals to a policy gives the group an adObjectId, which the
            // unprotect call below needs.
            await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = new JArray(itStaff[0], bob[0]) });
            // Cast so the Id can be set on the picker's token before it is sent.
            var group = (JObject)itStaff[0];
            // The group's Id becomes the adObjectId from its map, the only map with a non-null
            // adObjectId.
            group["Id"] = (long)(await Send(admin, Spp + $"GetPolicyUserMaps?policyId={policy}")).Body["data"].Single(m => m["adObjectId"].Type != JTokenType.Null)["adObjectId"];

            // The body is a bare JSON array of principals, with no policy id.
            var unprotected = await Send(admin, Spp + "AddUserAndGroupUnprotected", new JArray(group));
            Assert.Equal(MessageConstants.AddSuccess, (string)unprotected.Body["message"]);
            var rows = (await Send(admin, Spp + "GetPaginationData", new { GlobalSearch = "IT Staff", CurPage = 1, PageSize = 50 })).Body["data"]["rows"];
            // The grid returns the map's protected flag as text, so it is compared with "False",
            // and the unprotected link has no policy.
            Assert.Contains(rows, r => (string)r["samAccountName"] == "IT Staff" && (string)r["policyUserMapIsProtected"] == "False" && r["policyId"].Type == JTokenType.Null);

            // Sending the group again replaces its unprotected link instead of adding a second one.
            await Send(admin, Spp + "AddUserAndGroupUnprotected", new JArray(group));
            // Exactly one live, unprotected, policy-less link exists after the second send.
            Assert.Equal(1, Scalar($"SELECT COUNT(*) FROM \"t_PolicyUserMaps\" WHERE \"ADObjectId\" = {group["Id"]} AND NOT \"IsProtected\" AND \"IsDeleted\" = 0 AND \"PolicyId\" IS NULL"));

            // A user taken from the picker (Id 0) is linked through its own user row.
            Assert.Equal(MessageConstants.AddSuccess, (string)(await Send(admin, Spp + "AddUserAndGroupUnprotected", bob)).Body["message"]);
            // Bob's link is found through his user row, with no directory object set.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM \"t_PolicyUserMaps\" m JOIN \"t_Users\" u ON u.\"Id\" = m.\"UserId\" WHERE u.\"SamAccountName\" = 'bob' AND m.\"ADObjectId\" IS NULL AND NOT m.\"IsProtected\" AND m.\"IsDeleted\" = 0 AND m.\"PolicyId\" IS NULL"));
        }

        [Fact]
        public async Task PolicyGivenToAGroupReachesItsMembers()
        {
            var (admin, domainGuid) = await Admin();
            var policy = await AddPolicy(admin, "Group Reach");
            var itStaff = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "IT Staff");
            Assert.True((bool)(await Send(admin, Spp + "AddOrUpdatePolicyUserMaps", new JObject { ["PolicyId"] = policy, ["UserList"] = itStaff })).Body["isOk"]);

            // alice is a member of IT Staff; the directory sync worker gives members of a
            // protected group the Protected type, which the limitations grid then lists.
            JToken alice = null;
            // Polls the grid until alice appears as a User row. The assignment inside the lambda
            // keeps the last row found so it can be checked after the wait. 160 is passed as
            // WaitUntilAsync's own argument.
            await ApiFactory.WaitUntilAsync(async () => (alice = (await Send(admin, Spp + "GetPaginationData", new { GlobalSearch = "alice", CurPage = 1, PageSize = 20 })).Body["data"]["rows"]
                .FirstOrDefault(r => (string)r["samAccountName"] == "alice" && (string)r["adObjectTypeScopeName"] == "User")) != null, 160, "alice did not reach the limitations grid");
            // ?. lets a null row fail the equality check rather than throw.
            Assert.Equal("Protected", (string)alice?["protectionTypeScopeName"]);
        }

        [Fact]
        public async Task TwoFactorPolicyIsAddedReadUpdatedAndDeleted()
        {
            var (admin, _) = await Admin();
            var add = await Send(admin, Tfa + "AddTFAPolicy", new { Name = "Remote MFA", RemoteMfaEnabled = true, IsAuthenticationEnabled = true, MaxAttemptCount = 9, RemoteLogonOptionTypeDayInterval = 1 });
            Assert.True((bool)add.Body["isOk"]);
            var listed = (await Send(admin, Tfa + "GetAllTFAPolicy")).Body["data"].Single(p => (string)p["name"] == "Remote MFA");
            var id = (long)listed["id"];
            // Attempts clamp to 2..5, day intervals to 2..84, missing logon options become Every Logon.
            Assert.Equal((5, 2, "Every Logon"), ((int)listed["maxAttemptCount"], (int)listed["remoteLogonOptionTypeDayInterval"], (string)listed["interactiveLogonOptionTypeStr"]));

            // MaxAttemptCount 1 reads back as 2, so the update clamps the same way the add does.
            var update = await Send(admin, Tfa + "UpdateTFAPolicy", new { Id = id, Name = "Remote MFA 2", RemoteMfaEnabled = true, InteractiveMfaEnabled = true, IsAuthenticationEnabled = true, MaxAttemptCount = 1 });
            Assert.True((bool)update.Body["isOk"]);
            var read = (await Send(admin, Tfa + $"GetTFAPolicyById?id={id}")).Body["data"];
            Assert.Equal(("Remote MFA 2", true, 2), ((string)read["name"], (bool)read["interactiveMfaEnabled"], (int)read["maxAttemptCount"]));

            Assert.True((bool)(await Send(admin, Tfa + $"DeleteTFAPolicy?id={id}", new { })).Body["isOk"]);
            // Deleting an already deleted policy is refused with DeletedFail and a BadRequest
            // status.
            var again = await Send(admin, Tfa + $"DeleteTFAPolicy?id={id}", new { });
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.DeletedFail), (again.Status, (string)again.Body["message"]));
            Assert.Equal(JTokenType.Null, (await Send(admin, Tfa + $"GetTFAPolicyById?id={id}")).Body["data"].Type);

            await Send(admin, Tfa + "AddTFAPolicy", new { Name = "Bulk A", MaxAttemptCount = 3 });
            await Send(admin, Tfa + "AddTFAPolicy", new { Name = "Bulk B", MaxAttemptCount = 3 });
            // Picks up both bulk policies by name prefix, so no other live two-factor policy may
            // start with "Bulk".
            var bulk = (await Send(admin, Tfa + "GetAllTFAPolicy")).Body["data"].Where(p => ((string)p["name"]).StartsWith("Bulk")).Select(p => (long)p["id"]).ToArray();
            Assert.True((bool)(await Send(admin, Tfa + "DeleteTFAPolicies", bulk)).Body["isOk"]);
            // Deleting by a list of ids removes both.
            Assert.DoesNotContain((await Send(admin, Tfa + "GetAllTFAPolicy")).Body["data"], p => ((string)p["name"]).StartsWith("Bulk"));
        }

        [Fact]
        public async Task TwoFactorUserMapsNeedAnSmsProviderAndFollowTheRequest()
        {
            var (admin, domainGuid) = await Admin();
            var dave = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "dave");
            var helpdesk = await Search(admin, domainGuid, "GetDomainUserAndGroupOrOU", "Helpdesk");
            // Adds a remote, authenticator-enabled policy without SMS and returns its id, looked
            // up by name as AddPolicy does.
            async Task<long> AddMfa(string name)
            {
                await Send(admin, Tfa + "AddTFAPolicy", new { Name = name, RemoteMfaEnabled = true, IsAuthenticationEnabled = true, MaxAttemptCount = 3 });
                return (long)(await Send(admin, Tfa + "GetAllTFAPolicy")).Body["data"].Single(p => (string)p["name"] == name)["id"];
            }

            // Without an SMS provider an SMS policy is refused; an authenticator-only policy takes its user maps.
            var smsFirst = await Send(admin, Tfa + "AddTFAPolicy", new { Name = "SMS first", IsSmsEnabled = true, MaxAttemptCount = 3 });
            // This must run before the SMS settings are saved below; once they exist, an SMS
            // policy would no longer be refused on these grounds.
            Assert.Equal((HttpStatusCode.BadRequest, MessageConstants.FailMfaFirstSms), (smsFirst.Status, (string)smsFirst.Body["message"]));
            var withoutSms = await AddMfa("No SMS yet");
            var taken = await Send(admin, Tfa + "AddOrUpdateMfaPolicyUserMaps", new JObject { ["MfaPolicyId"] = withoutSms, ["UserList"] = dave });
            Assert.Equal((true, MessageConstants.AddSuccess), ((bool)taken.Body["isOk"], (string)taken.Body["message"]));
            // The map reads are sent with an empty body, like the other map calls on this
            // controller.
            Assert.Single((JArray)(await Send(admin, Tfa + $"GetMfaPolicyUserMaps?mfaPolicyId={withoutSms}", new { })).Body["data"]);
            // The provider setting is sent as a JSON string inside the JSON body.
            var sms = await Send(admin, "api/seslim/web/Settings/AddOrUpdateSMSSettings", new { smsProviderEnum = 1, smsProvider = "{\"ApiUrl\":\"http://127.0.0.1:9/sms\"}" });
            Assert.True((bool)sms.Body["isOk"]);

            var policy = await AddMfa("Helpdesk MFA");
            // dave is already mapped to the first policy, and this second mapping is still
            // accepted.
            var add = await Send(admin, Tfa + "AddOrUpdateMfaPolicyUserMaps", new JObject { ["MfaPolicyId"] = policy, ["UserList"] = new JArray(dave[0], helpdesk[0]) });
            Assert.Equal(MessageConstants.AddSuccess, (string)add.Body["message"]);
            var maps = (JArray)(await Send(admin, Tfa + $"GetMfaPolicyUserMaps?mfaPolicyId={policy}", new { })).Body["data"];
            Assert.Equal(2, maps.Count);
            Assert.Contains(maps, m => (string)m.SelectToken("user.samAccountName") == "dave");

            // The group left out of the next request loses its map; dave keeps his.
            Assert.True((bool)(await Send(admin, Tfa + "AddOrUpdateMfaPolicyUserMaps", new JObject { ["MfaPolicyId"] = policy, ["UserList"] = new JArray(dave[0]) })).Body["isOk"]);
            // dave's entry matches his existing map and is kept, while the group's map is retired.
            maps = (JArray)(await Send(admin, Tfa + $"GetMfaPolicyUserMaps?mfaPolicyId={policy}", new { })).Body["data"];
            Assert.Equal("dave", (string)maps.Single()["user"]["samAccountName"]);

            Assert.True((bool)(await Send(admin, Tfa + $"DeleteMfaPolicyUserMaps?mfaPolicyId={policy}", new { })).Body["isOk"]);
            // With no maps left, the data value is null rather than an empty array.
            Assert.Equal(JTokenType.Null, (await Send(admin, Tfa + $"GetMfaPolicyUserMaps?mfaPolicyId={policy}", new { })).Body["data"].Type);
        }
    }
}

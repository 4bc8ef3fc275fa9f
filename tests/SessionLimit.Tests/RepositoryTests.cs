/*
 * Runs the EF Core repositories and views against a real PostgreSQL server. The constructor
 * creates a fresh database, builds the tables from the model, runs the view script batch by batch
 * and inserts the scope rows the seed data points at; Dispose drops that database, and the
 * constructor calls it too when setup fails. Seed helpers build a domain, users, a policy and a
 * group through the shared context, then clear its tracker so repository reads go to the database.
 * Grid tests build requests by passing an anonymous object through web-style JSON, and two helpers
 * flatten each result page into its total and a comma-joined list of names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SessionLimit.Data.Repository.Repository.EntityFramework;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The EF Core repositories against PostgreSQL: each test gets its own database sl_repo_*
    /// (schema from the model, the four views from Database/views.sql) and drops it afterwards.
    /// </summary>
    public class RepositoryTests : IDisposable
    {
        private const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        /// <summary>
        /// Twelve hex characters of a new GUID give each test instance its own database name, so
        /// Dispose drops only that one.
        /// </summary>
        private readonly string dbName = "sl_repo_" + Guid.NewGuid().ToString("N")[..12];
        private readonly SessionLimit20Arge db;

        /// <summary>
        /// Runs once per process before any context is built; it turns on Npgsql's legacy DateTime
        /// mapping, which the DateTime.Now and unspecified-kind values written below rely on.
        /// </summary>
        static RepositoryTests() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        public RepositoryTests()
        {
            // The script is read before any context exists, so a missing file fails the
            // constructor before there is a database to drop.
            var views = File.ReadAllText(Path.Combine(ApiFactory.RepositoryRoot(), "SessionLimit.API", "Database", "views.sql"));
            db = NewContext();
            try
            {
                // EnsureCreated makes the database and its tables from the model; the views come
                // from the script instead.
                db.Database.EnsureCreated();
                // Line endings are normalised first so a script saved with CRLF still splits on
                // lines holding only GO; each batch then runs as one raw statement.
                foreach (var statement in views.Replace("\r\n", "\n").Split("\nGO\n"))
                    db.Database.ExecuteSqlRaw(statement);
                // Only the scopes the rows below point at (t_Scopes.Id is not generated).
                foreach (var (id, name) in new[] { (7001L, "Group"), (7003L, "User"), (11002L, "Unprotected"), (11003L, "Protected"), (1000L, "InteractiveLogon") })
                    db.t_Scopes.Add(new t_Scopes { Id = id, ScopeName = name, IntValue = (int)id, CreatedAt = DateTime.Now });
                db.SaveChanges();
            }
            catch
            {
                // xUnit calls no Dispose on a test class whose constructor threw, so without this
                // call the half-built database would be left behind.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            db.Dispose();
            // Pooled connections still hold the test database open; clearing the pools, with WITH
            // (FORCE) ending any session left, lets the drop go through.
            NpgsqlConnection.ClearAllPools();
            // The drop runs from the postgres maintenance database, because a database cannot be
            // dropped by a connection to itself.
            using var con = new NpgsqlConnection(Server + ";Database=postgres");
            con.Open();
            using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{dbName}\" WITH (FORCE)", con);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call gives an independent context on the test database; the tests use a second one
        /// to read what was really stored rather than what the first context tracks.
        /// </summary>
        private SessionLimit20Arge NewContext() =>
            new SessionLimit20Arge(new DbContextOptionsBuilder<SessionLimit20Arge>().UseNpgsql($"{Server};Database={dbName}").Options);

        private static t_Domains Domain() => new t_Domains
        {
            ObjectGUID = Guid.NewGuid(), ObjectSID = "S-1-5-21-1", NetBIOS = "CORP", FQDN = "corp.test", Port = 636, TLS = true, CreatedAt = DateTime.Now
        };

        /// <summary>
        /// type is the user's protection scope id: 11003 (Protected) or 11002 (Unprotected) among
        /// the seeded scopes.
        /// </summary>
        private static t_Users User(t_Domains domain, string name, long type, bool enabled = true) => new t_Users
        {
            Domain = domain, ObjectGUID = Guid.NewGuid(), ObjectSid = "S-1-5-21-" + name, SamAccountName = name,
            IsADEnabled = enabled, UserTypeScopeId = type, LastADSyncTime = DateTime.Now, CreatedAt = DateTime.Now
        };

        /// <summary>
        /// Six enabled users and one disabled (nan), protected (P) or unprotected (U); policy
        /// "Night" mapped to ann and to the protected group "sales".
        /// </summary>
        private Dictionary<string, t_Users> SeedDirectory()
        {
            var domain = Domain();
            // Six enabled users, three in each protection scope, plus nan, who is disabled and
            // Protected; the dictionary keys them by account name.
            var users = new[] { ("ann", 11003L), ("dan", 11003L), ("jan", 11002L), ("bob", 11002L), ("rob", 11003L), ("tom", 11002L) }
                .Select(p => User(domain, p.Item1, p.Item2)).Append(User(domain, "nan", 11003L, false)).ToDictionary(u => u.SamAccountName);
            var policy = new t_Policies { Name = "Night", RemoteLimit = 1, InteractiveLimit = 1, EnableValue = true, CreatedAt = DateTime.Now };
            // The group is a Group object (7001) under Protected (11003) in the same domain as the
            // users.
            var group = new t_ADObjects { ADObjectTypeScopeId = 7001, ProtectionScopeId = 11003, Domain = domain, Name = "sales", ObjectGUID = Guid.NewGuid(), CreatedAt = DateTime.Now };
            db.t_Users.AddRange(users.Values);
            db.t_PolicyUserMaps.AddRange(
                new t_PolicyUserMaps { Policy = policy, User = users["ann"], IsProtected = true, CreatedAt = DateTime.Now },
                new t_PolicyUserMaps { Policy = policy, ADObject = group, IsProtected = true, CreatedAt = DateTime.Now });
            // The policy and the group are reached only through the two maps, so this single save
            // inserts the domain, users, policy, group and maps and fills in their ids.
            db.SaveChanges();
            // Clearing the tracker makes later reads load rows from the database instead of
            // returning these tracked instances.
            db.ChangeTracker.Clear();
            return users;
        }

        /// <summary>
        /// A grid request as the client sends it (JSON body, filters as { value, matchMode }).
        /// </summary>
        private static PaginationItem<T> Request<T>(string search = null, object filters = null, object sort = null, int page = 1, int size = 10) =>
            JsonSerializer.Deserialize<PaginationItem<T>>(JsonSerializer.Serialize(new { globalSearch = search, filters, multiSortMeta = sort, curPage = page, pageSize = size }),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));

        private static object Contains(string value) => new { value, matchMode = "contains" };

        /// <summary>
        /// A failed result fails the assert first with the repository's message; TotalRowCount
        /// counts every match, not only the rows on the page.
        /// </summary>
        private static (int Total, string Names) Users(ResultItem result)
        {
            Assert.True(result.IsOk, result.Message);
            var page = (PaginationItem<UserSearchDto>)result.Data;
            return (page.TotalRowCount, string.Join(",", page.Rows.Select(r => r.SamAccountName)));
        }

        private static (int Total, string Names) Limitations(ResultItem result)
        {
            Assert.True(result.IsOk, result.Message);
            var page = (PaginationItem<LimitationSearchDto>)result.Data;
            return (page.TotalRowCount, string.Join(",", page.Rows.Select(r => r.SamAccountName)));
        }

        [Fact]
        public async Task UsersGridSearchesFiltersSortsAndPages()
        {
            SeedDirectory();
            var repo = new UsersRepository(db, null);
            Task<ResultItem> Grid(PaginationItem<UserSearchDto> p) => repo.GetPaginationData(p, null, null);

            // Global search: text in the account name (any case) or in the scope name; the disabled user stays out.
            Assert.Equal((3, "ann,dan,jan"), Users(await Grid(Request<UserSearchDto>("AN"))));
            // unprot matches the scope name Unprotected in any case, which gives the three enabled
            // Unprotected users.
            Assert.Equal((3, "bob,jan,tom"), Users(await Grid(Request<UserSearchDto>("unprot"))));

            // Column filters are combined.
            Assert.Equal((2, "bob,rob"), Users(await Grid(Request<UserSearchDto>(filters: new { samAccountName = Contains("OB") }))));
            // OB matches bob and rob, 11003 narrows that to rob, and the empty fqdn text keeps
            // every row, so only rob is left.
            Assert.Equal((1, "rob"), Users(await Grid(Request<UserSearchDto>(
                filters: new { samAccountName = Contains("ob"), userTypeScopeId = Contains("11003"), fqdn = Contains(""), }))));

            // Multi-sort: scope descending (protected 11003 first), then name ascending.
            var sorted = Users(await Grid(Request<UserSearchDto>(sort: new[] { new { field = "userTypeScopeName", order = -1 }, new { field = "samAccountName", order = 1 } })));
            // The three Protected users come before the three Unprotected ones, each set ordered
            // by name; disabled nan is not among the six.
            Assert.Equal((6, "ann,dan,rob,bob,jan,tom"), sorted);

            // Paging: total counts every match, the page holds the rows after (page - 1) * size.
            var page2 = Users(await Grid(Request<UserSearchDto>(sort: new[] { new { field = "samAccountName", order = -1 } }, page: 2, size: 4)));
            // Names descending give tom, rob, jan, dan, bob, ann; page 2 of size 4 skips four rows
            // and keeps bob and ann, while the total stays 6.
            Assert.Equal((6, "bob,ann"), page2);
        }

        [Fact]
        public async Task LimitationsGridOverViewSearchesFiltersSortsAndPages()
        {
            SeedDirectory();
            var repo = new PolicyUserMapsRepository(db);
            Task<ResultItem> Grid(PaginationItem<LimitationSearchDto> p) => repo.GetPaginationData(p, true);

            // The view lists protected/unprotected users (disabled ones too) and groups: 7 + 1 rows.
            Assert.Equal(8, Limitations(await Grid(Request<LimitationSearchDto>())).Total);

            // Global search on the policy name finds the mapped user and the mapped group.
            var night = Limitations(await Grid(Request<LimitationSearchDto>("NIGHT", sort: new[] { new { field = "samAccountName", order = 1 } })));
            // NIGHT matches the policy name in any case; only the user map and the group map point
            // at that policy.
            Assert.Equal((2, "ann,sales"), night);

            // Column filters.
            var an = Limitations(await Grid(Request<LimitationSearchDto>(filters: new { samAccountName = Contains("AN"), adObjectTypeScopeId = Contains("7003") },
                sort: new[] { new { field = "samAccountName", order = 1 } })));
            // AN together with type 7003 (User) keeps ann, dan, jan and nan; nan is listed because
            // this view includes disabled users.
            Assert.Equal((4, "ann,dan,jan,nan"), an);
            Assert.Equal((1, "sales"), Limitations(await Grid(Request<LimitationSearchDto>(filters: new { groupName = Contains("sal") }))));

            // Multi-sort (protection name ascending, then name descending) and the second page of 3.
            var page2 = Limitations(await Grid(Request<LimitationSearchDto>(
                sort: new[] { new { field = "protectionTypeScopeName", order = 1 }, new { field = "samAccountName", order = -1 } }, page: 2, size: 3)));
            // Protected rows sort first, by name descending: sales, rob, nan, dan, ann;
            // Unprotected follow as tom, jan, bob. Page 2 of size 3 skips three rows and gives
            // dan, ann, tom.
            Assert.Equal((8, "dan,ann,tom"), page2);
        }

        [Fact]
        public async Task SoftDeleteKeepsTheRowButHidesItFromReads()
        {
            var users = SeedDirectory();
            var repo = new UsersRepository(db, null);
            // Reloading through the repository gives an entity that the context tracks again after
            // the seed cleared its tracker.
            var ann = await repo.Get(u => u.Id == users["ann"].Id);

            Assert.NotNull(await repo.SoftDeleteRange(new[] { ann }));

            // A new context read without tracking shows the stored row rather than the first
            // context's cached entity.
            await using (var check = NewContext())
            {
                var row = await check.t_Users.AsNoTracking().SingleAsync(u => u.Id == ann.Id);
                // IsDeleted is an integer flag set to 1, ModifiedAt is stamped, and the rest of
                // the row is kept.
                Assert.Equal(1, row.IsDeleted);
                Assert.NotNull(row.ModifiedAt);
                Assert.Equal("ann", row.SamAccountName);
            }
            // The grid search, the details call and the limitations view all have to skip the
            // flagged row.
            Assert.Equal((0, ""), Users(await repo.GetPaginationData(Request<UserSearchDto>("ann"), null, null)));
            Assert.False((await repo.GetUserDetails(ann.Id)).IsOk);
            Assert.DoesNotContain("ann", (await db.vw_Limitations.AsNoTracking().ToListAsync()).Select(v => v.SamAccountName));

            // A soft-deleted policy map drops out of the view's join: the group keeps its row, without the policy.
            var maps = new PolicyUserMapsRepository(db);
            // The group's map is the only one with an ADObjectId.
            var groupMap = await maps.Get(m => m.ADObjectId != null);
            Assert.NotNull(await maps.SoftDeleteRange(new[] { groupMap }));
            // The group keeps its row in the view, but PolicyName is null once its map is flagged
            // as deleted.
            var sales = await db.vw_Limitations.AsNoTracking().SingleAsync(v => v.GroupName == "sales");
            Assert.Null(sales.PolicyName);
            // Only the group's map is flagged; soft-deleting the user earlier left that user's
            // policy map unflagged.
            Assert.Equal(1, await db.t_PolicyUserMaps.CountAsync(m => m.IsDeleted == 1));
        }

        [Fact]
        public async Task SavesAnEntityGraphAndReadsItBackAndThroughTheViews()
        {
            var domain = Domain();
            var user = User(domain, "ann", 11003);
            var computer = new t_Computers
            {
                Domain = domain, ObjectGUID = Guid.NewGuid(), ObjectSid = "S-1-5-21-9", SamAccountName = "PC1$", Name = "PC1", IpAddress = "10.0.0.5",
                OperatingSystem = "Windows 11", AgentVersion = "2.0.1", LastHeartBeat = DateTime.Now, LastADSyncTime = DateTime.Now, LastLogonUser = user, CreatedAt = DateTime.Now
            };
            // A fixed start time lets the session and view timestamps be compared exactly.
            var start = new DateTime(2025, 3, 2, 8, 30, 0);
            var session = new t_Sessions
            {
                SessionGUID = Guid.NewGuid(), SessionStart = start, UserLogonTime = start, User = user, Computer = computer, Domain = domain, WinSessionId = 2, CreatedAt = DateTime.Now
            };
            var sessions = new SessionsRepository(db);
            // Adding the session saves everything reachable from it (domain, user, computer) and
            // fills session.Id, which the event then refers to.
            Assert.NotNull(await sessions.Add(session));
            var events = new EventsRepository(db, null);
            // The event is linked by foreign key alone; 1000 is the InteractiveLogon scope seeded
            // in the constructor.
            var logon = await events.Add(new t_Events { SessionId = session.Id, ActivityTypeScopeId = 1000, IPAddress = "10.0.0.5", CreatedAt = start.AddSeconds(5) });
            Assert.NotNull(logon);

            // Read back through the repository with the relations included.
            var saved = await sessions.Get(s => s.Id == session.Id, "User.Domain", "Computer.Domain", "Events");
            Assert.NotNull(saved);
            Assert.Equal(start, saved.SessionStart);
            Assert.Equal("ann", saved.User.SamAccountName);
            Assert.Equal("corp.test", saved.User.Domain.FQDN);
            // User and computer were built on the same domain instance, so both point at one
            // domain row.
            Assert.Equal(saved.User.DomainId, saved.Computer.DomainId);
            Assert.Equal("PC1", saved.Computer.Name);
            Assert.Equal(logon.Id, Assert.Single(saved.Events).Id);

            // The open session is the dashboard's only row, and its scope name matches the event's
            // activity scope.
            var dashboard = Assert.Single(await db.vw_Dashboard.AsNoTracking().ToListAsync());
            Assert.Equal((session.Id, user.Id, "ann", "PC1", "InteractiveLogon", start),
                (dashboard.SessionId, dashboard.UserId, dashboard.Username, dashboard.Computername, dashboard.ScopeName, dashboard.SessionStart));

            var agent = Assert.Single(await db.vw_ComputerAgent.AsNoTracking().ToListAsync());
            // SessionEnd stays null while the session is open.
            Assert.Equal((computer.Id, "PC1", "corp.test", "ann", "2.0.1", (DateTime?)null),
                (agent.ComputerId, agent.ComputerName, agent.ComputerDomainName, agent.LastLoggedUserName, agent.AgentVersion, agent.SessionEnd));

            var ev = Assert.Single(await db.vw_Events.AsNoTracking().ToListAsync());
            // LastLogonTime equals start, the value given both as the session start and as the
            // user's logon time.
            Assert.Equal((logon.Id, user.Id, computer.Id, "ann", "corp.test", "PC1", "InteractiveLogon", start),
                (ev.EventId, ev.UserId, ev.ComputerId, ev.SamAccountName, ev.DomainName, ev.ComputerName, ev.ActivityTypeScopeName, ev.LastLogonTime));

            var limitation = Assert.Single(await db.vw_Limitations.AsNoTracking().ToListAsync());
            // The user shows as a User object (7003) under Protected with no policy, and
            // PolicyEnable is the text False.
            Assert.Equal((user.Id, 7003L, "User", 11003L, "Protected", "corp.test", "ann", (string)null, "False"),
                (limitation.Id, limitation.AdObjectTypeScopeId, limitation.AdObjectTypeScopeName, limitation.ProtectionTypeScopeId,
                 limitation.ProtectionTypeScopeName, limitation.FQDN, limitation.SamAccountName, limitation.PolicyName, limitation.PolicyEnable));

            // Ending the session takes it off the dashboard and shows in the agent view.
            saved.SessionEnd = start.AddHours(1);
            // After the end time is saved, the dashboard no longer lists the session and the agent
            // view reports when it ended.
            Assert.NotNull(await sessions.Update(saved));
            Assert.Empty(await db.vw_Dashboard.AsNoTracking().ToListAsync());
            Assert.Equal(start.AddHours(1), (await db.vw_ComputerAgent.AsNoTracking().SingleAsync()).SessionEnd);
        }
    }
}

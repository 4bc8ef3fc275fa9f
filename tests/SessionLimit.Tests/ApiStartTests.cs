/*
 * Runs the program against the shared ApiFactory database and checks it from outside. The agent's
 * test endpoint must answer isOk. The portal must refuse a call without a token and a sign-in with
 * a wrong captcha or password. A second start on the same database must leave the seeded row
 * counts unchanged. CountRows reads the database directly through Npgsql, not through the program.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace SessionLimit.Tests
{
    /// <summary>The program's start: schema and seed on an empty database, the agent test call, and the portal sign-in.</summary>
    public class ApiStartTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _factory;

        public ApiStartTests(ApiFactory factory) => _factory = factory;

        [Fact]
        public async Task TestApiAnswersOk()
        {
            var body = JObject.Parse(await _factory.CreateClient().GetStringAsync("api/seslim/Test/TestApi"));

            Assert.True((bool)body["isOk"]);
        }

        [Fact]
        public async Task PortalLoginNeedsCaptchaAndPasswordAndItsTokenOpensPortalEndpoints()
        {
            var client = _factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/seslim/web/Domains/GetAllDomains")).StatusCode);

            // Passing "zzzz" replaces the text read from the captcha key, so the captcha check
            // fails here while the password is right.
            var wrongCaptcha = await ApiFactory.LoginAsync(client, new { SamAccountName = "root", Password = ApiFactory.RootPassword }, "zzzz");
            Assert.False((bool)wrongCaptcha["isOk"]);
            var wrongPassword = await ApiFactory.LoginAsync(client, new { SamAccountName = "root", Password = "wrong" });
            Assert.False((bool)wrongPassword["isOk"]);

            var login = await ApiFactory.LoginAsync(client, new { SamAccountName = "root", Password = ApiFactory.RootPassword });
            Assert.True((bool)login["data"]["isLogin"]);
            client.DefaultRequestHeaders.Authorization = new("Bearer", (string)login["data"]["data"]);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/seslim/web/Domains/GetAllDomains")).StatusCode);
        }

        [Fact]
        public async Task SecondStartLeavesSchemaAndSeedAsTheyAre()
        {
            _factory.CreateClient();
            var before = CountRows(_factory);
            // A second program on the same database name. KeepDatabase makes its Dispose skip DROP
            // DATABASE, so the first factory's rows survive for the recount.
            using (var second = new ApiFactory { Database = _factory.Database, KeepDatabase = true })
                second.CreateClient();
            // Starting the second program replaced the static service provider. Giving
            // ServiceHelper the first factory's services again keeps the later calls on this
            // factory's container.
            SessionLimit.Web.Common.Helpers.ServiceHelper.Configure(_factory.Services);

            Assert.Equal(before, CountRows(_factory));
            Assert.True(before.Scopes > 0 && before.Roles > 0 && before.Settings > 0 && before.Views == 4);
        }

        private static (long Scopes, long Roles, long Settings, long Views) CountRows(ApiFactory factory)
        {
            using var connection = new NpgsqlConnection(factory.ConnectionString);
            connection.Open();
            long Count(string sql) => (long)new NpgsqlCommand(sql, connection).ExecuteScalar();
            return (Count("SELECT COUNT(*) FROM \"t_Scopes\""), Count("SELECT COUNT(*) FROM \"t_Roles\""), Count("SELECT COUNT(*) FROM \"t_Settings\""),
                Count("SELECT COUNT(*) FROM information_schema.views WHERE table_name LIKE 'vw_%'"));
        }
    }
}

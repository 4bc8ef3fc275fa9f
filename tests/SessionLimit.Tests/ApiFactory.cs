using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using Xunit;
using Xunit.Abstractions;

// The program keeps one service provider in a static (ServiceHelper), so programs run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SessionLimit.Tests
{
    /// <summary>
    /// The real program on a fresh PostgreSQL database of its own (dropped at the end) and the
    /// sample directory in stubs/directory.json.
    /// </summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        public const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        public string Database { get; init; } = "sl_test_" + Guid.NewGuid().ToString("N")[..12];
        public bool KeepDatabase { get; init; }
        public string ConnectionString => $"{Server};Database={Database}";

        static ApiFactory()
        {
            Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", Path.Combine(RepositoryRoot(), "stubs", "directory.json"));
        }

        /// <summary>The checkout this file stands in (the build output may lie elsewhere).</summary>
        public static string RepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string file = "")
            => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The program caches in the process-wide MemoryCache.Default: a new program starts with it empty.
            foreach (var key in System.Runtime.Caching.MemoryCache.Default.Select(item => item.Key).ToList())
                System.Runtime.Caching.MemoryCache.Default.Remove(key);
            builder.UseEnvironment("Development");
            builder.UseSetting("ConnectionStrings:DbConnectionString", ConnectionString);
        }

        public const string RootPassword = "root-dev-password";

        /// <summary>
        /// Signs in through the portal's login page as a browser does: fetches a captcha, reads its
        /// text, sends the ck/cue/ch headers with the credentials and returns the login's answer.
        /// </summary>
        public static async Task<JObject> LoginAsync(HttpClient client, object credentials, string typedText = null)
        {
            var captcha = JObject.Parse(await client.GetStringAsync("api/seslim/web/Login/GetCaptcha"))["data"];
            var key = (string)captcha["key"];
            typedText ??= (string)JObject.Parse(key.ToDecrypt(JwtSettingsConstants.Secret))["Value"];
            var response = await SendLoginAsync(client, credentials, key, typedText);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>The login request with a captcha's key and typed text in the ck/cue/ch headers.</summary>
        public static async Task<HttpResponseMessage> SendLoginAsync(HttpClient client, object credentials, string key, string typedText)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/seslim/web/Login/ADLogin") { Content = JsonContent.Create(credentials) };
            request.Headers.Add("ck", key);
            request.Headers.Add("cue", typedText);
            request.Headers.Add("ch", CaptchaHash(key, typedText));
            return await client.SendAsync(request);
        }

        /// <summary>The key and the typed text interleaved the way CaptchaAttribute takes them apart.</summary>
        private static string CaptchaHash(string key, string text)
        {
            var hash = $"{text.Length + 8}.";
            int position = 0, bar = 1;
            foreach (var c in text)
            {
                hash += key.Substring(position, bar) + new string('x', bar) + c;
                position += bar;
                bar += 2;
            }
            return hash + key.Substring(position);
        }

        public async Task<HttpClient> RootClientAsync()
        {
            var client = CreateClient();
            var login = await LoginAsync(client, new { SamAccountName = "root", Password = RootPassword });
            client.DefaultRequestHeaders.Authorization = new("Bearer", (string)login["data"]["data"]);
            return client;
        }

        /// <summary>
        /// Root adds the sample domain and gives its user alice the Admin role, then alice signs
        /// in: her client and the domain's ObjectGUID.
        /// </summary>
        public async Task<(HttpClient Client, string DomainGuid)> AdminClientAsync()
        {
            var root = await RootClientAsync();
            await root.PostAsJsonAsync("api/seslim/web/Domains/AddDomain", new { FQDN = "sample.local", Port = 389, AdAuthentication = true, UserName = "administrator", Password = "Passw0rd!", MobileAttribute = "mobile" });
            var domainGuid = (string)JObject.Parse(await root.GetStringAsync("api/seslim/web/Domains/GetAllDomains"))["data"][0]["objectGUID"];
            var search = await root.PostAsJsonAsync("api/seslim/web/Role/GetDomainUser", new { SearchKey = "alice", DomainObjectGuid = domainGuid });
            var alice = JObject.Parse(await search.Content.ReadAsStringAsync())["data"]["data"];
            await root.PostAsync("api/seslim/web/Role/RoleAssignment", Json(new JObject { ["DomainObjectGuid"] = domainGuid, ["RoleObjectGuid"] = "FCCFAA53-AA6C-4174-9013-0B4617953246", ["ADSearchResponseDto"] = alice }));

            var client = CreateClient();
            var login = await LoginAsync(client, new { SamAccountName = "alice", Password = "Alice#123", DomainNetBios = "SAMPLE", DomainGuid = domainGuid });
            client.DefaultRequestHeaders.Authorization = new("Bearer", (string)login["data"]["data"]);
            return (client, domainGuid);
        }

        /// <summary>The agent's request: the body in a RequestDto, encrypted and signed with the product key.</summary>
        public static StringContent AgentRequest(object body, DateTime? validUntil = null, string signature = null)
        {
            var requestData = JsonConvert.SerializeObject(new RequestDto { Data = JsonConvert.SerializeObject(body), ValidUntil = validUntil ?? DateTime.UtcNow.AddMinutes(5) })
                .ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
            return Json(JObject.FromObject(new ShellRequestDto { RequestData = requestData, Signature = signature ?? requestData.ToSignature(ApplicationStatics.ProcudctGUIDStr) }));
        }

        /// <summary>A JSON body from Newtonsoft tokens (JsonContent would write them as arrays).</summary>
        public static StringContent Json(JToken token) => new(token.ToString(), System.Text.Encoding.UTF8, "application/json");

        /// <summary>
        /// A call as the portal or the agent makes it: GET without a body, POST with one (content as
        /// given, Newtonsoft tokens as their JSON text, anything else as JSON); the status and the
        /// answer's text, written to <paramref name="output"/> when one is given.
        /// </summary>
        public static async Task<(HttpStatusCode Status, string Text)> SendAsync(HttpClient client, string url, object body = null, ITestOutputHelper output = null)
        {
            var response = body == null ? await client.GetAsync(url)
                : await client.PostAsync(url, body as HttpContent ?? (body is JToken token ? Json(token) : JsonContent.Create(body)));
            var text = await response.Content.ReadAsStringAsync();
            output?.WriteLine($"{url} -> {(int)response.StatusCode} {(text.Length > 600 ? text[..600] : text)}");
            return (response.StatusCode, text);
        }

        /// <summary>Checks <paramref name="done"/> once a second until it holds; fails with <paramref name="because"/> after <paramref name="seconds"/> tries.</summary>
        public static async Task WaitUntilAsync(Func<Task<bool>> done, int seconds, string because)
        {
            for (var waited = 0; !await done(); waited++)
            {
                Assert.True(waited < seconds, because);
                await Task.Delay(1000);
            }
        }

        public static Task WaitUntilAsync(Func<bool> done, int seconds, string because) => WaitUntilAsync(() => Task.FromResult(done()), seconds, because);

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (KeepDatabase)
                return;
            NpgsqlConnection.ClearAllPools();
            using var connection = new NpgsqlConnection(Server + ";Database=postgres");
            connection.Open();
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }
    }
}

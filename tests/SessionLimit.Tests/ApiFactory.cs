using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace SessionLimit.Tests
{
    /// <summary>
    /// The real program on a fresh PostgreSQL database of its own (dropped at the end) and the
    /// sample directory in stubs/directory.json.
    /// </summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        public const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        public string Database { get; } = "sl_test_" + Guid.NewGuid().ToString("N")[..12];
        public string ConnectionString => $"{Server};Database={Database}";

        static ApiFactory()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "directory.json")))
                dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("SL_DIRECTORY_FILE", Path.Combine(dir, "stubs", "directory.json"));
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment("Development");
            builder.UseSetting("ConnectionStrings:DbConnectionString", ConnectionString);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            NpgsqlConnection.ClearAllPools();
            using var connection = new NpgsqlConnection(Server + ";Database=postgres");
            connection.Open();
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }
    }
}

/*
 * Composes the API host. It registers services by reflection, the EF context for PostgreSQL or SQL
 * Server, configuration options, JWT bearer authentication, CORS, controllers and six hosted
 * workers. It then builds the app, hands the root provider to ServiceHelper, seeds a new database
 * and starts the pipeline. DatabaseInitializer runs before app.Run, so the schema and seed rows
 * exist before hosted services start or any request arrives.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using SessionLimit.API;
using SessionLimit.API.Controllers.BackgroundServices;
using SessionLimit.Data.Business.Mapper;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Model.DTOs.Server;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Helpers;

// The code writes local times into timestamp columns (see shared design, database stand-in).
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

// Every business service and repository is scoped under its interfaces (the parts' Interfaces namespaces).
foreach (var assembly in new[] { typeof(MappingProfile).Assembly, typeof(EntityFrameworkRepositoryBase<,>).Assembly })
{
    // Only concrete, non-generic classes qualify. A class with two matching interfaces gets two
    // separate scoped registrations, so each interface resolves to its own instance within a
    // scope.
    foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType))
    {
        foreach (var contract in type.GetInterfaces().Where(i => i.Namespace.EndsWith(".Interfaces")))
            builder.Services.AddScoped(contract, type);
    }
}

builder.Services.AddDbContext<SessionLimit20Arge>(o =>
{
    // The stored connection string is decrypted with the product key. Database:Provider equal to
    // PostgreSQL in any letter case picks Npgsql, and any other value or none picks SQL Server.
    var connectionString = configuration["ConnectionStrings:DbConnectionString"].ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
    if (string.Equals(configuration["Database:Provider"], "PostgreSQL", StringComparison.OrdinalIgnoreCase))
        o.UseNpgsql(connectionString);
    else
        o.UseSqlServer(connectionString);
});
builder.Services.AddAutoMapper(cfg => cfg.AddProfile<MappingProfile>());
builder.Services.AddHttpContextAccessor();
// Options are bound from configuration sections; EventController, for example, reads LogValue
// through IOptions<LogValueItem>.
builder.Services.Configure<TokenOptionItem>(configuration.GetSection("TokenOptions"));
builder.Services.Configure<CacheTrackerConfig>(configuration.GetSection(CacheTrackerConfig.Scope));
builder.Services.Configure<ConnectionStringsItem>(configuration.GetSection("ConnectionStrings"));
builder.Services.Configure<LogValueItem>(configuration.GetSection("LogValue"));

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    // Keeping claim names as they appear in the token is why the name and role claim types below
    // use the short JWT names.
    o.MapInboundClaims = false;
    // The signature and expiry are checked, while the issuer and audience are not.
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(JwtSettingsConstants.Secret.ToByteArray()),
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = true,
        NameClaimType = "name",
        RoleClaimType = "role"
    };
});
builder.Services.AddAuthorization();
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
// IgnoreCycles lets entity graphs with back references serialize, writing null where a cycle would
// repeat.
builder.Services.AddControllersWithViews().AddJsonOptions(o =>
    o.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);

// Six workers start with the host inside app.Run, after Initialize has finished.
builder.Services.AddHostedService<AdComputerSyncWorker>();
builder.Services.AddHostedService<AdUserSyncWorker>();
builder.Services.AddHostedService<CacheTrackerService>();
builder.Services.AddHostedService<HeartBeatComputerSyncService>();
builder.Services.AddHostedService<HeartBeatUserSyncService>();
builder.Services.AddHostedService<UserReportSummaryService>();

var app = builder.Build();
// ServiceHelper receives the root provider before the database is seeded and before any request
// runs.
ServiceHelper.Configure(app.Services);
DatabaseInitializer.Initialize(app.Services, configuration);

// CORS comes before authentication so that cross-origin requests, including preflights, get CORS
// headers.
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }

/*
 * Runs once at startup from Program, in a DI scope of its own. Initialize works in a fixed order.
 * EnsureCreated decides whether to go on, the views script runs piece by piece, and scopes are
 * saved by SeedScopes in their own SaveChanges. The roles and the four settings rows (built-in
 * user, agent, portal 2FA, SMS text) then share one final SaveChanges. Settings objects are stored
 * as Newtonsoft JSON in t_Settings, with the SettingsType GUID as RowGUID, which is the key
 * SettingsService later looks rows up by.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;

namespace SessionLimit.API
{
    /// <summary>
    /// Creates the schema from the EF model when the database is empty, then the four views
    /// (Database/views.sql) and the rows the jobs read before an admin saves anything: the scopes of
    /// the model's enums, the roles that SLAuthorize checks and the settings rows.
    /// A database that already holds tables is left as it is.
    /// </summary>
    public static class DatabaseInitializer
    {
        public static void Initialize(IServiceProvider services, IConfiguration configuration)
        {
            // The DbContext is registered as scoped, so it is resolved from this scope and
            // disposed when the method ends.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SessionLimit20Arge>();
            // EnsureCreated returns false when the database already exists, so every seeding step
            // below runs only on the start that created the schema.
            if (!db.Database.EnsureCreated())
                return;

            // The script is read from the application's output folder; if the file is missing, the
            // exception leaves Initialize and startup stops.
            var views = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Database", "views.sql"));
            // The split matches only lines holding exactly GO with LF line endings, and each piece
            // is sent as one command, because GO is a batch separator, not SQL.
            foreach (var statement in views.Split("\nGO\n"))
                db.Database.ExecuteSqlRaw(statement);

            SeedScopes(db);
            // These role GUIDs are the values that SLAuthorize permission lists, such as
            // ComputerController's, refer to.
            foreach (var (guid, name) in Roles)
                db.Set<t_Roles>().Add(new t_Roles { ObjectGUID = Guid.Parse(guid), Name = name, Description = name, CreatedAt = DateTime.Now, CreatedBy = ApplicationConstants.AdminCreatedBy });

            // When the root password is missing or empty, the row holds a null password, which
            // SettingsService.IsSuperAdminControl treats as no built-in login; otherwise it is
            // stored encrypted with the product key.
            var rootPassword = configuration["BuiltInUser:RootPassword"];
            AddSettings(db, SettingsType.BuiltInUserSettings, nameof(SettingsType.BuiltInUserSettings), new BuiltInUserSettingsDto
            {
                Password = rootPassword.IsNullOrEmpty() ? null : rootPassword.ToEncrypt(ApplicationStatics.ProcudctGUIDStr),
                ObjectGUID = Guid.Parse("C74BD85D-679A-4748-96B1-B427C92E0691"),
                IsValid = true
            });
            // Agent defaults stored as they stand until an admin saves the agent settings;
            // SecurityLevel starts at LessSecure.
            AddSettings(db, SettingsType.AgentSettings, nameof(SettingsType.AgentSettings), new AgentSettingsDto
            {
                SecurityLevel = LogonSecurityLevelEnum.LessSecure, HeartbeatInterval = 60, MissingHeartbeat = 3, LogoffTimer = 60,
                LogonUITimeout = 180000, AdItemsSync = 60, Language = "en-US", OfflineTime = 60, IsValid = true
            });
            // Default-constructed DTOs, so these rows exist with every property at its type
            // default.
            AddSettings(db, SettingsType.Portal2FASettings, nameof(SettingsType.Portal2FASettings), new Portal2FASettingsDto());
            AddSettings(db, SettingsType.SmsTextSettings, nameof(SettingsType.SmsTextSettings), new SmsTextSettingsDto());
            // Commits the roles and all four settings rows together; the scopes were already
            // committed inside SeedScopes.
            db.SaveChanges();
        }

        /// <summary>
        /// Changing a GUID here without changing the SLAuthorize lists that use it would make those
        /// endpoints match no seeded role.
        /// </summary>
        private static readonly (string Guid, string Name)[] Roles =
        {
            ("C74BD85D-679A-4748-96B1-B427C92E0691", "SuperAdmin"),
            ("FCCFAA53-AA6C-4174-9013-0B4617953246", "Admin"),
            ("9D8F8215-6792-4326-B478-ADAE0625D786", "PoliciesEdit"),
            ("2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628", "UserTypeEdit"),
            ("7EEF857B-8CEB-44F1-A591-04BE617773DE", "Viewer"),
            ("21AE093D-66A4-469C-886B-B857CA272694", "DomainViewer"),
        };

        /// <summary>
        /// Only queues the row; nothing is written until the caller's SaveChanges.
        /// </summary>
        private static void AddSettings(SessionLimit20Arge db, Guid rowGuid, string name, object value)
        {
            db.t_Settings.Add(new t_Settings { RowGUID = rowGuid, SettingsName = name, JSON = JsonConvert.SerializeObject(value), CreatedAt = DateTime.Now, CreatedBy = ApplicationConstants.AdminCreatedBy });
        }

        /// <summary>
        /// One scope row for each member of each enum whose values sit in a ParentScopeEnum block
        /// (Id = value, ParentId = the block), every UserActivityEnum member under EventType, and one
        /// for each block itself.
        /// </summary>
        private static void SeedScopes(SessionLimit20Arge db)
        {
            var blocks = Enum.GetValues<ParentScopeEnum>().Select(p => (long)p).ToList();
            // Finds a value's block. A block below 10000 owns the values whose tenth equals it, so
            // block 5 owns 50 to 59. A larger block owns the rest of its thousand, so block 12000
            // owns 12001 to 12999 but not itself. The first matching block wins, and null means
            // the member has no parent and is skipped.
            long? BlockOf(long value) => blocks.Cast<long?>().FirstOrDefault(p => p < 10000 ? value / 10 == p : value / 1000 * 1000 == p && value != p);

            // Blocks become rows themselves, with no ParentId or IntValue; keying by Id makes a
            // later member with the same value be skipped.
            var scopes = blocks.ToDictionary(p => p, p => new t_Scopes { Id = p, ScopeName = ((ParentScopeEnum)p).ToString(), Description = ((ParentScopeEnum)p).ToString() });
            // Every other enum in ParentScopeEnum's assembly and namespace is scanned, so a new
            // enum placed there gets scope rows on the next fresh database.
            foreach (var type in typeof(ParentScopeEnum).Assembly.GetTypes().Where(t => t.IsEnum && t.Namespace == typeof(ParentScopeEnum).Namespace && t != typeof(ParentScopeEnum)))
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // GetRawConstantValue gives the member's number whatever the enum's underlying
                    // type, and ToInt64 widens it.
                    var value = Convert.ToInt64(field.GetRawConstantValue());
                    // Every UserActivityEnum member goes under EventType whatever its value; the
                    // other enums depend on BlockOf.
                    var parent = type == typeof(UserActivityEnum) ? (long)ParentScopeEnum.EventType : BlockOf(value);
                    // When two enums share a value, the first one met wins, and GetTypes does not
                    // promise any order.
                    if (parent == null || scopes.ContainsKey(value))
                        continue;
                    // The Display name, else the field name, becomes ScopeName, and the
                    // Description attribute falls back to that name.
                    var name = field.GetCustomAttribute<DisplayAttribute>()?.Name ?? field.Name;
                    var description = field.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description ?? name;
                    scopes[value] = new t_Scopes { Id = value, ParentId = parent, ScopeName = name, IntValue = (int)value, Description = description };
                }
            }
            var order = 0;
            // ScopeOrder counts up from 0 in ascending Id, so blocks and their members interleave
            // in numeric order.
            foreach (var item in scopes.Values.OrderBy(s => s.Id))
            {
                item.ScopeOrder = order++;
                item.CreatedAt = DateTime.Now;
                item.CreatedBy = ApplicationConstants.AdminCreatedBy;
                db.t_Scopes.Add(item);
            }
            db.SaveChanges();
        }
    }
}

/*
 * Builds the Entity Framework Core context for the SQL Server database. It exposes one set per
 * table and four keyless sets over database views, and it declares foreign-key relationships,
 * delete behaviour and column defaults in OnModelCreating. OnConfiguring falls back to a
 * connection string from the environment when the caller supplies no options. Both save overloads
 * first call RaiseCacheVersions, which maps the pending changes to cache categories and increments
 * the matching t_CacheVersion rows, so each version bump is written by the same save as the data
 * change that caused it.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace SessionLimit.Model.Models;

public class SessionLimit20Arge : DbContext
{
    /// <summary>
    /// Used when the context is constructed directly; OnConfiguring then supplies the SQL Server
    /// connection because no options arrive this way.
    /// </summary>
    public SessionLimit20Arge()
    {
    }

    /// <summary>
    /// Takes options built by the caller; if they already name a provider, OnConfiguring leaves
    /// them untouched.
    /// </summary>
    public SessionLimit20Arge(DbContextOptions<SessionLimit20Arge> options)
        : base(options)
    {
    }

    public virtual DbSet<t_ADObjects> t_ADObjects { get; set; }

    public virtual DbSet<t_ADObjectMaps> t_ADObjectMaps { get; set; }

    public virtual DbSet<t_Actions> t_Actions { get; set; }

    public virtual DbSet<t_ActivityDeniedLogs> t_ActivityDeniedLogs { get; set; }

    public virtual DbSet<t_Computers> t_Computers { get; set; }

    public virtual DbSet<t_Domains> t_Domains { get; set; }

    public virtual DbSet<t_Events> t_Events { get; set; }

    public virtual DbSet<t_Policies> t_Policies { get; set; }

    public virtual DbSet<t_PolicyComputerMaps> t_PolicyComputerMaps { get; set; }

    public virtual DbSet<t_PolicyUserMaps> t_PolicyUserMaps { get; set; }

    public virtual DbSet<t_Scopes> t_Scopes { get; set; }

    public virtual DbSet<t_Sessions> t_Sessions { get; set; }

    public virtual DbSet<t_Settings> t_Settings { get; set; }

    public virtual DbSet<t_TempRequests> t_TempRequests { get; set; }

    public virtual DbSet<t_Users> t_Users { get; set; }

    public virtual DbSet<t_Mfas> t_Mfas { get; set; }

    public virtual DbSet<t_MfaMaps> t_MfaMaps { get; set; }

    public virtual DbSet<t_MfaValidations> t_MfaValidations { get; set; }

    public virtual DbSet<t_MfaKeys> t_MfaKeys { get; set; }

    /// <summary>
    /// The vw_ sets are keyless (see OnModelCreating), so they can be queried but their results
    /// cannot be saved back.
    /// </summary>
    public virtual DbSet<SessionLimit.Model.Models.View.vw_Limitations> vw_Limitations { get; set; }

    public virtual DbSet<t_IPPolicies> t_IPPolicies { get; set; }

    public virtual DbSet<t_PortalMfaValidations> t_PortalMfaValidations { get; set; }

    public virtual DbSet<SessionLimit.Model.Models.View.vw_Events> vw_Events { get; set; }

    public virtual DbSet<SessionLimit.Model.Models.View.vw_Dashboard> vw_Dashboard { get; set; }

    public virtual DbSet<SessionLimit.Model.Models.View.vw_ComputerAgent> vw_ComputerAgent { get; set; }

    public virtual DbSet<t_ReleaseNotes> t_ReleaseNotes { get; set; }

    public virtual DbSet<t_DomainControllers> t_DomainControllers { get; set; }

    public virtual DbSet<t_ReportFiles> t_ReportFiles { get; set; }

    public virtual DbSet<t_ReportLookup> t_ReportLookup { get; set; }

    public virtual DbSet<t_LoginFailureLog> t_LoginFailureLog { get; set; }

    public virtual DbSet<t_PolicyChangeLog> t_PolicyChangeLog { get; set; }

    public virtual DbSet<t_EventFailures> t_EventFailures { get; set; }

    public virtual DbSet<t_CacheVersion> t_CacheVersion { get; set; }

    public virtual DbSet<t_UserReportSummary> t_UserReportSummary { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The connection from the environment is used only when no provider was configured from
        // outside, so injected options always take precedence.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlServer(Environment.GetEnvironmentVariable("SESSIONLIMIT20ARGE_CONNECTIONSTRING"));
        }
    }

    /// <summary>
    /// EF Core's parameterless SaveChanges() forwards to this overload with true, so synchronous
    /// saves pass through RaiseCacheVersions as well.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Must run before the base save: the increments it makes are only tracked changes, and
        // they reach the database because the base call that follows writes them together with the
        // rest of the pending work.
        RaiseCacheVersions();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// EF Core's SaveChangesAsync(CancellationToken) forwards to this overload, so asynchronous
    /// saves get the same version handling.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Runs synchronously, so the cache-version query blocks before the asynchronous save
        // begins and is not cancelled by the token.
        RaiseCacheVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Raises the stored version of each cache whose tables this save changes, so that the cache
    /// tracker reloads that cache on its next pass.
    /// </summary>
    private void RaiseCacheVersions()
    {
        // Entries() runs change detection first by default, so edited properties on tracked
        // entities count as Modified; Unchanged and Detached entries are dropped. The (long?) cast
        // on the first arm types the whole switch as nullable, which lets the default arm return
        // null. Example: adding a t_PolicyUserMaps row and editing a t_Users row yields
        // PolicyUserMaps twice, and Distinct leaves one value. t_CacheVersion itself maps to null,
        // so the increments made below never feed back into this list.
        var cacheTypes = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => e.Entity switch
            {
                Models.t_Domains => (long?)Enums.CacheTypeEnum.Domains,
                Models.t_Settings => (long)Enums.CacheTypeEnum.Settings,
                Models.t_Policies or Models.t_PolicyUserMaps or Models.t_PolicyComputerMaps or Models.t_IPPolicies or Models.t_ADObjectMaps or Models.t_Users => (long)Enums.CacheTypeEnum.PolicyUserMaps,
                Models.t_Mfas or Models.t_MfaMaps => (long)Enums.CacheTypeEnum.MFAPolicyUserMaps,
                _ => null
            })
            .Where(t => t != null).Select(t => t.Value).Distinct().ToList();
        // A save that touches only unmapped tables, for example t_Events alone, returns here
        // without a database query.
        if (cacheTypes.Count == 0)
            return;
        // Only rows with IsDeleted == 0 are raised; a cache type with no such row gets no version
        // change. The query reads committed rows and starts tracking them, so a row at version 4
        // becomes 5 and is written by the pending base save. Contains on the local list becomes an
        // IN filter in SQL.
        foreach (var version in Set<t_CacheVersion>().Where(v => v.IsDeleted == 0 && cacheTypes.Contains(v.CacheTypeScopeId)).ToList())
            version.CacheVersion++;
    }

    /// <summary>
    /// Declares relationships by hand where conventions cannot infer them, mostly because several
    /// tables point at t_Scopes more than once, and fixes constraint names to match the existing
    /// database.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<t_ADObjects>(entity =>
        {
            // t_ADObjects points at t_Scopes twice, for object type and for protection; separate
            // inverse collections keep the two relations apart. ClientSetNull means deleting a
            // principal nulls the foreign key only on dependents tracked in memory, while the
            // database takes no action itself.
            entity.HasOne(d => d.ADObjectTypeScope).WithMany(p => p.ADObjects)
                .HasForeignKey(d => d.ADObjectTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ADObjects_t_Scopes");

            entity.HasOne(d => d.ProtectionScope).WithMany(p => p.ProtectionADObjects)
                .HasForeignKey(d => d.ProtectionScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ADObjects_ProtecScopes");

            // No OnDelete is given, so EF Core's default delete behaviour for this relation
            // applies.
            entity.HasOne(d => d.Domain).WithMany(p => p.ADObjects)
                .HasForeignKey(d => d.DomainId)
                .HasConstraintName("FK_t_ADObjects_t_Domains");
        });

        // Keyless view mappings: EF Core reads them through the named views, does not track the
        // results, and leaves the views out of migrations.
        modelBuilder.Entity<SessionLimit.Model.Models.View.vw_Events>().HasNoKey().ToView("vw_Events");
        modelBuilder.Entity<SessionLimit.Model.Models.View.vw_Dashboard>().HasNoKey().ToView("vw_Dashboard");
        modelBuilder.Entity<SessionLimit.Model.Models.View.vw_ComputerAgent>().HasNoKey().ToView("vw_ComputerAgent");
        modelBuilder.Entity<SessionLimit.Model.Models.View.vw_Limitations>().HasNoKey().ToView("vw_Limitations");

        modelBuilder.Entity<t_ADObjectMaps>(entity =>
        {
            // SQL Server rejects a plain OUTPUT clause on tables that have enabled triggers; with
            // it turned off, EF Core reads generated values another way and inserts and updates
            // keep working on such tables.
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            entity.HasOne(d => d.ADObject).WithMany(p => p.ADObjectMaps)
                .HasForeignKey(d => d.ADObjectId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ADObjectMaps_t_ADObjects");

            entity.HasOne(d => d.Computer).WithMany(p => p.ADObjectMaps)
                .HasForeignKey(d => d.ComputerId)
                .HasConstraintName("FK_t_ADObjectMaps_t_Computers");

            entity.HasOne(d => d.User).WithMany(p => p.ADObjectMaps)
                .HasForeignKey(d => d.UserId)
                .HasConstraintName("FK_t_ADObjectMaps_t_Users");
        });

        modelBuilder.Entity<t_Actions>(entity =>
        {
            // Status and type both reference t_Scopes, each with its own inverse collection on the
            // scope side.
            entity.HasOne(d => d.ActionStatusScope).WithMany(p => p.ActionActionStatusScopes)
                .HasForeignKey(d => d.ActionStatusScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Actions_t_ActionStatusScopes");

            entity.HasOne(d => d.ActionTypeScope).WithMany(p => p.ActionActionTypeScopes)
                .HasForeignKey(d => d.ActionTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Actions_t_ActionTypeScopes");

            entity.HasOne(d => d.Computer).WithMany(p => p.Actions)
                .HasForeignKey(d => d.ComputerId)
                .HasConstraintName("FK_t_Actions_t_Computers");

            entity.HasOne(d => d.Session).WithMany(p => p.Actions)
                .HasForeignKey(d => d.SessionId)
                .HasConstraintName("FK_t_Actions_t_Sessions");
        });

        modelBuilder.Entity<t_ActivityDeniedLogs>(entity =>
        {
            // Each denied activity links to its type scope, computer, user and, optionally, the
            // event that produced it.
            entity.HasOne(d => d.ActivityTypeScope).WithMany(p => p.ActivityDeniedLogs)
                .HasForeignKey(d => d.ActivityTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ActivityDeniedLogs_t_Scopes");

            entity.HasOne(d => d.Computer).WithMany(p => p.ActivityDeniedLogs)
                .HasForeignKey(d => d.ComputerId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ActivityDeniedLogs_t_Computers");

            entity.HasOne(d => d.Event).WithMany(p => p.ActivityDeniedLogs)
                .HasForeignKey(d => d.EventId)
                .HasConstraintName("FK_t_ActivityDeniedLogs_t_Events");

            entity.HasOne(d => d.User).WithMany(p => p.ActivityDeniedLogs)
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_ActivityDeniedLogs_t_Users");
        });

        modelBuilder.Entity<t_Computers>(entity =>
        {
            entity.HasOne(d => d.Domain).WithMany(p => p.Computers)
                .HasForeignKey(d => d.DomainId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Computers_t_Domains");
        });

        modelBuilder.Entity<t_Domains>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // The database applies these defaults only when an insert omits the column; EF Core
            // omits it when the property still holds its CLR default.
            entity.Property(e => e.Port).HasDefaultValueSql("((636))").HasComment("");
            // PostgreSQL (the stand-in database) does not turn the integer 1 into a boolean, so
            // other providers get the same default as a value.
            if (Database.IsSqlServer())
                entity.Property(e => e.TLS).HasDefaultValueSql("((1))").HasComment("");
            else
                entity.Property(e => e.TLS).HasDefaultValue(true).HasComment("");
        });

        modelBuilder.Entity<t_Events>(entity =>
        {
            entity.HasOne(d => d.ActivityTypeScope).WithMany(p => p.Events)
                .HasForeignKey(d => d.ActivityTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_Event_ActivtyScope");

            entity.HasOne(d => d.Session).WithMany(p => p.Events)
                .HasForeignKey(d => d.SessionId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Events_t_Sessions");

            // The plural navigation DomainControllers holds a single controller; no OnDelete is
            // given, so the default delete behaviour applies.
            entity.HasOne(d => d.DomainControllers).WithMany(p => p.Events)
                .HasForeignKey(d => d.DomainControllerId)
                .HasConstraintName("FK_t_Events_t_DomainControllers");
        });

        modelBuilder.Entity<t_PolicyComputerMaps>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // A policy can target an AD object or a single computer through this map; any change
            // here raises the PolicyUserMaps cache version in RaiseCacheVersions.
            entity.HasOne(d => d.ADObject).WithMany(p => p.PolicyComputerMaps)
                .HasForeignKey(d => d.ADObjectId)
                .HasConstraintName("FK_t_PolicyComputerMaps_t_ADObjects");

            entity.HasOne(d => d.Computer).WithMany(p => p.PolicyComputerMaps)
                .HasForeignKey(d => d.ComputerId)
                .HasConstraintName("FK_t_PolicyComputerMaps_t_Computers");

            entity.HasOne(d => d.Policy).WithMany(p => p.PolicyComputerMaps)
                .HasForeignKey(d => d.PolicyId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_PolicyComputerMaps_t_Policies");
        });

        modelBuilder.Entity<t_PolicyUserMaps>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // Links a policy to an AD object or a user; like the other policy tables, a change
            // here raises the PolicyUserMaps cache version.
            entity.HasOne(d => d.Policy).WithMany(p => p.PolicyUserMaps)
                .HasForeignKey(d => d.PolicyId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_PolicyMap_t_Policies");

            entity.HasOne(d => d.ADObject).WithMany(p => p.PolicyUserMaps)
                .HasForeignKey(d => d.ADObjectId)
                .HasConstraintName("FK_t_PolicyMap_t_ADObjectMapsUser");

            entity.HasOne(d => d.User).WithMany(p => p.PolicyUserMaps)
                .HasForeignKey(d => d.UserId)
                .HasConstraintName("FK_t_PolicyMap_t_Users");
        });

        modelBuilder.Entity<t_MfaMaps>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // Changes to MFA maps and to t_Mfas raise the MFAPolicyUserMaps cache version in
            // RaiseCacheVersions.
            entity.HasOne(d => d.ADObject).WithMany(p => p.MfaMaps)
                .HasForeignKey(d => d.ADObjectId)
                .HasConstraintName("FK_t_MfaMaps_t_ADObjects");

            entity.HasOne(d => d.Mfa).WithMany(p => p.MfaMaps)
                .HasForeignKey(d => d.MfaId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_MfaMaps_t_Mfa");

            entity.HasOne(d => d.User).WithMany(p => p.MfaMaps)
                .HasForeignKey(d => d.UserId)
                .HasConstraintName("FK_t_MfaMaps_t_Users");
        });

        modelBuilder.Entity<t_Scopes>(entity =>
        {
            // Scope ids are the codes of the model's enums (7003, 11002, ...), not generated.
            entity.Property(e => e.Id).ValueGeneratedNever();
            // Self-reference that forms a tree: ParentId points at another scope, and
            // InverseParent lists that scope's children.
            entity.HasOne(d => d.Parent).WithMany(p => p.InverseParent)
                .HasForeignKey(d => d.ParentId)
                .HasConstraintName("FK_Scope_ParentId");
        });

        modelBuilder.Entity<t_Sessions>(entity =>
        {
            entity.HasOne(d => d.Computer).WithMany(p => p.Sessions)
                .HasForeignKey(d => d.ComputerId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Sessions_t_Computers");

            entity.HasOne(d => d.Domain).WithMany(p => p.Sessions)
                .HasForeignKey(d => d.DomainId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Sessions_t_Domains");

            entity.HasOne(d => d.User).WithMany(p => p.Sessions)
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Sessions_t_Users");
        });

        modelBuilder.Entity<t_Users>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // User type is a t_Scopes row; changes to users also raise the PolicyUserMaps cache
            // version.
            entity.HasOne(d => d.Domain).WithMany(p => p.Users)
                .HasForeignKey(d => d.DomainId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Users_t_Domains");

            entity.HasOne(d => d.UsersTypeScope).WithMany(p => p.UsersTypeScopes)
                .HasForeignKey(d => d.UserTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Users_t_UserTypeScopes");
        });

        modelBuilder.Entity<t_MfaValidations>(entity =>
        {
            entity.HasOne(d => d.Session).WithMany(p => p.MfaValidations)
                .HasForeignKey(d => d.SessionId)
                .HasConstraintName("FK_t_MfaValidations_t_Sessions");

            // Status and option both reference t_Scopes, so each uses its own inverse collection
            // and constraint name.
            entity.HasOne(d => d.StatuScope).WithMany(p => p.MfaValidationsStatuScopes)
                .HasForeignKey(d => d.StatuScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Scopes_t_MfaValidations");

            entity.HasOne(d => d.OptionScope).WithMany(p => p.MfaValidationsOptionScopes)
                .HasForeignKey(d => d.OptionScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Scopes_t_MfaValidationsOptionScope");

            entity.HasOne(d => d.User).WithMany(p => p.MfaValidations)
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_MfaValidations_t_Users");

            entity.HasOne(d => d.Computer).WithMany(p => p.MfaValidations)
                .HasForeignKey(d => d.ComputerId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_MfaValidations_t_Computers");
        });

        modelBuilder.Entity<t_MfaKeys>(entity =>
        {
            // MFA keys belong to a user; no OnDelete is given here, so the default delete
            // behaviour applies.
            entity.HasOne(d => d.User).WithMany(p => p.MfaKeys)
                .HasForeignKey(d => d.UserId)
                .HasConstraintName("FK_t_MfaKeys_t_Users");
        });

        modelBuilder.Entity<t_Mfas>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // Links an MFA entry to its SMS provider.
            entity.HasOne(d => d.SmsProvider).WithMany(p => p.Mfas)
                .HasForeignKey(d => d.SmsProviderId)
                .HasConstraintName("FK_t_Mfas_t_SmsProviders");
        });

        modelBuilder.Entity<t_IPPolicies>(entity =>
        {
            entity.ToTable(tb => tb.UseSqlOutputClause(false));

            // Ties an IP rule to its type scope and its policy; its changes raise the
            // PolicyUserMaps cache version.
            entity.HasOne(d => d.IPTypeScope).WithMany(p => p.IPPolicies)
                .HasForeignKey(d => d.IPTypeScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_IPPolicies_t_Scopes");

            entity.HasOne(d => d.Policy).WithMany(p => p.IPPolicies)
                .HasForeignKey(d => d.PolicyId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_IPPolicies_t_Policies");
        });

        // The context exposes no set for t_RoleMaps, yet configuring it here adds it to the model,
        // so it is reached through Set<t_RoleMaps>() or through navigations. Its foreign-key
        // properties are not named and are found by EF Core convention.
        modelBuilder.Entity<t_RoleMaps>(entity =>
        {
            entity.HasOne(d => d.ADObject).WithMany(p => p.RoleMaps).HasConstraintName("FK_t_RoleMaps_t_ADObject");

            entity.HasOne(d => d.Role).WithMany(p => p.RoleMaps)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_RoleMaps_t_Roles");

            entity.HasOne(d => d.User).WithMany(p => p.RoleMaps).HasConstraintName("FK_t_RoleMaps_t_Users");
        });

        modelBuilder.Entity<t_PortalMfaValidations>(entity =>
        {
            // Mirrors the t_MfaValidations mapping: status and option scopes each have their own
            // inverse collection on t_Scopes.
            entity.HasOne(d => d.StatuScope).WithMany(p => p.PortalMfaValidationsStatuScopes)
                .HasForeignKey(d => d.StatuScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Scopes_t_PortalMfaValidations");

            entity.HasOne(d => d.OptionScope).WithMany(p => p.PortalMfaValidationsOptionScopes)
                .HasForeignKey(d => d.OptionScopeId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_Scopes_t_PortalMfaValidationsOptionScope");

            entity.HasOne(d => d.User).WithMany(p => p.PortalMfaValidations)
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_t_PortalMfaValidations_t_Users");
        });

        // Settings and policies need no relationship setup here, only the OUTPUT-clause switch, so
        // that saves to them still succeed if triggers are present.
        modelBuilder.Entity<t_Settings>().ToTable(tb => tb.UseSqlOutputClause(false));

        modelBuilder.Entity<t_Policies>().ToTable(tb => tb.UseSqlOutputClause(false));
    }
}

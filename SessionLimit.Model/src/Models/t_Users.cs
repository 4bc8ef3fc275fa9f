/*
 * A directory user row that holds most per-user data: sessions, policy and group maps, two-factor
 * keys and validations, role grants and denied-activity logs. The constructor gives every
 * collection an empty HashSet. UserTypeScopeId links the user through UsersTypeScope to its
 * t_Scopes row. Computers is the reverse of t_Computers.LastLogonUser, not a list of every
 * computer the user has used.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Directory user as read from the domain, with its protection type and agent flag.
/// </summary>
public class t_Users : EntityBase
{
    public t_Users()
    {
        ADObjectMaps = new HashSet<t_ADObjectMaps>();
        ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogs>();
        PolicyUserMaps = new HashSet<t_PolicyUserMaps>();
        Sessions = new HashSet<t_Sessions>();
        MfaMaps = new HashSet<t_MfaMaps>();
        MfaKeys = new HashSet<t_MfaKeys>();
        MfaValidations = new HashSet<t_MfaValidations>();
        PortalMfaValidations = new HashSet<t_PortalMfaValidations>();
        RoleMaps = new HashSet<t_RoleMaps>();
        Computers = new HashSet<t_Computers>();
    }

    /// <summary>
    /// ObjectGUID and ObjectSid are the directory's own identifiers; Id stays the database key.
    /// </summary>
    public Guid ObjectGUID { get; set; }

    [Required] [StringLength(64)] public string ObjectSid { get; set; }

    public long DomainId { get; set; }

    [Required] [StringLength(100)] public string SamAccountName { get; set; }

    [StringLength(256)] public string? DisplayName { get; set; }

    [StringLength(256)] public string? UserPrincipalName { get; set; }

    [StringLength(256)] public string? EMail { get; set; }

    /// <summary>
    /// Stored encrypted with the product key; callers encrypt before saving and decrypt on read.
    /// </summary>
    public string? Phone { get; set; }

    public bool? IsADEnabled { get; set; }

    public bool? IsADDeleted { get; set; }

    public DateTime? LastLogonTimeStamp { get; set; }

    public DateTime? LastLogon { get; set; }

    public DateTime? PwdLastSet { get; set; }

    [StringLength(2048)] public string? DistinguishedName { get; set; }

    /// <summary>
    /// Unlike the nullable logon times above, this is not nullable, so a row always has a value
    /// here, DateTime.MinValue if it was never set.
    /// </summary>
    public DateTime LastADSyncTime { get; set; }

    public bool? IsAgentUser { get; set; }

    /// <summary>
    /// True when the user's protection type is taken over from a group or OU it belongs to.
    /// </summary>
    public bool? IsGroupInherit { get; set; }

    /// <summary>
    /// Its t_Scopes row is loaded through UsersTypeScope; t_Scopes.UsersTypeScopes is the other end
    /// of that link.
    /// </summary>
    public long UserTypeScopeId { get; set; }

    /// <summary>
    /// DomainId has no [Required], but it is a non-nullable long, so EF Core treats this link to
    /// t_Domains as required.
    /// </summary>
    [ForeignKey("DomainId")]
    [InverseProperty("Users")]
    public virtual t_Domains Domain { get; set; }

    [ForeignKey("UserTypeScopeId")]
    [InverseProperty("UsersTypeScopes")]
    public virtual t_Scopes UsersTypeScope { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_ADObjectMaps> ADObjectMaps { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_ActivityDeniedLogs> ActivityDeniedLogs { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_PolicyUserMaps> PolicyUserMaps { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_Sessions> Sessions { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_MfaMaps> MfaMaps { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_MfaKeys> MfaKeys { get; set; }

    /// <summary>
    /// Agent checks (t_MfaValidations) and portal checks (t_PortalMfaValidations) are kept in two
    /// separate tables.
    /// </summary>
    [InverseProperty("User")]
    public virtual ICollection<t_MfaValidations> MfaValidations { get; set; }

    [InverseProperty("User")]
    public virtual ICollection<t_PortalMfaValidations> PortalMfaValidations { get; set; }

    /// <summary>
    /// Role grants made directly to this user. Grants through a group are held in
    /// t_ADObjects.RoleMaps.
    /// </summary>
    [InverseProperty("User")]
    public virtual ICollection<t_RoleMaps> RoleMaps { get; set; }

    /// <summary>
    /// Computers whose last logged-on user is this one (t_Computers.LastLogonUser).
    /// </summary>
    [InverseProperty("LastLogonUser")]
    public virtual ICollection<t_Computers> Computers { get; set; }
}

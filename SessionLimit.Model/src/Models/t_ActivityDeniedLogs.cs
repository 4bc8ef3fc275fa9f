/*
 * Entity logging a denied activity: the user, the computer, the activity type from t_Scopes,
 * whether it was remote, and an optional link to a t_Events row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_ActivityDeniedLogs : EntityBase
{
    [Required] public long ActivityTypeScopeId { get; set; }

    [Required] public long ComputerId { get; set; }

    [Required] public long UserId { get; set; }

    public long? EventId { get; set; }

    /// <summary>
    /// A dotted IPv4 address takes at most 15 characters, within this 20-character limit.
    /// </summary>
    [StringLength(20)]
    public string? IPAddress { get; set; }

    public bool IsRemote { get; set; }

    [StringLength(255)]
    public string? LogonUniqueId { get; set; }

    [ForeignKey("ActivityTypeScopeId")]
    [InverseProperty("ActivityDeniedLogs")]
    public virtual t_Scopes ActivityTypeScope { get; set; }

    [ForeignKey("ComputerId")]
    [InverseProperty("ActivityDeniedLogs")]
    public virtual t_Computers Computer { get; set; }

    /// <summary>
    /// EventId is nullable, so Event is declared nullable and a denied log can exist without an
    /// event.
    /// </summary>
    [ForeignKey("EventId")]
    [InverseProperty("ActivityDeniedLogs")]
    public virtual t_Events? Event { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("ActivityDeniedLogs")]
    public virtual t_Users User { get; set; }
}

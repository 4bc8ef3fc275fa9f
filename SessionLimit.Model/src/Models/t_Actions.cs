/*
 * Entity recording an action with a type and a status, both looked up in t_Scopes, optionally tied
 * to a computer and a session, with a free-text message.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Actions : EntityBase
{
    [Required] public long ActionTypeScopeId { get; set; }

    [Required] public long ActionStatusScopeId { get; set; }

    public long? ComputerId { get; set; }

    public long? SessionId { get; set; }

    public string? Message { get; set; }

    /// <summary>
    /// Two relationships target t_Scopes, so each names a different inverse collection to keep them
    /// apart.
    /// </summary>
    [ForeignKey("ActionStatusScopeId")]
    [InverseProperty("ActionActionStatusScopes")]
    public virtual t_Scopes ActionStatusScope { get; set; }

    [ForeignKey("ActionTypeScopeId")]
    [InverseProperty("ActionActionTypeScopes")]
    public virtual t_Scopes ActionTypeScope { get; set; }

    [ForeignKey("ComputerId")]
    [InverseProperty("Actions")]
    public virtual t_Computers Computer { get; set; }

    [ForeignKey("SessionId")]
    [InverseProperty("Actions")]
    public virtual t_Sessions Session { get; set; }
}
